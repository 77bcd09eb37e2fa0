using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Extensions;

public static class ObjectDetPropsHelpers
{
    /// <summary>
    /// Flags that are binary defined in V1 files, the default flags for V1
    /// </summary>
    public static ObjectDetProps AllBinaryV1Flags = ObjectDetProps.HasModels | ObjectDetProps.HasMaterials;

    /// <summary>
    /// Flags that are binary defined in V2 files, the default flags for V2
    /// </summary>
    public static ObjectDetProps AllBinaryV2Flags = AllBinaryV1Flags;

    /// <summary>
    /// Flags that are binary defined in V3 files, the default flags for V3
    /// </summary>
    public static ObjectDetProps AllBinaryV3Flags = AllBinaryV2Flags;
}

/// <summary>
/// Maintains a model library allowing for objects to be instantiated without needing a file reader to be available.
/// This is done by reading all of the available target model from an input stream,
/// and generating the necessary materials and meshes to allow for quick(er) reuse.
/// </summary>
public class ObjectDetailManager
{
    #region Constants
    /// <summary>
    /// The texture type key identifies main texture in a MaterialDefinition.GetTexture()
    /// </summary>
    public const string TEX_TYPE_KEY_MAIN_TEXTURE = "Texture";
    /// <summary>
    /// The texture type key identifies alpha texture in a MaterialDefinition.GetTexture()
    /// </summary>
    public const string TEX_TYPE_KEY_ALPA = TEX_TYPE_KEY_MAIN_TEXTURE + "Alpha";
    /// <summary>
    /// The texture type key identifies bump/normal texture in a MaterialDefinition.GetTexture()
    /// </summary>
    public const string TEX_TYPE_KEY_BUMP_NORMAL = "BumpMap";
    /// <summary>
    /// The texture type key identifies emission texture in a MaterialDefinition.GetTexture()
    /// </summary>
    public const string TEX_TYPE_KEY_EMISSION = TEX_TYPE_KEY_MAIN_TEXTURE + "SpecularExponent";
    #endregion Constants

    #region Member Variables
    private readonly int _totalMeshes;
    private readonly Dictionary<string, ModelData> _models; // model name -> model
    private readonly Dictionary<string, Dictionary<string, Mesh>> _meshes; // model name -> mesh name -> mesh
    private readonly Dictionary<string, MaterialDefinition> _materialDefs; // material name -> material
    private readonly Dictionary<string, Material> _materials;
    #endregion Member Variables

    #region Constructors
    /// <summary>
    /// Constructs an ObjectDetailManager from a BinaryReader stream
    /// </summary>
    /// <param name="reader">The BinaryReader stream, assumed to be pointed at the first byte containing ObjectDetail data</param>
    /// <param name="version">The version of the binary reader, affecting how the contents are interpreted</param>
    public ObjectDetailManager(BinaryReader reader, byte version)
    {
        ModelData model;
        var numMeshes = 0;
        var nextModelName = string.Empty;
        var props = ObjectDetPropsHelpers.AllBinaryV1Flags;

        // From version 3 the stream carries a flags word saying whether models and materials
        // follow; earlier versions always have both.
        if (version >= 3) props = (ObjectDetProps)reader.ReadUInt32();

        var numModels = 0;
        if (props.HasFlag(ObjectDetProps.HasModels))
        {
            numModels = ReadCount(reader);
            _models = new Dictionary<string, ModelData>(numModels);
            _meshes = new Dictionary<string, Dictionary<string, Mesh>>(numModels);
            for (var i = 0; i < numModels; i++)
            {
                // Model names are dictionary keys; a duplicate name in the stream makes Add throw
                // and aborts construction.
                nextModelName = reader.ReadText();
                model = new ModelData(reader, version); // contains a group of meshes
                // This counts twice the model's objects, so TotalMeshes is double the number of
                // ModelObjects; for example 3 models of 4 objects give 24. The same figure is used
                // as the capacity of each inner mesh dictionary.
                var meshCount = model.ObjectCount * 2; // organize by model + mesh (two key lookup) to avoid name collisions
                numMeshes += meshCount;
                _models.Add(nextModelName, model);
                _meshes.Add(nextModelName, new Dictionary<string, Mesh>(meshCount));
            }
        }
        else
        {
            // Empty dictionaries are created when a section is absent, so later lookups and Count
            // never meet null.
            _models = new Dictionary<string, ModelData>(0);
            _meshes = new Dictionary<string, Dictionary<string, Mesh>>(0);
        }

        _totalMeshes = numMeshes;

        if (props.HasFlag(ObjectDetProps.HasMaterials))
        {
            var numMaterials = ReadCount(reader);
            _materialDefs = new Dictionary<string, MaterialDefinition>(numMaterials);
            _materials = new Dictionary<string, Material>(numMaterials);
            var keyValue = new KeyValuePair<string, MaterialDefinition>();
            for (var i = 0; i < numMaterials; i++)
            {
                // Only definitions are read here; Unity Material objects are added later through
                // SetMaterial or SetMat, so _materials starts empty.
                keyValue = new KeyValuePair<string, MaterialDefinition>(reader.ReadText(), new MaterialDefinition(reader, version));
                _materialDefs.Add(keyValue.Key, keyValue.Value);
            }
        }
        else
        {
            _materialDefs = new Dictionary<string, MaterialDefinition>(0);
            _materials = new Dictionary<string, Material>(0);
        }
    }

    private static int ReadCount(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException("Negative entry count in object detail data");
        var stream = reader.BaseStream;
        // Each entry needs at least one byte, so a count above the remaining length marks corrupt
        // data on seekable streams.
        if (stream.CanSeek && count > stream.Length - stream.Position)
            throw new InvalidDataException("Entry count exceeds remaining object detail data");
        return count;
    }
    #endregion Constructors

    #region Properties
    /// <summary>
    /// The total number of models added, combining all contained model objects (meshes) into a single number
    /// </summary>
    public int TotalMeshes { get { return _totalMeshes; } }
    /// <summary>
    /// The total number of materials added
    /// </summary>
    public int TotalMaterials { get { return _materialDefs.Count; } }
    /// <summary>
    /// The names of all the models in this manager
    /// </summary>
    public IEnumerable<string> ModelNames { get { return _models.Keys; } }
    #endregion Properties

    #region Public Methods
    /// <summary>
    /// Checks whether a model with the specified name is known to this instance
    /// </summary>
    /// <param name="name">The name the Model to look for</param>
    /// <returns>True if a model with the given name was parsed from the input stream;
    /// false if no model with the given name is known to this instance</returns>
    public bool HasModel(string name) { return _models.ContainsKey(name); }
    /// <summary>
    /// Adds a mesh to a model object so that it can be queried later
    /// </summary>
    /// <param name="name"></param>
    /// <param name="modelObjectName"></param>
    /// <param name="mesh"></param>
    public void AddMesh(string name, string modelObjectName, Mesh mesh)
    {
        // Failures are swallowed: an unknown model name or a mesh name already added leaves the
        // existing state unchanged without error.
        try
        {
            _meshes[name].Add(modelObjectName, mesh);
        }
        catch { }
    }

    /// <summary>
    /// Gets the mesh for a given model name and mesh object name
    /// </summary>
    /// <param name="name">The name of the model containing the mesh to find</param>
    /// <param name="modelObjectName">The name of the mesh within the model to find</param>
    /// <returns>The mesh for the given parameters, or NULL if either parameter is unknown</returns>
    public Mesh GetMesh(string name, string modelObjectName)
    {
        // Returns null for an unknown model or mesh name rather than throwing.
        try { return _meshes[name][modelObjectName]; }
        catch { return null; }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name, unlike GetMesh.
    /// </summary>
    public ModelData GetModel(string name) { return _models[name]; }

    /// <summary>
    /// Sets all of the materials to use the latest properties
    /// </summary>
    public void SetMaterials()
    {
        // Only materials already created through SetMaterial or SetMat are updated; definitions
        // without a Material are skipped.
        foreach (var key in _materialDefs.Keys)
        {
            if (_materials.ContainsKey(key))
            {
                _materials[key].color = _materialDefs[key].Diffuse;
                // Properties are set only when the shader exposes them, so shaders without them
                // are left as they are.
                if (_materialDefs[key].HasShininess &&
                    _materials[key].HasProperty("_Shininess"))
                    _materials[key].SetFloat("_Shininess",
                        _materialDefs[key].Shininess);
                if (_materialDefs[key].HasSpecular &&
                    _materials[key].HasProperty("_SpecColor"))
                    _materials[key].SetColor("_SpecColor",
                        _materialDefs[key].Specular);
                if (_materialDefs[key].HasEmisive &&
                    _materials[key].HasProperty("_Emission"))
                    _materials[key].SetColor("_Emission",
                        _materialDefs[key].Emissive);
            }
        }
    }

    public bool IsMaterialTransparent(string name)
    {
        // Throws for an unknown material name.
        return _materialDefs[name].HasAlpha;
    }


    public Material GetMaterial(string materialName)
    {
        return _materials.ContainsKey(materialName) ? _materials[materialName] : null;
    }
    public void SetMaterial(string materialName, Material material)
    {
        // Adds the material without applying its definition, and throws if the name is already
        // present.
        _materials.Add(materialName, material);
    }

    /// <summary>
    /// Throws on a duplicate name before any properties are set.
    /// </summary>
    public void SetMat(string materialName, Material material)
    {
        _materials.Add(materialName, material);
        if (_materialDefs.ContainsKey(materialName))
        {
            _materials[materialName].color = _materialDefs[materialName].Diffuse;
            // Falls back to _Glossiness when the shader has no _Shininess, so both shader families
            // get the value.
            if (_materialDefs[materialName].HasShininess)
            {
                if (_materials[materialName].HasProperty("_Shininess"))
                    _materials[materialName].SetFloat("_Shininess",
                        _materialDefs[materialName].Shininess);
                else if (_materials[materialName].HasProperty("_Glossiness"))
                    _materials[materialName].SetFloat("_Glossiness",
                        _materialDefs[materialName].Shininess);
            }

            if (_materialDefs[materialName].HasSpecular &&
                _materials[materialName].HasProperty("_SpecColor"))
                _materials[materialName].SetColor("_SpecColor",
                    _materialDefs[materialName].Specular);
            // Falls back to _EmissionColor when the shader has no _Emission property.
            if (_materialDefs[materialName].HasEmisive)
            {
                if (_materials[materialName].HasProperty("_Emission"))
                    _materials[materialName].SetColor("_Emission",
                        _materialDefs[materialName].Emissive);
                else if (_materials[materialName].HasProperty("_EmissionColor"))
                    _materials[materialName].SetColor("_EmissionColor",
                        _materialDefs[materialName].Emissive);
            }
        }
    }
    public MaterialDefinition GetMaterialDefinition(string materialName)
    {
        return _materialDefs.ContainsKey(materialName) ? _materialDefs[materialName] : null;
    }
    #endregion Public Methods
}
