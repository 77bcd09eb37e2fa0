/*
 * Connects Unity scene data to a native FBX writer library loaded as "FBXWrapper" through
 * P/Invoke. The structs hold data handed to that library, and the static extern methods are its
 * raw entry points. The public instance methods forward to those entry points unchanged, except
 * SetFBXRoot, which also converts and adds the assigned camera and lights. The native side holds
 * the scene between calls: SetFBXRoot starts it, then nodes, animations and meshes are added,
 * BeginFBXExport writes the file, and BeginFBXClear frees the native memory. Each call returns the
 * native library's bool result.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class FBXExporter : MonoBehaviour
{

    /// <summary>
    /// Set by the first instance whose Start runs, and later instances leave it unchanged. It stays
    /// null until some instance has started.
    /// </summary>
    public static FBXExporter Instance;

    // Basic node data
    public struct AnimationStruct
    {
        /// <summary>
        /// Sent to AddNodeAnimation as an array with one element per frame. C# structs are laid out
        /// in declaration order by default, so reordering or adding fields changes what the native
        /// side reads.
        /// </summary>
        public float PosX;
        public float PosY;
        public float PosZ;

        public float RotX;
        public float RotY;
        public float RotZ;

        public float ScaleX;
        public float ScaleY;
        public float ScaleZ;
    }

    // Materials
    public struct MaterialStruct
    {
        /// <summary>
        /// Sent as the subMeshMaterials array. Colours are separate float channels and textures are
        /// file name strings, marshalled in the declaration order shown.
        /// </summary>
        public float EmissiveR;
        public float EmissiveG;
        public float EmissiveB;

        public float AmbientR;
        public float AmbientG;
        public float AmbientB;

        public float DiffuseR;
        public float DiffuseG;
        public float DiffuseB;

        public float SpecularR;
        public float SpecularG;
        public float SpecularB;

        public float Shininess;

        public string AmbientFileName;
        public string DiffuseFileName;
        public string EmissiveFileName;

        public float Transparency;
        public string MaterialName;

        public string ShaderName;
    }

    // Meshes (sub meshes + indices)
    public struct SubMeshStruct
    {
        /// <summary>
        /// An array of these goes to AddMesh or AddTexturedMesh together with subMeshCount and the
        /// subMeshMaterials array.
        /// </summary>
        public int[] indices;
        public int iCount;
    }


    // Called when the scene has loaded 
    private void Start()
    {
        if (Instance == null)
            Instance = this;

    }

    #region Extern Methods

    //
    // Sets the root node to start/Reset export
    //
    [DllImport("FBXWrapper")]
    public static extern bool SetRoot();

    //
    // Add a node to the scene
    // If it doesn't have a parent node
    // Make sure it's parentnode valus is "Rootnode"
    //
    [DllImport("FBXWrapper")]
    public static extern bool AddNode(
        string NodeName,

        float PosX,
        float PosY,
        float PosZ,

        float RotX,
        float RotY,
        float RotZ,

        float ScaleX,
        float ScaleY,
        float ScaleZ,

        string ParentNodeName
        );

    /// <summary>
    /// The frame count travels separately from the array, and animationLayer tags the frames with a
    /// layer. BeginFBXExport later passes the layer total to Export.
    /// </summary>
    [DllImport("FBXWrapper")]
    public static extern bool AddNodeAnimation(
        AnimationStruct[] frames,
        int frameCount,
        string ParentNodeName,
        int animationLayer
        );

    //
    // Adds a mesh to the scene
    // vertices is a float array with 3 values per vertex
    // normals is a float array with 3 values per submesh vertex
    // submeshs contains the new index values for each vertex
    //
    [DllImport("FBXWrapper")]
    public static extern bool AddMesh(
        string MeshName,
        string UniqueMeshName,

        float[] vertices,
        int vCount,

        float[] normals,
        int nCount,

        SubMeshStruct[] submeshs,
        int subMeshCount,

        MaterialStruct[] subMeshMaterials,

        string ParentNodeName
        );

    /// <summary>
    /// Takes the same arguments as AddMesh, plus a UV array with its count and file names for the
    /// ambient, diffuse and emissive textures.
    /// </summary>
    [DllImport("FBXWrapper")]
    public static extern bool AddTexturedMesh(
        string MeshName,
        string UniqueMeshName,

        float[] vertices,
        int vCount,

        float[] normals,
        int nCount,

        float[] uvs,
        int uvCount,

        string ambientFileName,
        string diffuseFileName,
        string EmissiveFileName,

        SubMeshStruct[] submeshs,
        int subMeshCount,

        MaterialStruct[] subMeshMaterials,

        string ParentNodeName
        );

    //
    // Adds a camera to the FBX file, mainly used for 
    // the camera position of the VRED scene
    //
    [DllImport("FBXWrapper")]
    public static extern bool AddCamera(
        float PosX,
        float PosY,
        float PosZ,

        float RotX,
        float RotY,
        float RotZ,

        float NearPlaneDistance,
        float FarPlaneDistance
        ); 

    //
    // Adds a light to the scene
    //
    [DllImport("FBXWrapper")]
    public static extern bool AddLight(
        float PosX,
        float PosY,
        float PosZ,

        float RotX,
        float RotY,
        float RotZ,

        float R,
        float G,
        float B,

        float Intensity,
        int Type,
        string LightName
        );

    //
    // MUST call to finish writing
    // Only run when the export is done
    //
    [DllImport("FBXWrapper")]
    public static extern bool Export(
        string FileName,
        int AnimationCount,
        float Units,
        bool UnrealExport
        );

    //
    // Clears all memory created in the FBX Wrapper
    //
    [DllImport("FBXWrapper")]
    public static extern bool ClearMemory();
    #endregion

    #region Functions

    //
    // Sets the FBX scene root to fresh
    // Usually PreMesh.
    //
    public bool SetFBXRoot()
    {
        // The camera and lights are added only after the native root resets successfully. If
        // SetRoot fails, nothing else is sent and the method returns false. For the camera,
        // position X and rotation Y are negated and both clip planes are multiplied by 100, so a
        // near plane of 0.3 is sent as 30.
        if (SetRoot())
        {
            // Add the camera to the scene
            if (camera != null)
                AddCamera(
                    -camera.transform.position.x,
                    camera.transform.position.y,
                    camera.transform.position.z,

                    camera.transform.eulerAngles.x,
                    -camera.transform.eulerAngles.y,
                    camera.transform.eulerAngles.z,

                    camera.nearClipPlane * 100,
                    camera.farClipPlane * 100
                    );

            // Add the lights to the scene
            if (lights.Length > 0)
            {
                // Go through each light, storing data in the FBX file
                foreach (Light light in lights)
                {
                    // Maps Unity light types to the integer codes AddLight receives: Point 0,
                    // Directional 1, Spot 2. Any other type, such as Area, gets the same 0 as
                    // Point.
                    int nType = 0;
                    switch (light.type)
                    {
                        case LightType.Point:
                            nType = 0;
                            break;
                        case LightType.Directional:
                            nType = 1;
                            break;
                        case LightType.Spot:
                            nType = 2;
                            break;
                        default:
                            nType = 0;
                            break;
                    }
                    // Logs the unscaled Unity intensity of each light before it is converted.
                    Debug.Log("Light -- Intensity: " + light.intensity);
                    // Lights use a different conversion from the camera. Position is divided by
                    // 10, Y and Z are swapped and the new Z is negated, so (10, 20, 30) becomes
                    // (1, 3, -2). Rotation Y is negated, colour is sent unchanged, and intensity
                    // is multiplied by 100.
                    AddLight(
                        light.transform.position.x / 10,
                        light.transform.position.z / 10,
                        -light.transform.position.y / 10,
                        light.transform.rotation.eulerAngles.x,
                        -light.transform.rotation.eulerAngles.y,
                        light.transform.rotation.eulerAngles.z,

                        light.color.r,
                        light.color.g,
                        light.color.b,
                        light.intensity * 100,

                        nType,

                        light.name

                        );
                }
            }
            // Returns true whenever SetRoot succeeded, because the results of AddCamera and
            // AddLight are not checked.
            return true;
        }
        return false;
    }

    //
    // Adds the node to the export
    //
    public bool AddNodeToExport(
        string NodeName,

        float PosX,
        float PosY,
        float PosZ,

        float RotX,
        float RotY,
        float RotZ,

        float ScaleX,
        float ScaleY,
        float ScaleZ,

        string ParentNodeName
        )
    {
        // Forwards every argument unchanged to the native AddNode and returns its result.
        return AddNode(NodeName, PosX, PosY, PosZ, RotX, RotY, RotZ, ScaleX, ScaleY, ScaleZ, ParentNodeName);
    }

    public bool AddAnimationToExport(
        AnimationStruct[] frames,
        int frameCount,
        string ParentNodeName,
        int animationLayer
        )
    {
        // The frame count is passed on as given and is not compared with frames.Length here.
        return AddNodeAnimation(frames, frameCount, ParentNodeName, animationLayer);
    }

    //
    // Adds a mesh to the export
    //
    public bool AddMeshToExport(
        string MeshName,
        string UniqueMeshName,

        float[] vertices,
        int vCount,

        float[] normals,
        int nCount,

        SubMeshStruct[] submeshs,
        int subMeshCount,

        MaterialStruct[] subMeshMaterials,

        string ParentNodeName
        )
    {
        // Nothing is checked here: vCount, nCount and subMeshCount go to the native side exactly
        // as the caller supplied them.
        return AddMesh(MeshName, UniqueMeshName, vertices, vCount, normals, nCount, submeshs, subMeshCount, subMeshMaterials, ParentNodeName);
    }

    public bool AddTexturedMeshToExport(
        string MeshName,
        string UniqueMeshName,

        float[] vertices,
        int vCount,

        float[] normals,
        int nCount,

        float[] uvs,
        int uvCount,

        string ambientFileName,
        string diffuseFileName,
        string EmissiveFileName,

        SubMeshStruct[] submeshs,
        int subMeshCount,

        MaterialStruct[] subMeshMaterials,

        string ParentNodeName
        )
    {
        // Forwards to AddTexturedMesh with its arguments in the same order, including the three
        // texture file names.
        return AddTexturedMesh(MeshName, UniqueMeshName, vertices, vCount, normals, nCount, uvs, uvCount, ambientFileName,diffuseFileName,EmissiveFileName, submeshs, subMeshCount, subMeshMaterials, ParentNodeName);
    }

    //
    // Marks the scene as finished writing
    //
    public bool BeginFBXExport(
        string OutFileName,
        int AnimationLayerCount,
        float Units,
        bool UnrealExport = false
        )
    {
        // UnrealExport defaults to false. AnimationLayerCount becomes Export's AnimationCount
        // argument.
        return Export(OutFileName, AnimationLayerCount, Units, UnrealExport);
    }

    public bool BeginFBXClear()
    {
        // Returns the native ClearMemory result unchanged.
        return ClearMemory();
    }

    #endregion
    public int exportCount;

    /// <summary>
    /// Optional: when null, SetFBXRoot adds no camera.
    /// </summary>
    public Camera camera;
    /// <summary>
    /// Each element becomes one FBX light in SetFBXRoot, and an empty array adds none.
    /// </summary>
    public Light[] lights;
}
