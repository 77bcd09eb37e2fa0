/*
 * Holds the appearance data of an assembly keyed by name: model data and per-model mesh maps keyed
 * by model name, and material definitions and built materials keyed by material name. It is filled
 * in one of two ways. One is loading through the versioned constructor. The other is the capacity
 * setters, then AddModel and AddMaterial, then the per-material setters and AddMesh, which act
 * only on names already added. Save and load are paired per format version: versions up to 2 share
 * one layout, and version 3 adds a flags word that lets empty sections be skipped.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using CalraTor;

namespace ValneLia
{
	/*
	 * The detil of how things look
	 */
	public class ObjectDetailManager
	{
		/// <summary>
		/// Bit flags written as one int at the start of the version 3 layout; the values combine,
		/// so 3 means both sections follow.
		/// </summary>
		private enum Properties
		{
			None = 0,
			HasModels = 1,
			HasMaterials = 2
		}

		public Dictionary<string, ModelData> _models;              // Model Name -> ModelData
		public Dictionary<string, MaterialDefinition> _materialDefs;       // Material Name -> Material Def
		public Dictionary<string, Dictionary<string, Mesh>> _meshes;          // Model Name -> Dictionary(Mesh Object Name -> Mesh)
		public Dictionary<string, Material> _materials;           // Material Name -> Actual Material
		/// <summary>
		/// Sum of ObjectCount over the loaded models; only the load paths set it, so AddModel
		/// leaves it unchanged.
		/// </summary>
		private int _totalMeshes;  
		#region public stuff

		/// <summary>
		/// Reads _models directly, so the model dictionaries must have been created by a load or by
		/// SetMeshCapacities.
		/// </summary>
		public bool IsEmpty => (_models.Count == 0);

		public int MeshCount => _totalMeshes;

		public int MaterialCount => _materialDefs.Count;

		/// <summary>
		/// The old dictionaries are cleared before being replaced, so any caller still holding them
		/// sees them emptied; the capacity only presizes and does not limit the count.
		/// </summary>
		public void SetMeshCapacities(int meshDetails)
		{
			if (_models != null) _models.Clear();
			if (_meshes != null) _meshes.Clear();

			_models = new Dictionary<string, ModelData>(meshDetails);
			_meshes = new Dictionary<string, Dictionary<string, Mesh>>(meshDetails);
		}

		/// <summary>
		/// Replaces both material dictionaries without clearing the previous ones.
		/// </summary>
		public void SetMaterialCapacities(int materials)
		{
			_materialDefs = new Dictionary<string, MaterialDefinition>(materials);
			_materials = new Dictionary<string, Material>(materials);
		}

		public bool AddModel(string name, int meshes, ModelData modelData)
		{
			// Checking both maps keeps their key sets in step, so each added model name has one
			// ModelData and one mesh map.
			if (_models.Keys.Contains(name) || _meshes.Keys.Contains(name))
				return false;

			_models.Add(name, modelData);
			_meshes.Add(name, new Dictionary<string, Mesh>(meshes));
			return true;
		}

		public bool AddMaterial(string name)
		{
			if (_materialDefs.Keys.Contains(name)) return false;
			_materialDefs.Add(name, new MaterialDefinition());
			return true;
		}
		public bool HasModel(string name) { return _models.ContainsKey(name); }
		// PERF could avoid these lookups by filling in MaterialDefinition direct from XML, json, binary load, but then
		// would have to do look up on the reverse.
		//  MODEL > MESH, MODEL > MSATERIAL -> DIFFUSE etc.
		public void SetDifuse(string materialName, float red, float green, float blue)
		{
			// Each setter indexes _materialDefs directly, so the material must have been added or
			// loaded first; an unknown name throws KeyNotFoundException.
			_materialDefs[materialName].Diffuse = new Color( red,  green,  blue);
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
			// The unchecked cast wraps values outside the short range, for example 40000 becomes
			// -25536.
			_materialDefs[materialName].SpecularExponent = (short)strength;
		}
		public void SetShinines(string materialName, float amount)
		{
			_materialDefs[materialName].Shininess = amount;
		}
		public void SetMapFile(string materialName, string type, string file)
		{
			_materialDefs[materialName].MapFiles.Add(type, file);
		}

		public void AddMesh(string name, string modelObjectName, Mesh mesh)
		{
			// An unknown model name or a mesh name already present in that model makes the lookup
			// or Add throw; the catch drops the mesh without signalling.
			try
			{
				Dictionary<string, Mesh> ody = _meshes[name];
				ody.Add(modelObjectName, mesh);
			}
			catch
			{
			}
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

		public Mesh GetMesh(string name, string modelObjectName)
		{
			try
			{
				// Returns null when either the model name or the mesh name is missing, instead of
				// throwing.
				return _meshes[name][modelObjectName];
			}
			catch
			{
				return null;
			}
		}

		public ModelData GetModel(string name)
		{
			// Unlike GetMesh, an unknown name throws KeyNotFoundException here.
			return _models[name];
		}

		/// <summary>
		/// Only names already registered through SetMaterial get their colour copied from the
		/// definition's Diffuse; definitions without a built Material are skipped, so SetMaterial
		/// must come first.
		/// </summary>
		public void SetMaterials()
		{
			foreach (var mname in _materialDefs.Keys)
			{
				if (_materials.ContainsKey(mname))
				{
					_materials[mname].color = _materialDefs[mname].Diffuse;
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

		public void SetMaterial(string materialName, Material material)
		{
			// Add throws ArgumentException if the name is already registered.
			_materials.Add(materialName, material);
		}

		/// <summary>
		/// Each map file is searched in the folders in the given order, and the first existing path
		/// wins and replaces the bare name in place. For example, with folders {"a", "b"} and
		/// "wood.png" present only in b, the entry becomes the b path and that path is returned.
		/// </summary>
		public string[] ReplaceMaterialMappingFilenamesWithPaths(string[] folders)
		{
			List<string> textures = new List<string>();
			foreach (MaterialDefinition materialDef in _materialDefs.Values)
			{
				if(materialDef.MapFiles != null && materialDef.MapFiles.AllKeys.Length > 0)
					foreach (string mapfileType in materialDef.MapFiles.AllKeys)
					{
                        string mapfileName = materialDef.MapFiles[mapfileType];
                        string mapFilePath = null;
						foreach (string texturepath in folders)
						{
							string mappath = Path.Combine(texturepath, mapfileName);
							if (File.Exists(mappath))
							{
								mapFilePath = mappath;
								break;
							}
						}

						// Names not found in any folder keep their bare filename and are not
						// returned; a file used by several definitions is returned once per use.
						if (mapFilePath != null)
						{
							materialDef.MapFiles.Set(mapfileType, mapFilePath);
							textures.Add(mapFilePath);
						}
					}
			}
			return textures.ToArray();
        }
		#endregion

		#region Load and save

		public void BinarySave(BinaryWriter writer, byte version, bool includePoints)
		{
			// Versions 0–2 share the V1 layout; any version above 3 writes nothing.
			if(version <= 2)
				BinarySaveV1(writer,version, includePoints);
			else if (version == 3)
				BinarySaveV3(writer,version, includePoints);
		}

		public void BinarySaveV1(BinaryWriter writer, byte version, bool includePoints)
		{
			// Layout: model count, then name and model data per model; then material count, then
			// name and definition per material. The loader reads back in this exact order.
			writer.Write(_models.Count);
			foreach (string mname in _models.Keys)
			{
				writer.WriteText(mname);
				_models[mname].BinarySave(writer, version, includePoints);
			}

			writer.Write(_materialDefs.Count);
			foreach (string mname in _materialDefs.Keys)
			{
				writer.WriteText(mname);
				_materialDefs[mname].BinarySave(writer, version);
			}
		}

		public void BinarySaveV3(BinaryWriter writer, byte version, bool includePoints)
		{
			Properties properties = Properties.None;
			if (this._models.Count > 0) properties |= Properties.HasModels;
			if (this._materialDefs.Count > 0) properties |= Properties.HasMaterials;

			// For example, 2 models and no materials writes flags 1 followed only by the model
			// block.
			writer.Write((int)properties);
			
			if (properties.HasFlag(Properties.HasModels))
			{
				writer.Write(_models.Count);
				foreach (string mname in _models.Keys)
				{
					writer.WriteText(mname);
					_models[mname].BinarySave(writer, version, includePoints);
				}
			}
			if (properties.HasFlag(Properties.HasMaterials))
			{
				writer.Write(_materialDefs.Count);
				foreach (string mname in _materialDefs.Keys)
				{
					writer.WriteText(mname);
					_materialDefs[mname].BinarySave(writer, version);
				}
			}
		}
		
		public ObjectDetailManager()
		{
		}
		public ObjectDetailManager(BinaryReader reader, byte version)
		{
			// Mirrors BinarySave's dispatch; for a version above 3 no dictionary is created.
			if (version <= 2)
				ObjectDetailManagerV1(reader,version);
			else if (version == 3)
				ObjectDetailManagerV3(reader,version);
		}

		public void ObjectDetailManagerV1(BinaryReader reader, byte version)
		{
			string name,matname;
			int objCnt = 0;
			int modelCnt = reader.ReadInt32();
			ModelData md;
			_models = new Dictionary<string, ModelData>(modelCnt);
			_meshes = new Dictionary<string, Dictionary<string, Mesh>>(modelCnt);
			for (int i = 0; i < modelCnt; i++)
			{
				name = reader.ReadText();
				md = new ModelData(reader,version);
				objCnt += md.ObjectCount;
				_models.Add(name,md);
				_meshes.Add(name, new Dictionary<string, Mesh>(md.ObjectCount));
			}
			_totalMeshes = objCnt;
			// modelCnt is reused here as the material count read from the stream.
			modelCnt = reader.ReadInt32();
			_materialDefs = new Dictionary<string, MaterialDefinition>(modelCnt);
			// Built materials are not in the stream; this starts empty and is filled later through
			// SetMaterial.
			_materials = new Dictionary<string, Material>(modelCnt);
			for (int i = 0; i < modelCnt; i++)
			{
				matname = reader.ReadText();
				MaterialDefinition mat = new MaterialDefinition(reader, version);
				_materialDefs.Add(matname, mat);
			}
		}
		
		/// <summary>
		/// A clear models flag leaves the model dictionaries null rather than empty; a clear
		/// materials flag leaves the material dictionaries empty.
		/// </summary>
		public void ObjectDetailManagerV3(BinaryReader reader, byte version)
		{
			string name,matname;
			int objCnt = 0;
			Properties properties = (Properties)reader.ReadInt32();
			
			if (properties.HasFlag(Properties.HasModels))
			{
				int modelCnt = reader.ReadInt32();
				ModelData md;
				_models = new Dictionary<string, ModelData>(modelCnt);
				_meshes = new Dictionary<string, Dictionary<string, Mesh>>(modelCnt);
				for (int i = 0; i < modelCnt; i++)
				{
					name = reader.ReadText();
					md = new ModelData(reader,version);
					objCnt += md.ObjectCount;
					_models.Add(name,md);
					_meshes.Add(name, new Dictionary<string, Mesh>(md.ObjectCount));
				}
				// Set only inside this branch, so without the models flag the total stays at its
				// default of 0.
				_totalMeshes = objCnt;
			}

			if (properties.HasFlag(Properties.HasMaterials))
			{
				int materialCnt = reader.ReadInt32();
				_materialDefs = new Dictionary<string, MaterialDefinition>(materialCnt);
				_materials = new Dictionary<string, Material>(materialCnt);
				for (int i = 0; i < materialCnt; i++)
				{
					matname = reader.ReadText();
					MaterialDefinition mat = new MaterialDefinition(reader, version);
					_materialDefs.Add(matname, mat);
				}
			}
			else
			{
				_materialDefs = new Dictionary<string, MaterialDefinition>();
				_materials = new Dictionary<string, Material>();
			}
		}
		#endregion

		#region version

		/// <summary>
		/// Returns 2 only when some model object has textures and some material has map files;
		/// otherwise it returns 1. It never returns 3.
		/// </summary>
		public byte VersionRequiredToSave()
		{
			byte v = 1;
			
			bool haveTextures = false;
			bool haveMaterials = false;
			foreach (ModelData d in _models.Values)
			{
				foreach (ModelObject o in d.Objects)
				{
					if(o.TexturesArray.Length > 0)
					{
						haveTextures = true;
						// This break leaves only the object loop; the check after it also leaves
						// the model loop.
						break;
					}
				}

				if (haveTextures)
				{
					break;
				}
			}

			foreach (MaterialDefinition md in _materialDefs.Values)
			{
				if(md.MapFiles != null && md.MapFiles.AllKeys.Length > 0)
				{
						haveMaterials = true;
						break;
				}
			}

			if (haveTextures && haveMaterials)
			{
				v = 2;
			}

			return v;
		}

		#endregion
	}
}
