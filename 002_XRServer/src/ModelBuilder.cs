/*
 * Builds a Unity GameObject hierarchy for an assembly definition out of preallocated pools of
 * meshes, materials and instance nodes, then gives it meshes, materials, bounds and a unit scale,
 * and passes node, mesh, material and animation data to FBXExporter. The Allocate methods fill the
 * pools and must run before BuildAssembly. BuildAssembly takes the root node, and CreateStructure
 * then recursively takes one pool node per instance and records which nodes show each object name.
 * CreateObjectMesh and PopulateObject then attach MESH_ children, and PopulateRoot works out group
 * bounds and centring afterwards. WriteModelToFBX exports the nodes and then the meshes that
 * PopulateNode collected, and ClearData resets all of this shared state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// The ModelBuilder constructs a gameobject hierarchy based on a supplied assembly
/// definition.
/// </summary>
public class ModelBuilder : MonoBehaviour 
{
	/// <summary>
	/// Set in Awake to the first ModelBuilder that wakes. BuildAssembly, AddNodeToFBX and
	/// AddMeshToFBX reach some members through it rather than through this.
	/// </summary>
	public static ModelBuilder Instance { get; private set; }
	/// <summary>
	/// Set by PopulateRoot to units / 1000, so units = 1 gives 0.001.
	/// </summary>
	public float UnitScale { get; private set; }
	/// <summary>
	/// Set by PopulateRoot to UnitScale times the XY diagonal of the root bounds.
	/// </summary>
	public float Diameter { get; private set; }

    /// <summary>
    /// Null when no animation file was given or reading it threw. Every use checks for null first.
    /// </summary>
    private AnimFileReader aFR;
    /// <summary>
    /// Null when no material file was given or reading it threw. When it is set, its per-component
    /// materials take priority in PopulateNode.
    /// </summary>
    private MaterialFileReader mFR;

    /// <summary>
    /// Maps an object name to every node that instances that object, so one name can have many
    /// transforms. CreateStructure fills it, PopulateObject and GetMeshTransforms read it, and each
    /// BuildAssembly clears it first.
    /// </summary>
    private readonly Dictionary<string, List<Transform>> _objectTransforms = new Dictionary<string, List<Transform>>();

	/// <summary>
	/// Must be set through SetObjectDetails before CreateObjectMesh, PopulateObject or
	/// CreateMaterial run, because those methods call it without a null check.
	/// </summary>
	public ObjectDetailManager _detailManager = null;

	private Mesh[] _meshes;
	private Material[] _materials;

	/// <summary>
	/// Slot 0 becomes the root in BuildAssembly. CreateStructure takes the following slots in
	/// depth-first visit order, so the count must cover the root plus every instance occurrence.
	/// Going past the end throws, and BuildAssembly's handler turns that into a false result.
	/// </summary>
	private GameObject[] _instanceNodes;
	
	/// <summary>
	/// Cursors to the next unused slot of each pool. Each Allocate method resets its own cursor to
	/// 0.
	/// </summary>
	private int _meshIndex;
	private int _materialIndex;
	private int _instanceIndex;

    [Tooltip("The material to use if none has been defined.")]
	public Material defaultMaterial;

	[Tooltip("The base material to use when creating new materials.")]
	public Material baseMaterial;

	[Tooltip("The material to use to make components transparent.")]
	public Material TransparentMaterial;

    /// <summary>
    /// Appended by BuildReverseMesh to the name of a mesh whose faces are flipped.
    /// </summary>
    public const string REVERSED_POSTFIX = "_reversed";

    // Helper class to assign angle in degrees to rotation enumerations.
    public enum RotSeq { zyx, zyz, zxy, zxz, yxz, yxy, yzx, yzy, xyz, xyx, xzy, xzx };
    /// <summary>
    /// Example: Mathf.PI / 2 gives 90.
    /// </summary>
    public float rad2deg(float rad){
        return (rad * 180.0f / Mathf.PI);
    }

    // conversion of quaternions to euler rotations for nonlinear movements - intended for FBX export
    private Vector3 newRotVals = new Vector3();

    /// <summary>
    /// Returns radians for the given axis sequence. Each case builds rotation-matrix terms from the
    /// quaternion's components. Sequences with three distinct axes go to threeaxisrot and those
    /// that repeat their first axis go to twoaxisrot. An unknown value logs an error and returns
    /// zero. Example with the identity quaternion (w = 1) and zyx: the terms are 0, 1, 0, 0, 1, so
    /// both atan2 calls give atan2(0, 1) = 0 and asin(0) = 0, which yields the zero vector.
    /// </summary>
    public Vector3 quaternion2Euler(Quaternion q, RotSeq rotSeq)
    {
        switch (rotSeq)
        {
            case RotSeq.zyx:
                // zyx is the only sequence this class uses. Its first pair is the rotation about z
                // and its last pair is the rotation about x, so threeaxisrot puts the x angle in x
                // and the z angle in z.
                return threeaxisrot(2 * (q.x * q.y + q.w * q.z),
                            q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z,
                            -2 * (q.x * q.z - q.w * q.y),
                            2 * (q.y * q.z + q.w * q.x),
                            q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z, q);

            case RotSeq.zyz:
                return twoaxisrot(2 * (q.y * q.z - q.w * q.x),
                             2 * (q.x * q.z + q.w * q.y),
                             q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z,
                             2 * (q.y * q.z + q.w * q.x),
                             -2 * (q.x * q.z - q.w * q.y));

            case RotSeq.zxy:
                return threeaxisrot(-2 * (q.x * q.y - q.w * q.z),
                            q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z,
                            2 * (q.y * q.z + q.w * q.x),
                            -2 * (q.x * q.z - q.w * q.y),
                            q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z, q);

            case RotSeq.zxz:
                return twoaxisrot(2 * (q.x * q.z + q.w * q.y),
                             -2 * (q.y * q.z - q.w * q.x),
                             q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z,
                             2 * (q.x * q.z - q.w * q.y),
                             2 * (q.y * q.z + q.w * q.x));

            case RotSeq.yxz:
                return threeaxisrot(2 * (q.x * q.z + q.w * q.y),
                            q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z,
                            -2 * (q.y * q.z - q.w * q.x),
                            2 * (q.x * q.y + q.w * q.z),
                            q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z, q);

            case RotSeq.yxy:
                return twoaxisrot(2 * (q.x * q.y - q.w * q.z),
                             2 * (q.y * q.z + q.w * q.x),
                             q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z,
                             2 * (q.x * q.y + q.w * q.z),
                             -2 * (q.y * q.z - q.w * q.x));

            case RotSeq.yzx:
                return threeaxisrot(-2 * (q.x * q.z - q.w * q.y),
                            q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z,
                            2 * (q.x * q.y + q.w * q.z),
                            -2 * (q.y * q.z - q.w * q.x),
                            q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z, q);

            case RotSeq.yzy:
                return twoaxisrot(2 * (q.y * q.z + q.w * q.x),
                             -2 * (q.x * q.y - q.w * q.z),
                             q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z,
                             2 * (q.y * q.z - q.w * q.x),
                             2 * (q.x * q.y + q.w * q.z));

            case RotSeq.xyz:
                return threeaxisrot(-2 * (q.y * q.z - q.w * q.x),
                            q.w * q.w - q.x * q.x - q.y * q.y + q.z * q.z,
                            2 * (q.x * q.z + q.w * q.y),
                            -2 * (q.x * q.y - q.w * q.z),
                            q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z, q);

            case RotSeq.xyx:
                return twoaxisrot(2 * (q.x * q.y + q.w * q.z),
                             -2 * (q.x * q.z - q.w * q.y),
                             q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z,
                             2 * (q.x * q.y - q.w * q.z),
                             2 * (q.x * q.z + q.w * q.y));

            case RotSeq.xzy:
                return threeaxisrot(2 * (q.y * q.z + q.w * q.x),
                            q.w * q.w - q.x * q.x + q.y * q.y - q.z * q.z,
                            -2 * (q.x * q.y - q.w * q.z),
                            2 * (q.x * q.z + q.w * q.y),
                            q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z, q);

            case RotSeq.xzx:
                return twoaxisrot(2 * (q.x * q.z - q.w * q.y),
                             2 * (q.x * q.y + q.w * q.z),
                             q.w * q.w + q.x * q.x - q.y * q.y - q.z * q.z,
                             2 * (q.x * q.z + q.w * q.y),
                             -2 * (q.x * q.y - q.w * q.z));
            default:
                Debug.LogError("No good sequence");
                return Vector3.zero;
        }
    }

    /// <summary>
    /// Gives the first angle from atan2(r11, r12), the middle angle from acos(r21) and the last
    /// angle from atan2(r31, r32). The clamp keeps acos defined when rounding pushes r21 just past
    /// ±1; for example, 1.0000001 would otherwise give NaN.
    /// </summary>
    Vector3 twoaxisrot(float r11, float r12, float r21, float r31, float r32)
    {
        return new Vector3
        {
            x = Mathf.Atan2(r11, r12),
            y = Mathf.Acos(Mathf.Clamp(r21, -1f, 1f)),
            z = Mathf.Atan2(r31, r32)
        };
    }

    /// <summary>
    /// Stores atan2(r31, r32) in x and atan2(r11, r12) in z, so x holds the last rotation of the
    /// sequence and z the first. The clamp keeps asin defined when rounding pushes r21 just past
    /// ±1.
    /// </summary>
    Vector3 threeaxisrot(float r11, float r12, float r21, float r31, float r32, Quaternion q)
    {
        var v = new Vector3();
        v.x = Mathf.Atan2(r31, r32);
        v.y = Mathf.Asin(Mathf.Clamp(r21, -1f, 1f));
        v.z = Mathf.Atan2(r11, r12);
        // Within 0.05° of ±90° for the middle angle, the first and third axes line up (gimbal
        // lock), and both atan2 results can collapse to zero. Only when both are exactly zero is
        // the combined rotation rebuilt into x as 2·atan(q.x / q.w), with z held at 0.
        if (rad2deg(v.y) >= 89.95f && rad2deg(v.y) <= 90.05f || rad2deg(v.y) <= -89.95f && rad2deg(v.y) >= -90.05f) {
            if (v.x == 0.0f && v.z == 0.0f) {
                v.x = Mathf.Atan(q.x/q.w) * 2.0f;
                v.z = 0.0f;
            }
        }
        return v;
    }

    /// <summary>
    /// Destroys the pooled meshes, materials and instance nodes and clears every map and list. The
    /// pools are null afterwards, so the Allocate methods must run again before the next build.
    /// </summary>
    public void ClearData()
	{
		foreach (var mesh in _meshes)
			Destroy(mesh);
		foreach (var material in _materials)
			Destroy(material);
		foreach (var instance in _instanceNodes)
			Destroy(instance);
		_meshes = null;
		_materials = null;
		_instanceNodes = null;
		_objectTransforms.Clear();
		_meshObjects.Clear();
		_meshObjectsEntries.Clear();
		_nodesAddedToFBX.Clear();
	}

	/// <summary>
	/// The count must cover every BuildMesh and BuildReverseMesh call, because each call takes the
	/// next slot.
	/// </summary>
	public void AllocateMeshes(int count)
	{
		_meshes = new Mesh[count];
		for (var i = 0; i < count; i++)
			_meshes[i] = new Mesh();
		_meshIndex = 0;
	}

	/// <summary>
	/// Each slot is a copy of baseMaterial, so shader and settings come from it. BuildMaterial and
	/// CreateMaterial only change the name and, in BuildMaterial, the colour.
	/// </summary>
	public void AllocateMaterials(int count)
	{
		_materials = new Material[count];
		for (var i = 0; i < count; i++)
			_materials[i] = new Material(baseMaterial);
		_materialIndex = 0;
	}

	/// <summary>
	/// Destroys the nodes of the previous allocation first, skipping slots that are already gone.
	/// New nodes are named instance_1 to instance_count until they are taken and renamed.
	/// </summary>
	public void AllocateInstances(int count)
	{
		if (_instanceNodes != null && _instanceNodes.Length > 0)
		{
			for (var i = _instanceNodes.Length - 1; i >= 0; i--)
				if (_instanceNodes[i] != null)
					Destroy(_instanceNodes[i]);
		}

		_instanceNodes = new GameObject[count];
		for (var i = 0; i < count; i++)
		{
			_instanceNodes[i] = new GameObject("instance_" + (i + 1));
			// CreateStructure, PopulateNode and PopulateRoot all read this component and expect it
			// on every pooled node.
			_instanceNodes[i].AddComponent<MeshNodeViewModel>();
		}

		_instanceIndex = 0;
	}

	public void SetObjectDetails(ObjectDetailManager detailManager)
	{
		_detailManager = detailManager;
	}

	// This method is called by the master window.  The boolean return is checked and, if true, the view is shown.
	// The "error" variable is filled with an appropriate error string if necessary.
	public bool BuildAssembly(AssemblyDefinition assembly, string externalMaterialFile, string externalAnimationFile, out string error)
	{
		try
		{
			// Failures in the two readers are swallowed. A bad external file therefore only turns
			// off that feature and does not fail the build.
			try
			{
				if (!string.IsNullOrEmpty(externalMaterialFile)) {
					mFR = new MaterialFileReader();
					mFR.ReadMaterialFile(externalMaterialFile);
				} else {
					mFR = null;
				}
			}
			catch
			{
				mFR = null;
			}

			try
			{
				if (!string.IsNullOrEmpty(externalAnimationFile)) {
					aFR = new AnimFileReader();
					aFR.ReadAnimFile(externalAnimationFile);
				} else {
					aFR = null;
				}
			}
			catch
			{
				aFR = null;
			}

			error = string.Empty;
			// Resets this transform, which PopulateRoot may have scaled on a previous build.
			// Otherwise the world rotations and lossy scales recorded during CreateStructure would
			// include the old scale.
			transform.localScale = Vector3.one;
			transform.rotation = Quaternion.identity;
			_objectTransforms.Clear();
			
			// Takes the slot at the current cursor, which is 0 right after AllocateInstances.
			var root = _instanceNodes[_instanceIndex++];
			root.name = assembly.RootName;
			root.transform.SetParent(transform);
        
			// Registers the root with the exporter at the origin with identity rotation and unit
			// scale, parented to this GameObject's name. Marking it as added stops AddNodeToFBX
			// from exporting it a second time.
			FBXExporter.Instance.AddNodeToExport(transform.GetChild(0).name, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, gameObject.name);
			Instance.AddTransformToAddedNodesList(transform.GetChild(0));

			CreateStructure(root.transform, assembly.RootName, assembly);

			// Absolute animations are sampled here, after the whole hierarchy exists, by playing
			// each frame and reading the resulting local transforms. Relative ones were already
			// exported inside CreateStructure.
			if (!string.IsNullOrEmpty(externalAnimationFile) && aFR != null && aFR.Absolute) {
				List<AnimationScript> objectAnimationScripts;
				try {
					objectAnimationScripts = new List<AnimationScript>(FindObjectsOfType<AnimationScript>());
					// With no AnimationScript in the scene there is nothing to sample, and the
					// build still counts as a success.
					if (objectAnimationScripts.Count == 0) {
						return true;
					}
				} catch {
					return true;
				}
				// The frame count of the first script is used for all scripts. Scripts are keyed
				// by GameObject name, so two with the same name make Add throw, and the outer
				// handler returns false.
				int frameCount = objectAnimationScripts[0].GetAnimationFrameCount();
				Dictionary<string, List<FBXExporter.AnimationStruct>> numberedFrames = new Dictionary<string, List<FBXExporter.AnimationStruct>>();
				FBXExporter.AnimationStruct animationStruct;
				foreach (AnimationScript script in objectAnimationScripts) {
					numberedFrames.Add(script.name, new List<FBXExporter.AnimationStruct>());
				}
				// Every script is moved to frame i before any is sampled, so all samples in one
				// frame come from the same time step.
				for (var i = 0; i < frameCount; i++) {
					foreach (AnimationScript script in objectAnimationScripts) {
						script.PlayFrame(i, false);
					}
					foreach (AnimationScript script in objectAnimationScripts) {
						animationStruct = new FBXExporter.AnimationStruct();
						animationStruct.PosX = script.transform.localPosition.x;
						animationStruct.PosY = script.transform.localPosition.y;
						// The negated z position and the negated x and y rotations mirror the pose
						// across z. AddNodeToFBX uses the same sign pattern, so nodes and absolute
						// animation agree.
						animationStruct.PosZ = -script.transform.localPosition.z;
						newRotVals = quaternion2Euler(script.transform.localRotation, RotSeq.zyx);
						animationStruct.RotX = -rad2deg(newRotVals.x);
						animationStruct.RotY = -rad2deg(newRotVals.y);
						animationStruct.RotZ = rad2deg(newRotVals.z);
						animationStruct.ScaleX = script.transform.localScale.x;
						animationStruct.ScaleY = script.transform.localScale.y;
						animationStruct.ScaleZ = script.transform.localScale.z;
						numberedFrames[script.name].Add(animationStruct);
					}
				}
				foreach (AnimationScript script in objectAnimationScripts) {
					FBXExporter.Instance.AddAnimationToExport((numberedFrames[script.name]).ToArray(), frameCount, script.name, 0);
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure, including running past the end of the instance pool, is reported here.
			error = "Failed to read model data.\n\n" + ex.Message;
			return false;
		}

		return true;
	}

    /// <summary>
    /// Recursive, depth-first. It records node under objectName, and for each instance of that
    /// object it takes a pool node, applies the instance's local scale, position and rotation, and
    /// attaches any animation. It then recurses with the instance's own object name.
    /// </summary>
    private void CreateStructure(Transform node, string objectName, AssemblyDefinition assembly)
	{
		//---------------
		// PLACEHOLDERS
		//---------------

		var modelNode = node.GetComponent<MeshNodeViewModel>();
		modelNode.viewRotation = node.rotation.eulerAngles;

		// Adds this node to the list of nodes related to the specified object name.
		if (objectName != null)
		{
			// Repeated names add to one list, so an object used by three instances ends up with
			// three transforms.
			if (!_objectTransforms.ContainsKey(objectName))
				_objectTransforms.Add(objectName, new List<Transform>());

			_objectTransforms[objectName].Add(node);
		}

		//---------------
		// STRUCTURE
		//---------------

		if (assembly.HasChildren(objectName))
		{
			foreach (var instanceName in assembly.GetInstances(objectName))
			{
				// The cursor advances once per instance in depth-first order, which is why the
				// pool size must equal the total number of instance occurrences plus the root.
				var nodeObject = _instanceNodes[_instanceIndex++];
				nodeObject.name = instanceName;
				
				var nodeTransform = nodeObject.transform;
				nodeTransform.SetParent(node);

				var definition = assembly.GetInstance(instanceName);
				nodeTransform.localScale = definition.Scale * 1f;
				nodeTransform.localPosition = definition.Position;
				nodeTransform.localRotation = definition.Transform;
                newRotVals = quaternion2Euler(nodeTransform.localRotation, RotSeq.zyx);

                // Each animation layer for this instance name is converted to AnimationScript
                // frames and passed to the one AnimationScript added to the node.
                if (aFR != null && aFR.CheckAnimationExists(instanceName)) {
                    nodeTransform.gameObject.AddComponent<AnimationScript>();
                    foreach (AnimFileReader.Animation a in aFR.GetAnimations(instanceName)) {
                        List<AnimationScript.Frame> frames = new List<AnimationScript.Frame>();
                        foreach (AnimFileReader.Frame f in a.Frames) {
                            AnimationScript.Frame frame = new AnimationScript.Frame();
                            // The fourth matrix row is the translation. LookRotation takes the
                            // third row as forward and the second as up; identity rows give
                            // forward (0,0,1) and up (0,1,0), and therefore the identity
                            // quaternion.
                            frame.FramePosition = new Vector3(f.M30, f.M31, f.M32);
                            Quaternion quat = Quaternion.LookRotation(new Vector3(f.M20, f.M21, f.M22), new Vector3(f.M10, f.M11, f.M12));
                            // FrameRotation keeps Unity's Euler angles in degrees.
                            // FBXFrameRotation converts the zyx radians to degrees without the
                            // sign flips that the absolute path applies.
                            frame.FrameRotation = new Vector3(quat.eulerAngles.x, quat.eulerAngles.y, quat.eulerAngles.z);
                            Vector3 euler = quaternion2Euler(quat, RotSeq.zyx);
                            frame.FBXFrameRotation = new Vector3(rad2deg(euler.x), rad2deg(euler.y), rad2deg(euler.z));
                            // Scale is copied from the instance's definition, so it stays the same
                            // across all frames.
                            frame.FrameScale = new Vector3(nodeObject.transform.localScale.x, nodeObject.transform.localScale.y, nodeObject.transform.localScale.z);
                            frames.Add(frame);
                        }
                        nodeTransform.gameObject.GetComponent<AnimationScript>().SetAnimationData(frames);
                        // Relative animations are exported at once, per layer, with positions and
                        // rotations copied as they are.
                        if (!aFR.Absolute) {
                            List<FBXExporter.AnimationStruct> frameData = new List<FBXExporter.AnimationStruct>();
                            FBXExporter.AnimationStruct frStruct;
                            foreach (AnimationScript.Frame f in frames) {
                                AnimationScript.Frame frame = f;
                                frStruct = new FBXExporter.AnimationStruct();
                                frStruct.PosX = frame.FramePosition.x;
                                frStruct.PosY = frame.FramePosition.y;
                                frStruct.PosZ = frame.FramePosition.z;
                                frStruct.RotX = frame.FBXFrameRotation.x;
                                frStruct.RotY = frame.FBXFrameRotation.y;
                                frStruct.RotZ = frame.FBXFrameRotation.z;
                                frStruct.ScaleX = frame.FrameScale.x;
                                frStruct.ScaleY = frame.FrameScale.y;
                                frStruct.ScaleZ = frame.FrameScale.z;
                                frameData.Add(frStruct);
                            }
                            FBXExporter.Instance.AddAnimationToExport((frameData).ToArray(), frameData.Count, nodeTransform.name, a.AnimationLayer);
                        }
                    }
                }


				// The recursion runs after this node has its transform and animation set, so its
				// children are parented beneath a fully set-up node.
				CreateStructure(nodeTransform, definition.ObjectName, assembly);
			}
			
			// Only nodes that have children get GlobalScale here. PopulateNode sets it for nodes
			// that carry meshes.
			modelNode.GlobalScale = node.lossyScale;
		}
	}

	/// <summary>
	/// Builds one mesh from the given model object and registers it under the object and part
	/// names. This must happen before PopulateObject, because PopulateNode fetches meshes through
	/// GetMesh.
	/// </summary>
	public void CreateObjectMesh(string objectName, int index)
	{
		var model = _detailManager.GetModel(objectName);
		var modelObject = model.Objects[index];
		_detailManager.AddMesh(objectName, modelObject.Name, BuildMesh(modelObject));
	}

	public bool PopulateObject(string name, out string error)
	{
		try
		{
            // Fallback: if the name was never registered but exactly one object name exists, every
            // node of that single object is populated using the given name. If neither case
            // applies, nothing is done and the method still returns true.
            if (_objectTransforms.ContainsKey(name))
            {
                foreach (var t in _objectTransforms[name])
                    PopulateNode(t.gameObject, name);
            }
            else if (_objectTransforms.Count == 1)
            {
                foreach (var group in _objectTransforms.Values)
                {
                    foreach (var t in group)
                    {
                        PopulateNode(t.gameObject, name);
                    }
                }
            }
        }
		catch (Exception ex)
		{
			error = string.Format("Failed to populate object {0}.\n\n{1}", name, ex.Message);
			return false;
		}

		error = string.Empty;
		return true;
	}

	/// <summary>
	/// Lazy: an unknown name throws KeyNotFoundException only when the result is enumerated. It
	/// yields the direct children of each node, which include MESH_ children once the node has been
	/// populated.
	/// </summary>
	public IEnumerable<Transform> GetMeshTransforms(string name)
	{
		foreach (var t in _objectTransforms[name])
			foreach (Transform tt in t.transform)
				yield return tt;
	}

	/// <summary>
	/// PopulateNode creates renderers disabled, and this turns one back on.
	/// </summary>
	public void ShowMesh(Transform mesh)
	{
		mesh.GetComponent<MeshRenderer>().enabled = true;
		mesh.gameObject.SetActive(true);
	}

	// This method sorts out bounding boxes and centre rotation points.  It needs to be called after the
	// meshes have been populated, hence the separate call.
	public bool PopulateRoot(float units, out string error)
	{
		// Calculate bounds for the groups and not the objects - ignore meshes.
		var orderedTransforms = DepthFirstOrder(transform.GetChild(0));
		var orderedCount = orderedTransforms.Length;

		// DepthFirstOrder lists children before their parents, so a group's child bounds are
		// already known when the group itself is processed.
		for (var i = 0; i < orderedCount; i++)
		{
            if (orderedTransforms[i].childCount > 0) {
                var model = orderedTransforms[i].GetComponent<MeshNodeViewModel>();

                // Zero extents mean the group has no bounds yet. Groups that PopulateNode already
                // gave mesh bounds are left as they are.
                if (model.RendererBounds.extents == Vector3.zero) {
                    foreach (Transform t in orderedTransforms[i]) {
                        var go = t.gameObject;

                        Bounds bounds;
                        // Children with a renderer contribute its world bounds, and child groups
                        // contribute their computed RendererBounds. Anything with neither is
                        // skipped.
                        if (go.GetComponent<Renderer>() != null) {
                            bounds = go.GetComponent<Renderer>().bounds;
                        } else {
                            var goViewModel = go.GetComponent<MeshNodeViewModel>();

                            if (goViewModel == null) {
                                continue;
                            }

                            bounds = goViewModel.RendererBounds;
                        }


                        // The first contribution replaces the empty default instead of being
                        // encapsulated into it. Encapsulating a unit box at (10,10,10) into
                        // default bounds at the origin would stretch the result back to (0,0,0).
                        if (model.RendererBounds.size == Vector3.zero) {
                            model.RendererBounds = new Bounds(bounds.center, bounds.size);
                        } else {
                            model.RendererBounds.Encapsulate(bounds);
                        }
                    }

                    // CentreR is the offset from the node's world position to its bounds centre,
                    // divided by the x scale only. For example, a centre at (2,0,0), a position at
                    // the origin and a scale of 2 give (1,0,0).
                    model.CentreR = (model.RendererBounds.center - orderedTransforms[i].position) / model.GlobalScale.x;
                }
            }
		}

		// Change the top-level group to have the model centred in the middle
		var model3d = transform.GetChild(0).gameObject;
		var modelBounds = model3d.GetComponent<MeshNodeViewModel>().RendererBounds;
		// Measured only in the XY plane: min (0,0) and max (3,4) give 5. Bounds that extend only
		// along z therefore count as having no geometry.
		var diagonal = Vector2.Distance(new Vector2(modelBounds.min.x, modelBounds.min.y), new Vector2(modelBounds.max.x, modelBounds.max.y));
		if (diagonal == 0.0f)
		{
			error = "No geometry was found in the loaded data.";
			return false;
		}

		// Moves the root so the centre of its bounds sits at this transform's origin.
		model3d.transform.localPosition = -modelBounds.center;

		// Example: units = 1 and a diagonal of 2000 give a UnitScale of 0.001 and a Diameter of 2.
		UnitScale = units / 1000.0f; // units/1000 (mm)
		Diameter = UnitScale * diagonal;

		// This converts all the unit views
		transform.localScale = Vector3.one * UnitScale;
		error = string.Empty;
		return true;
	}

    public ObjectDetailManager GetObjectDetailManager()
    {
        return _detailManager;
    }

    /// <summary>
    /// The number of frame sets in the loaded animation file, or 0 when none was loaded.
    /// </summary>
    public int GetAnimationLayerCount() {
        if (aFR != null) {
            return aFR.GetFrameSetsCount();
        } else {
            return 0;
        }
        
    }

	// Meshes are created after materials are populated.  It must not be called until after PopulateRoot.
	public Material BuildMaterial(string name, MaterialDefinition definition)
	{
		// Returns null once the material pool is used up, so the caller has to choose a fallback.
		if (_materialIndex >= _materials.Length) return null;

		var material = _materials[_materialIndex++];
		material.name = name;
		material.color = definition.Diffuse;
		return material;
	}

	/// <summary>
	/// The pool check comes first, so even a transparent material returns null once the pool is
	/// used up. A transparent name gets a fresh copy of TransparentMaterial and does not take a
	/// pool slot. Any other name takes the next pooled material, keeping baseMaterial's colour.
	/// </summary>
	public Material CreateMaterial(string name)
	{
		if (_materialIndex >= _materials.Length) return null;

		Material material;
		if (_detailManager.IsMaterialTransparent(name))
		{
			material = new Material(TransparentMaterial);
		}
		else
		{
			material = _materials[_materialIndex++];
		}

		material.name = name;
		return material;
	}

	/// <summary>
	/// Walks the instance nodes backwards from the last one taken down to slot 1, activating
	/// inactive direct children; the root in slot 0 is not visited. The cursor ends at 0, so a
	/// second call does nothing until more nodes are taken.
	/// </summary>
	public void ShowMesh()
	{
		while (--_instanceIndex > 0)
		{
			foreach (Transform tt in _instanceNodes[_instanceIndex].transform)
				if (!tt.gameObject.activeInHierarchy)
					tt.gameObject.SetActive(true);
		}
	}

	#region Helper methods.

	// Populates the mesh with vertex, normal and face data.
	private Mesh BuildMesh(ModelObject modelObject)
	{
		try
		{
			// Each call takes the next pooled mesh, even for objects without faces, which keep
			// only their name. Any exception, such as running past the end of the pool, makes the
			// method return null.
			var mesh = _meshes[_meshIndex++];
			mesh.name = modelObject.Name;
			if (modelObject.HasFaces)
			{
				mesh.vertices = modelObject.VertexArray;
				mesh.normals = modelObject.NormalsArray;
				mesh.triangles = modelObject.FaceArray;
				mesh.RecalculateBounds();
			}

			return mesh;
		}
		catch
		{
		}
		return null;
	}

    /// <summary>
    /// Negates every normal and swaps the first two indices of each triangle to reverse its
    /// winding; for example, (0,1,2) becomes (1,0,2).
    /// </summary>
    private Mesh BuildReverseMesh(ModelObject modelObject)
    {
        try
        {
            var mesh = _meshes[_meshIndex++];
            mesh.name = modelObject.Name + REVERSED_POSTFIX;
            if (modelObject.HasFaces)
            {
                mesh.vertices = modelObject.VertexArray;

                var normals = modelObject.NormalsArray;
                for (var i = 0; i < normals.Length; i++)
                {
                    normals[i] = -normals[i];
                }
                mesh.normals = normals;

                var faces = modelObject.FaceArray;
                for (var face = 0; face < faces.Length; face += 3)
                {
                    var tmp = faces[face];
                    faces[face] = faces[face + 1];
                    faces[face + 1] = tmp;
                }
                mesh.triangles = faces;

                mesh.RecalculateBounds();
            }

            return mesh;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The MESH_ objects to export, in creation order, which is also the order WriteModelToFBX
    /// exports them in. ClearData resets these collections.
    /// </summary>
    private readonly List<GameObject> _meshObjects = new List<GameObject>();
    /// <summary>
    /// Maps each exported MESH_ object to the mesh whose vertices, normals and triangles
    /// AddMeshToFBX writes out.
    /// </summary>
    private readonly Dictionary<GameObject, Mesh> _meshObjectsEntries = new Dictionary<GameObject, Mesh>();
    /// <summary>
    /// Nodes already sent to the exporter, so that shared ancestors are exported only once.
    /// </summary>
    private readonly List<Transform> _nodesAddedToFBX = new List<Transform>();

    // Populates the transform node with its associated mesh objects.
    private void PopulateNode(GameObject node, string objectName)
    {
        // For each part of the object's model, this creates a hidden MESH_ child with an identity
        // local transform and attaches the mesh that CreateObjectMesh registered. It then picks a
        // material, adds to the mesh bounds and the world renderer bounds, and queues the child
        // for export. Nothing happens when the detail manager has no model for the name.
        var modelNode = node.GetComponent<MeshNodeViewModel>();

        if (objectName != null && _detailManager.HasModel(objectName))
        {
            // Bounds need to include all meshes
            var meshBounds = new Bounds();
            var rendererBounds = new Bounds();

            var model = _detailManager.GetModel(objectName);
            foreach (var modelObject in model.Objects)
            {
                bool isLI = false;
                // Parts that have vertices but no faces are marked so they are kept out of the
                // export lists.
                if (!modelObject.HasFaces && modelObject.VertexArray.Length > 0) {
                    isLI = true;
                }

                var mesh = _detailManager.GetMesh(objectName, modelObject.Name);

                var forwardObject = new GameObject("MESH_" + modelObject.Name);
                forwardObject.transform.SetParent(node.transform);
                forwardObject.transform.localPosition = Vector3.zero;
                forwardObject.transform.localScale = Vector3.one;
                forwardObject.transform.localRotation = Quaternion.identity;

                forwardObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var forwardRenderer = forwardObject.AddComponent<MeshRenderer>();

                forwardRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                forwardRenderer.receiveShadows = false;
                forwardRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                forwardRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                // Stays hidden until ShowMesh(Transform) turns the renderer back on.
                forwardRenderer.enabled = false;

                var forwardMaterialStruct = new FBXExporter.MaterialStruct();

                var sourceMaterialName = modelObject.Material;

                if (!string.IsNullOrEmpty(sourceMaterialName))
                {
                    Material m;
                    // Material priority: first the external material file by part name, then the
                    // detail manager by material name, then a newly created material. A created
                    // material is stored with SetMat so later nodes reuse it, and defaultMaterial
                    // is used when the pool is used up.
                    if (mFR != null && mFR.ComponentHasMaterial(modelObject.Name)) {
                        m = mFR.GetComponentMaterial(modelObject.Name);
                        forwardRenderer.material = m;
                        sourceMaterialName = m.name;
                    } else {
                        m = _detailManager.GetMaterial(sourceMaterialName);
                        if (m == null)
                        {
                            m = CreateMaterial(sourceMaterialName);

                            if (m != null)
                            {
                                _detailManager.SetMat(sourceMaterialName, m);
                            }
                            else
                            {
                                m = defaultMaterial;
                            }
                        }
                        forwardRenderer.material = m;
                    }

                    forwardMaterialStruct.AmbientR = 0.0f;
                    forwardMaterialStruct.AmbientG = 0.0f;
                    forwardMaterialStruct.AmbientB = 0.0f;

                    if (m.color.a != 1.0f) { // Set transparent material to green
                        forwardMaterialStruct.DiffuseR = 0.0f;
                        forwardMaterialStruct.DiffuseG = 1.0f;
                        forwardMaterialStruct.DiffuseB = 0.0f;
                    } else {
                        forwardMaterialStruct.DiffuseR = m.color.r;
                        forwardMaterialStruct.DiffuseG = m.color.g;
                        forwardMaterialStruct.DiffuseB = m.color.b;
                    }

                    forwardMaterialStruct.EmissiveR = 0.0f;
                    forwardMaterialStruct.EmissiveG = 0.0f;
                    forwardMaterialStruct.EmissiveB = 0.0f;

                    forwardMaterialStruct.Transparency = m.color.a;

                    forwardMaterialStruct.MaterialName = sourceMaterialName;
                    forwardMaterialStruct.ShaderName = "Phong";

                    if (forwardMaterialStruct.Transparency < 1)
                    {
                        var transparency = FBXFileParser.Instance.Transparency;
                    }

                    forwardMaterialStruct.AmbientFileName = "";
                    forwardMaterialStruct.DiffuseFileName = "";
                    forwardMaterialStruct.EmissiveFileName = "";
                }
                else
                {
                    forwardRenderer.material = defaultMaterial;

                    forwardMaterialStruct.AmbientR = 0.0f;
                    forwardMaterialStruct.AmbientG = 0.0f;
                    forwardMaterialStruct.AmbientB = 0.0f;

                    forwardMaterialStruct.DiffuseR = defaultMaterial.color.r;
                    forwardMaterialStruct.DiffuseG = defaultMaterial.color.g;
                    forwardMaterialStruct.DiffuseB = defaultMaterial.color.b;

                    forwardMaterialStruct.EmissiveR = 0.0f;
                    forwardMaterialStruct.EmissiveG = 0.0f;
                    forwardMaterialStruct.EmissiveB = 0.0f;

                    forwardMaterialStruct.Transparency = defaultMaterial.color.a;

                    forwardMaterialStruct.MaterialName = "defaultMaterial";
                    forwardMaterialStruct.ShaderName = "Phong";

                    if (forwardMaterialStruct.Transparency < 1)
                    {
                        var transparency = FBXFileParser.Instance.Transparency;
                    }

                    forwardMaterialStruct.AmbientFileName = "";
                    forwardMaterialStruct.DiffuseFileName = "";
                    forwardMaterialStruct.EmissiveFileName = "";
                }

                // meshBounds is in the mesh's local space, and rendererBounds is in world space.
                // Both use the same first-contribution rule as PopulateRoot, so the default empty
                // bounds do not pull in the origin.
                if (meshBounds.size == Vector3.zero)
                {
                    meshBounds = new Bounds(mesh.bounds.center, mesh.bounds.size);
                }
                else
                {
                    meshBounds.Encapsulate(mesh.bounds);
                }

                if (rendererBounds.size == Vector3.zero)
                {
                    rendererBounds = new Bounds(forwardRenderer.bounds.center, forwardRenderer.bounds.size);
                }
                else
                {
                    rendererBounds.Encapsulate(forwardRenderer.bounds);
                }

                if (!isLI) { // LI elements in FBX cause crashes in 3D Viewer. Ignoring them for now.
                    _meshObjects.Add(forwardObject);
                    _meshObjectsEntries.Add(forwardObject, mesh); // Mesh obj. for vert & normal data
                }
            }
        
			modelNode.meshBounds = meshBounds;
			modelNode.RendererBounds = rendererBounds;
			modelNode.GlobalScale = node.transform.lossyScale;
			// This gives the node non-zero bounds, so PopulateRoot leaves it as computed here.
			modelNode.CentreR = (modelNode.RendererBounds.center - node.transform.position) / modelNode.GlobalScale.x;
		}
	}

    /// <summary>
    /// True when the triangle's cross-product normal faces the same half-space as norm. For p0 at
    /// the origin, p1 = (1,0,0) and p2 = (0,1,0), the cross product is (0,0,1), so norm (0,0,1)
    /// gives true and (0,0,-1) gives false.
    /// </summary>
    private bool CalculateWindingOrder(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 norm)
    {
        Vector3 normG = Vector3.Cross(p1 - p0, p2 - p0);

        return Vector3.Dot(norm, normG) > 0;
    }

	// Returns a depth-first ordered array of transforms.
	private Transform[] DepthFirstOrder(Transform transform)
	{
		// The marked stack holds nodes whose children have already been pushed. When such a node
		// is on top again, all its children are finished and it is emitted. For A with children B
		// and C, the order is B, C, A.
		var results = new List<Transform>();
		var stack = new Stack<Transform>();
		var marked = new Stack<Transform>();
		stack.Push(transform);
		while (stack.Count > 0)
		{
			var current = stack.Peek(); // Look but don't pop!
			if (current.childCount > 0)
			{
				if (marked.Count == 0 || marked.Peek() != current)
				{
					marked.Push(current);
					// Children are pushed in reverse, so child 0 is on top and is processed first.
					for (int c = current.childCount - 1; c >= 0; c--)
					{
						stack.Push(current.GetChild(c));
					}

					continue;
				}

				marked.Pop();
			}

			results.Add(current);
			stack.Pop();
		}

		return results.ToArray();
	}

	#endregion Helper methods.


	void Awake ()
	{
		// The first ModelBuilder to wake wins. Later ones leave Instance as it is.
		if (Instance == null) Instance = this;
	}
    /// <summary>
    /// Reads the instance definitions from ModelLoader's assembly. All nodes go out first, so every
    /// parent name a mesh refers to already exists in the exporter.
    /// </summary>
    public void WriteModelToFBX() {
        _instances = ModelLoader.Instance._assy.Instances;
        foreach (var obj in _meshObjects) {
            var node = obj.transform;
            AddNodeToFBX(node);
        }

        foreach (var obj in _meshObjects) {
            AddMeshToFBX(obj, _meshObjectsEntries[obj]);
        }
    }

    /// <summary>
    /// The material values come from the detail manager's definition when it has one, including
    /// specular and shininess, and otherwise from the renderer's colour. Vertices and normals are
    /// flattened to x, y, z floats, so two vertices give six floats. All triangles form a single
    /// submesh.
    /// </summary>
    private void AddMeshToFBX(GameObject obj, Mesh mesh) {
        var materialStruct = new FBXExporter.MaterialStruct();

        var meshRenderer = obj.GetComponent<MeshRenderer>();

        // Reading renderer.material makes Unity create a per-renderer copy whose name ends in "
        // (Instance)". Stripping that suffix recovers the name used to look up the definition.
        var matName = meshRenderer.material.name.Replace(" (Instance)", "");

        var materialDefinition = Instance.GetObjectDetailManager().GetMaterialDefinition(matName);
        if (materialDefinition != null)
        {
            materialStruct.AmbientR = 0.0f;
            materialStruct.AmbientG = 0.0f;
            materialStruct.AmbientB = 0.0f;

            materialStruct.DiffuseR = materialDefinition.Diffuse.r;
            materialStruct.DiffuseG = materialDefinition.Diffuse.g;
            materialStruct.DiffuseB = materialDefinition.Diffuse.b;

            materialStruct.EmissiveR = materialDefinition.Emissive.r;
            materialStruct.EmissiveG = materialDefinition.Emissive.g;
            materialStruct.EmissiveB = materialDefinition.Emissive.b;

            materialStruct.SpecularR = materialDefinition.Specular.r;
            materialStruct.SpecularG = materialDefinition.Specular.g;
            materialStruct.SpecularB = materialDefinition.Specular.b;

            materialStruct.Shininess = materialDefinition.Shininess;

            materialStruct.Transparency = meshRenderer.material.color.a;

            materialStruct.MaterialName = matName;
            materialStruct.ShaderName = "Phong";

            materialStruct.AmbientFileName = "";
            materialStruct.DiffuseFileName = "";
            materialStruct.EmissiveFileName = "";
        }
        else
        {
            materialStruct.AmbientR = 0.0f;
            materialStruct.AmbientG = 0.0f;
            materialStruct.AmbientB = 0.0f;

            materialStruct.DiffuseR = meshRenderer.material.color.r;
            materialStruct.DiffuseG = meshRenderer.material.color.g;
            materialStruct.DiffuseB = meshRenderer.material.color.b;

            materialStruct.EmissiveR = 0.0f;
            materialStruct.EmissiveG = 0.0f;
            materialStruct.EmissiveB = 0.0f;

            materialStruct.Transparency = meshRenderer.material.color.a;

            materialStruct.MaterialName = meshRenderer.material.name;
            materialStruct.ShaderName = "Phong";

            materialStruct.AmbientFileName = "";
            materialStruct.DiffuseFileName = "";
            materialStruct.EmissiveFileName = "";
        }

        List<float> meshVertices = new List<float>();

        foreach (Vector3 vert in mesh.vertices)
        {
            meshVertices.Add(vert.x);
            meshVertices.Add(vert.y);
            meshVertices.Add(vert.z);
        }

        List<float> meshVertexNormals = new List<float>();

        foreach (Vector3 vNorm in mesh.normals)
        {
            meshVertexNormals.Add(vNorm.x);
            meshVertexNormals.Add(vNorm.y);
            meshVertexNormals.Add(vNorm.z);
        }

        List<int> indices = new List<int>();

        foreach (int idx in mesh.triangles)
        {
            indices.Add(idx);
        }

        var subMeshStruct = new FBXExporter.SubMeshStruct();
        subMeshStruct.indices = indices.ToArray();
        subMeshStruct.iCount = indices.Count;

        // The mesh id suffix comes from _meshIndex, which this call advances.
        FBXExporter.Instance.AddMeshToExport("MESH_" + obj.name, "MESH_" + obj.name + "-" + _meshIndex++, meshVertices.ToArray(),meshVertices.Count, meshVertexNormals.ToArray(), meshVertexNormals.Count, new FBXExporter.SubMeshStruct[] { subMeshStruct }, 1, new FBXExporter.MaterialStruct[] { materialStruct }, obj.transform.parent.name);
        meshVertices.Clear();
        meshVertexNormals.Clear();
        indices.Clear();
    }


    /// <summary>
    /// Instance definitions keyed by instance name, set by WriteModelToFBX before any node is
    /// exported.
    /// </summary>
    private Dictionary<string, InstanceDefinition> _instances;
    /// <summary>
    /// Exports ancestors before the node itself by recursing upward, stopping at a node whose
    /// parent has no parent. Nodes already in _nodesAddedToFBX are skipped, so shared ancestors go
    /// out once.
    /// </summary>
    private void AddNodeToFBX(Transform node)
    {
        if (!_nodesAddedToFBX.Contains(node))
        {
            if (node.parent.parent != null)
            {
                AddNodeToFBX(node.parent);
            }

            Vector3 objectPosition;
            Quaternion objectTransform;
            Vector3 objectScale;

            // Instance nodes export their definition values; other nodes, such as MESH_ children,
            // export their local position and rotation.
            if (_instances.ContainsKey(node.name)) {
                // Instance nodes export their defined pose, which does not depend on the current
                // state of the live transform.
                InstanceDefinition idefn = _instances[node.name];
                objectPosition = idefn.Position;
                objectTransform = idefn.Transform;
                objectScale = idefn.Scale;
            } else {
                objectPosition = node.localPosition;
                objectTransform = node.localRotation;
                objectScale = node.localScale;
            }

            var newRotVals = Instance.quaternion2Euler(objectTransform, RotSeq.zyx);

            // Mirrors the pose across z, as the absolute animation export does, so nodes and
            // animation agree.
            FBXExporter.Instance.AddNodeToExport(node.name, objectPosition.x, objectPosition.y, -objectPosition.z, -Instance.rad2deg(newRotVals.x), -Instance.rad2deg(newRotVals.y), Instance.rad2deg(newRotVals.z), objectScale.x, objectScale.y, objectScale.z, node.parent.name);
            AddTransformToAddedNodesList(node);
        }
    }

    /// <summary>
    /// Public so that BuildAssembly can mark the root it exports by itself.
    /// </summary>
    public void AddTransformToAddedNodesList(Transform node) {
        _nodesAddedToFBX.Add(node);
    }
}
