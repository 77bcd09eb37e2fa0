/*
 * Prepares a loaded model for shrink-wrapping and writes the result either as FBX nodes and meshes
 * or as an XML list of internal objects. ShrinkWrap drives the whole pass. It rescales and rotates
 * this transform, sums the bounds of the MeshRenderers under it while giving repeated object names
 * numeric suffixes, recentres the first child, and asks PointDistribution for the external meshes.
 * Their ancestor nodes go to FBXExporter through AddNodeToFBX, and optional sliver detection adds
 * small-volume meshes to the external set. The remaining meshes become XMLWrite's internal objects
 * when XML is the output.
 */
using System.Collections.Generic;
using UnityEngine;


public class RenderBoundsCalc : MonoBehaviour
{
    /// <summary>
    /// Placeholder until Initialise runs; each component's first Initialise call, from Awake or
    /// ShrinkWrap, points Instance at that component.
    /// </summary>
    static RenderBoundsCalc _instance = new RenderBoundsCalc();
    
    /// <summary>
    /// Union of the renderers' world-space bounds, taken before the first child is moved, and also
    /// passed to FindAllExternalMeshes.
    /// </summary>
    private Bounds _sumOfBounds;
    private PointDistribution _pointDistribution;
    /// <summary>
    /// Keyed by the object's name after any numeric suffix is applied, so every renamed object gets
    /// its own key.
    /// </summary>
    private Dictionary<string, GameObject> _meshedObjects;
    private List<GameObject> _externalMeshedObjects;
    /// <summary>
    /// Instance transforms by node name from the loaded assembly; AddNodeToFBX prefers these over a
    /// node's local transform.
    /// </summary>
    private Dictionary<string, InstanceDefinition> _instances;
    private float _sliverVolume;
    /// <summary>
    /// Appended to each exported mesh name and incremented per export, e.g. MESH_Cube-0 then
    /// MESH_Cube-1.
    /// </summary>
    private int _meshIndex = 0;
    private bool _genFBX;
    private bool _hasInitialised;
    /// <summary>
    /// Scratch values for the renaming loop; _dupeName keeps the base name because the object's
    /// name changes before the count is stored.
    /// </summary>
    private string _dupeName;
    private int _dupeCount;
    /// <summary>
    /// Maps a base name to the highest suffix handed out so far, so the next repeat starts
    /// searching above it.
    /// </summary>
    private Dictionary<string, int> _duplicates;
    /// <summary>
    /// Nodes already sent to FBXExporter, so ancestors shared by several meshes are added once.
    /// </summary>
    private List<Transform> _nodesAddedToFBX = new List<Transform>();
    private int _sliverCount = 0;

    public static RenderBoundsCalc Instance
    {
        get { return _instance; }
    }

    public Dictionary<string, GameObject> MeshedObjects
    {
        get { return _meshedObjects; }
    }

    /// <summary>
    /// Order matters: _instances must be set before AddNodeToFBX runs, and sliver detection must
    /// follow the external search because it appends to that list.
    /// </summary>
    public void ShrinkWrap()
    {
        Initialise();
        ConversionLoggerScript.Instance.WriteToLog("CurrentlyShrinkWrapping");
        // Output paths ending in 'x' choose FBX: "model.fbx" ends in 'x', while "model.xml" ends
        // in 'l' and goes to XML.
        _genFBX = FBXFileParser.Instance.Output.ToCharArray()[FBXFileParser.Instance.Output.ToCharArray().Length - 1] == 'x';

        // A -fbx command-line argument forces FBX output whatever the output path is.
        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            if (arg == "-fbx")
            {
                _genFBX = true;
            }
        }

        // Divides by UnitScale times 1000: a UnitScale of 0.001 leaves the scale unchanged, a
        // UnitScale of 1 shrinks it a thousandfold.
        transform.localScale = transform.localScale / (ModelBuilder.Instance.UnitScale * 1000.0f);
        transform.rotation = FBXFileParser.Instance.AxisRotation;
        _meshedObjects = new Dictionary<string, GameObject>();
        _duplicates = new Dictionary<string, int>();
        _pointDistribution = GetComponent<PointDistribution>();
        _sliverVolume = FBXFileParser.Instance.MaximumSliverVolume;
        
        // _sumOfBounds starts from the first renderer's bounds, so the summed bounds cover only
        // the renderers.
        bool boundsSet = false;
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>())
        {
            //Apply bounds
            if (!boundsSet)
            {
                _sumOfBounds = r.bounds;
                boundsSet = true;
            }
            else
            {
                _sumOfBounds.Encapsulate(r.bounds);
            }
            
            //Dictionary to track duplicates
            //For some reason RealityComposer's FBX import will just auto add _## after mesh no matter what, as long as something else has that name.
            //As such a generic 'Object_00#' blend file will import weird, so I've had to do just have them rename dupes like RealityComposer might if you later exported from their app
            //This also keeps the original names for meshes without dupes
            
            if (!_meshedObjects.ContainsKey(r.gameObject.name))
            {
                //No duplicate, import normally
                _meshedObjects.Add(r.gameObject.name, r.gameObject);
            }
            else
            {
                //Object has some duplicate name, goes through dict to see if it's been found yet
                if (!_duplicates.ContainsKey(r.gameObject.name))
                {
                    // First repeat of this name: register it with count 0 so suffixes start at 1.
                    _dupeCount = 0;
                    _dupeName = r.gameObject.name;
                    if (!_duplicates.ContainsKey(_dupeName))
                    {
                        _duplicates.Add(_dupeName, _dupeCount);
                    }
                }
                else
                {
                    _dupeName = r.gameObject.name;
                }

                //Checks it's not the base name if filling in for the first time, then checks for unique filename and applies
                _dupeCount = _duplicates[r.gameObject.name];
                do
                {
                    _dupeCount++;
                } while (_meshedObjects.ContainsKey(r.gameObject.name + _dupeCount));

                try
                {
                    // Renames the scene object itself, so the XML and FBX output see the suffixed
                    // name.
                    r.gameObject.name += _dupeCount;
                    _meshedObjects.Add(r.gameObject.name, r.gameObject);
                }
                catch
                {
                    // Logs and moves on; the object keeps its new name but stays out of
                    // _meshedObjects.
                    Debug.Log(r.gameObject.name + "Somehow Has Duplicate Entries");
                }

                // Stored under _dupeName because r.gameObject.name now carries the suffix.
                _duplicates[_dupeName] = _dupeCount;
            }
            
        }

        float mod = Vector3.Distance(_sumOfBounds.max, _sumOfBounds.min);//Maximum distance over x/y/z
        // Moves the first child by the bounds centre times UnitScale; _sumOfBounds is not
        // recomputed, so later steps use the pre-move box.
        transform.GetChild(0).position -= _sumOfBounds.center * ModelBuilder.Instance.UnitScale;
        _externalMeshedObjects = _pointDistribution.FindAllExternalMeshes(_sumOfBounds, _duplicates, FBXFileParser.Instance.ExcludeSurfacesUnderFloor, FBXFileParser.Instance.FloorLevel);
        // Must be set before the AddNodeToFBX calls below, which look nodes up in it.
        _instances = ModelLoader.Instance._assy.Instances;
        
        foreach (GameObject mesh in _externalMeshedObjects)
        {
            Transform meshTransform = mesh.transform;
            AddNodeToFBX(meshTransform);
        }

        // A fresh list each run, since OutPutXML sets internalObjects to null after writing.
        XMLWrite.instance.internalObjects = new List<GameObject>();
        if (FBXFileParser.Instance.ExcludeSlivers)
        {
            FindAllSliverFaces();
        }
        if (!_genFBX)
        {
            foreach (KeyValuePair<string, GameObject> meshPair in _meshedObjects)
            {
                // Internal objects are the named meshes that are neither external nor already
                // listed.
                if (!_externalMeshedObjects.Contains(meshPair.Value) && !XMLWrite.instance.internalObjects.Contains(meshPair.Value))
                {
                    XMLWrite.instance.internalObjects.Add(meshPair.Value);
                }
            }
        }
        ConversionLoggerScript.Instance.WriteToLog($"Sliver count: {_sliverCount}\n");
        ConversionLoggerScript.Instance.WriteToLog("Wrap Complete, Outputting Wrap Data");
        
        if (_genFBX)
        {
            foreach (GameObject go in _externalMeshedObjects)
            {
                // Only external objects with a MeshCollider are exported, and the collider's
                // sharedMesh is used rather than the MeshFilter's.
                if (go.GetComponent<MeshCollider>() != null)
                {
                    AddMeshToFBX(go, go.GetComponent<MeshCollider>().sharedMesh);
                }
            }
        }
        else
        {
            XMLWrite.instance.OutPutXML(FBXFileParser.Instance.InputFileName);
        }
    }

    /// <summary>
    /// Marks each not-yet-external object whose mesh volume is below _sliverVolume as external and
    /// counts it; objects without a shared mesh are passed over.
    /// </summary>
    private void FindAllSliverFaces()
    {
        foreach (GameObject go in _meshedObjects.Values)
        {
            Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
            if (mesh != null)
            {
                if (!(_externalMeshedObjects.Contains(go)))
                {
                    if (VolumeOfMesh(mesh) < _sliverVolume)
                    {
                        _externalMeshedObjects.Add(go);
                        _sliverCount++;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Signed volume of the tetrahedron spanned by the origin and the triangle, v1 · (v2 × v3) / 6
    /// written out as six products. Example: (1,0,0), (0,1,0), (0,0,1) leaves only v123 = 1, giving
    /// 1/6; swapping two vertices flips the sign.
    /// </summary>
    public float SignedVolumeOfTriangle(Vector3 vert1, Vector3 vert2, Vector3 vert3)
    {
        float v321 = vert3.x * vert2.y * vert1.z;
        float v231 = vert2.x * vert3.y * vert1.z;
        float v312 = vert3.x * vert1.y * vert2.z;
        float v132 = vert1.x * vert3.y * vert2.z;
        float v213 = vert2.x * vert1.y * vert3.z;
        float v123 = vert1.x * vert2.y * vert3.z;
        return (1.0f / 6.0f) * (-v321 + v231 + v312 - v132 - v213 + v123);
    }

    /// <summary>
    /// Sums the signed tetrahedron volume of every triangle; for a closed mesh with consistent
    /// winding this is the enclosed volume in the mesh's local units. The sum is scaled by 0.001
    /// and made positive, so a unit cube gives 0.001 whichever way its faces wind.
    /// </summary>
    public float VolumeOfMesh(Mesh mesh)
    {
        float volume = 0;
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;

        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 v1 = vertices[triangles[i + 0]];
            Vector3 v2 = vertices[triangles[i + 1]];
            Vector3 v3 = vertices[triangles[i + 2]];
            volume += SignedVolumeOfTriangle(v1, v2, v3);
        }

        return Mathf.Abs(volume * 0.001f);
    }
    
    public void AddTransformToAddedNodesList(Transform node)
    {
        _nodesAddedToFBX.Add(node);
    }
    
    /// <summary>
    /// Sends one object's mesh to FBXExporter as a single submesh with one material and bumps
    /// XMLWrite's export count.
    /// </summary>
    private void AddMeshToFBX(GameObject obj, Mesh mesh)
    {
        XMLWrite.instance.exportCount++;
        var material = new FBXExporter.MaterialStruct();
        MeshRenderer r = obj.GetComponent<MeshRenderer>();
        // Renderer.material reports an instanced copy whose name ends in " (Instance)"; stripping
        // that suffix lets the lookup use the plain material name.
        string materialName = r.material.name.Replace(" (Instance)", "");
        MaterialDefinition refMat = ModelBuilder.Instance.GetObjectDetailManager().GetMaterialDefinition(materialName);

        // With a definition, its colours and shininess are used; in both branches transparency
        // comes from the renderer colour's alpha.
        if (refMat != null)
        {
            material.AmbientR = 0;
            material.AmbientG = 0;
            material.AmbientB = 0;
            material.DiffuseR = refMat.Diffuse.r;
            material.DiffuseG = refMat.Diffuse.g;
            material.DiffuseB = refMat.Diffuse.b;
            material.EmissiveR = refMat.Emissive.r;
            material.EmissiveG = refMat.Emissive.g;
            material.EmissiveB = refMat.Emissive.b;
            material.SpecularR = refMat.Specular.r;
            material.SpecularG = refMat.Specular.g;
            material.SpecularB = refMat.Specular.b;
            material.Shininess = refMat.Shininess;
            material.Transparency = r.material.color.a;
            material.MaterialName = materialName;
            material.ShaderName = "Phong";
            material.AmbientFileName = "";
            material.DiffuseFileName = "";
            material.EmissiveFileName = "";
        }
        else
        {
            // Fallback: diffuse from the renderer colour, no ambient or emissive, and the material
            // name as the renderer reports it, suffix included.
            material.AmbientR = 0;
            material.AmbientG = 0;
            material.AmbientB = 0;
            material.DiffuseR = r.material.color.r;
            material.DiffuseG = r.material.color.g;
            material.DiffuseB = r.material.color.b;
            material.EmissiveR = 0;
            material.EmissiveG = 0;
            material.EmissiveB = 0;
            material.Transparency = r.material.color.a;
            material.MaterialName = r.material.name;
            material.ShaderName = "Phong";
            material.AmbientFileName = "";
            material.DiffuseFileName = "";
            material.EmissiveFileName = "";
        }



        // Flattened as x, y, z, so the count passed on is three per vertex: 8 vertices give 24.
        var vertices = new List<float>();
        foreach (Vector3 v in mesh.vertices)
        {
            vertices.Add(v.x);
            vertices.Add(v.y);
            vertices.Add(v.z);
        }

        var normals = new List<float>();
        foreach (Vector3 v in mesh.normals)
        {
            normals.Add(v.x);
            normals.Add(v.y);
            normals.Add(v.z);
        }

        var indices = new List<int>();
        foreach (int i in mesh.triangles)
        {
            indices.Add(i);
        }

        var subMesh = new FBXExporter.SubMeshStruct();
        subMesh.indices = indices.ToArray();
        subMesh.iCount = indices.Count;
        // Node name is MESH_ plus the object name, mesh name adds the running _meshIndex, and the
        // parent's name links the mesh into the node tree.
        FBXExporter.Instance.AddMeshToExport("MESH_" + obj.name, "MESH_" + obj.name + "-" + _meshIndex++,
            vertices.ToArray(),
            vertices.Count,
            normals.ToArray(),
            normals.Count,
            new FBXExporter.SubMeshStruct[] { subMesh },
            1,
            new FBXExporter.MaterialStruct[] { material }, obj.transform.parent.name);

        vertices.Clear();
        normals.Clear();
        indices.Clear();
    }
    /// <summary>
    /// Adds ancestors first so each parent reaches the exporter before its children. Example: for
    /// Root &gt; A &gt; B &gt; Mesh the recursion stops at A, whose parent has no parent, and A, B
    /// and Mesh are added in that order; Root is never added. A node already in _nodesAddedToFBX is
    /// skipped together with its ancestors.
    /// </summary>
    private void AddNodeToFBX(Transform node)
    {
        if (!_nodesAddedToFBX.Contains(node))
        {
            if (node.parent.parent != null)
            {
                AddNodeToFBX(node.parent);
            }


            Vector3 position;
            Quaternion rotation;
            Vector3 scale;
            // Instance data from the assembly wins over the scene transform when the node's name
            // matches.
            if (_instances.ContainsKey(node.name))
            {
                InstanceDefinition n = _instances[node.name];
                position = n.Position;
                rotation = n.Transform;
                scale = n.Scale;
            }
            else
            {
                position = node.localPosition;
                rotation = node.localRotation;
                scale = node.localScale;
            }

            // Rotation becomes zyx Euler angles, then degrees; the x and y angles are negated
            // together with the z position.
            Vector3 nodeRot = ModelBuilder.Instance.quaternion2Euler(rotation, ModelBuilder.RotSeq.zyx);

            //modify y and z positions for FBX
            FBXExporter.Instance.AddNodeToExport(
                node.name,
                position.x,
                position.y,
                -position.z,
                -ModelBuilder.Instance.rad2deg(nodeRot.x),
                -ModelBuilder.Instance.rad2deg(nodeRot.y),
                ModelBuilder.Instance.rad2deg(nodeRot.z),
                scale.x,
                scale.y,
                scale.z,
                node.parent.name);
            AddTransformToAddedNodesList(node);
            return;
        }
    }
    /// <summary>
    /// Each component points Instance at itself on its first call; later calls do nothing.
    /// </summary>
    void Initialise()
    {
        if (!_hasInitialised)
        {
            _instance = this;
            _hasInitialised = true;
        }
    }

    private void Awake()
    {
        Initialise();
    }

}
