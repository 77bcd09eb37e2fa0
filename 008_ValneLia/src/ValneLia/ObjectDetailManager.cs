/*
 * Keeps named models, each with its own table of meshes, plus named material definitions and the
 * Unity materials built from them. It is filled in one of two ways. The first is from a binary
 * stream: a model count, then name and ModelData pairs, then a material count, then name and
 * MaterialDefinition pairs. The second is step by step: set capacities, add models and materials,
 * set their colour values, then add meshes. BinarySave writes that same layout but holds no meshes
 * or Unity materials, so those must be added again after loading.
 */
using System.Collections.Generic;
using System.IO;
using CalraTor;
using UnityEngine;

namespace ValneLia
{
    public class ObjectDetailManager
    {
        // Models represent a group of meshes and materials into a single objectmodel collective
        private Dictionary<string, ModelData> _models;

        private Dictionary<string, MaterialDefinition> _materialDefs;
        /// <summary>
        /// Keyed by model name, then by the object name inside that model.
        /// </summary>
        private Dictionary<string, Dictionary<string, Mesh>> _meshes;
        private Dictionary<string, Material> _materials;

        /// <summary>
        /// Sum of ObjectCount over the models read by the stream constructor. It stays 0 otherwise,
        /// and AddModel does not change it.
        /// </summary>
        private readonly int _totalMeshes;

        public bool IsEmpty => _models.Count == 0;
        public int MeshCount => _totalMeshes;
        public int MaterialCount => _materialDefs.Count;

        /// <summary>
        /// Leaves every dictionary null, so SetMeshCapacities and SetMaterialCapacities must be
        /// called before any other member is used.
        /// </summary>
        public ObjectDetailManager() { }

        public ObjectDetailManager(BinaryReader reader)
        {
            int totalMeshes = 0;
            string name;
            ModelData model;

            // Reads in the same order BinarySave writes.
            int count = reader.ReadInt32();
            _models = new Dictionary<string, ModelData>(count);
            _meshes = new Dictionary<string, Dictionary<string, Mesh>>(count);

            for (int m = 0; m < count; m++)
            {
                name = reader.ReadText();
                model = new ModelData(reader);
                // For example, two models with 3 and 5 objects give a MeshCount of 8.
                totalMeshes += model.ObjectCount;

                _models.Add(name, model);
                // Starts empty, sized to the model's object count. AddMesh fills it later.
                _meshes.Add(name, new Dictionary<string, Mesh>(model.ObjectCount));
            }

            _totalMeshes = totalMeshes;

            count = reader.ReadInt32();
            _materialDefs = new Dictionary<string, MaterialDefinition>(count);
            _materials = new Dictionary<string, Material>(count);

            for (int m = 0; m < count; m++)
            {
                _materialDefs.Add(reader.ReadText(), new MaterialDefinition(reader));
            }
        }

        /// <summary>
        /// Replaces both dictionaries, so any earlier models and meshes are dropped. The argument
        /// is only an initial size.
        /// </summary>
        public void SetMeshCapacities(int meshDetails)
        {
            if (_models != null) _models.Clear();
            if (_meshes != null) _meshes.Clear();

            _models = new Dictionary<string, ModelData>(meshDetails);
            _meshes = new Dictionary<string, Dictionary<string, Mesh>>(meshDetails);
        }

        public void SetMaterialCapacities(int materials)
        {
            _materialDefs = new Dictionary<string, MaterialDefinition>(materials);
            _materials = new Dictionary<string, Material>(materials);
        }

        /// <summary>
        /// A duplicate name makes Dictionary.Add throw. The mesh table is created empty.
        /// </summary>
        public void AddModel(string name, int meshes, ModelData modelData)
        {
            _models.Add(name, modelData);
            _meshes.Add(name, new Dictionary<string, Mesh>(meshes));
        }

        public void AddMaterial(string name)
        {
            _materialDefs.Add(name, new MaterialDefinition());
        }

        public bool HasModel(string name)
        {
            return _models.ContainsKey(name);
        }

        /// <summary>
        /// Each setter indexes by name, so an unknown material name throws KeyNotFoundException.
        /// The colour gets alpha 1.
        /// </summary>
        public void SetDifuse(string materialName, float red, float green, float blue)
        {
            _materialDefs[materialName].Diffuse = new Color(red, green, blue);
        }

        public void SetSpecular(string materialName, float red, float green, float blue)
        {
            _materialDefs[materialName].Specular = new Color(red, green, blue);
        }

        public void SetEmissive(string materialName, float red, float green, float blue)
        {
            _materialDefs[materialName].Emissive = new Color(red, green, blue);
        }

        public void SetAmbient(string materialName, float red, float green, float blue)
        {
            _materialDefs[materialName].Ambient = new Color(red, green, blue);
        }

        public void SetTransparency(string materialName, float alpha)
        {
            _materialDefs[materialName].Alpha = alpha;
        }

        public void SetSpecularExponent(string materialName, int strength)
        {
            // The int is cast to short, so values outside the short range wrap.
            _materialDefs[materialName].SpecularExponent = (short)strength;
        }

        public void SetShinines(string materialName, float amount)
        {
            _materialDefs[materialName].Shininess = amount;
        }

        /// <summary>
        /// An unknown model name or a duplicate object name throws inside the try and is ignored,
        /// so the mesh is simply not stored.
        /// </summary>
        public void AddMesh(string name, string modelObjectName, Mesh mesh)
        {
            try
            {
                _meshes[name].Add(modelObjectName, mesh);
            }
            catch { }
        }

        public void Clear()
        {
            _meshes.Clear();
            _materials.Clear();
            _models.Clear();
            _materialDefs.Clear();
        }

        public bool HasMesh(string name)
        {
            return _meshes.ContainsKey(name);
        }

        /// <summary>
        /// Returns null when either the model or the object name is missing.
        /// </summary>
        public Mesh GetMesh(string name, string modelObjectName)
        {
            try
            {
                return _meshes[name][modelObjectName];
            }
            catch
            {
                return null;
            }
        }

        public ModelData GetModel(string name)
        {
            return _models[name];
        }

        /// <summary>
        /// Only definitions that already have a Unity material registered through SetMaterial are
        /// updated, and only the diffuse colour is copied.
        /// </summary>
        public void SetMaterials()
        {
            foreach (string name in _materialDefs.Keys)
            {
                if (_materials.ContainsKey(name))
                {
                    _materials[name].color = _materialDefs[name].Diffuse;
                }
            }
        }

        public Material GetMaterial(string materialName)
        {
            if (_materials.ContainsKey(materialName))
            {
                return _materials[materialName];
            }
            return null;
        }

        /// <summary>
        /// Add throws if a material is already registered under this name.
        /// </summary>
        public void SetMaterial(string materialName, Material material)
        {
            _materials.Add(materialName, material);
        }

        /// <summary>
        /// Meshes and Unity materials are not written, and MeshCount is rebuilt from ModelData on
        /// load.
        /// </summary>
        public void BinarySave(BinaryWriter writer)
        {
            writer.Write(_models.Count);
            foreach (string name in _models.Keys)
            {
                writer.WriteText(name);
                _models[name].BinarySave(writer);
            }
            writer.Write(_materialDefs.Count);
            foreach (string name in _materialDefs.Keys)
            {
                writer.WriteText(name);
                _materialDefs[name].BinarySave(writer);
            }
        }
    }
}
