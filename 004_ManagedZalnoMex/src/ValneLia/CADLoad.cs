/*
 * Holds mesh and material data for a model and turns it into a versioned binary layout and back.
 * ModelData owns an array of ModelObject meshes that a loader fills in order: StartObject selects
 * the next object, then the Add calls fill that object's preallocated vertex, normal, UV, colour
 * and face arrays through per-array cursors. ModelData, ModelObject and ObjectDefinition write
 * plain counted sections for versions up to 2, and for version 3 put a flag word in front so empty
 * sections are left out. Each reading constructor reads back the same order its BinarySave writes.
 * MaterialDefinition writes only values that differ from its defaults, and ObjectDefinition stores
 * a list of child names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using System.Linq;
using CalraTor;

namespace ValneLia
{
    /// <summary>
    /// Array of vertex points for an object and an array of face indexes making the shape of the object
    /// </summary>
    public class ModelData
    {
        private readonly string _name;
        public ModelObject[] _modelObjects;

        /// <summary>
        /// faceCounts holds triangle counts, so each object gets three index slots per triangle: a
        /// count of 4 gives 12 slots. vertexCounts and faceCounts must each have at least
        /// objectCount entries, and every object's arrays are sized up front because the Add
        /// methods only fill existing slots.
        /// </summary>
        public ModelData(string name, int objectCount, int[] vertexCounts, int[] faceCounts)
        {
            _name = name;
            _modelObjects = new ModelObject[objectCount];
            for (int i = 0; i < objectCount; i++)
            {
                _modelObjects[i] = new ModelObject(vertexCounts[i], faceCounts[i] * 3);
            }
        }
        public string Name
        {
            get { return _name; }
        }
        public int ObjectCount
        {
            get { return _modelObjects.Length; }
        }
        public ModelObject[] Objects
        {
            get { return _modelObjects; }
        }
        /// <summary>
        /// Starts at -1 so the first StartObject selects object 0. Every Add and SetMaterial call
        /// goes to the object last started, so calling one before any StartObject indexes -1 and
        /// throws. Starting more objects than objectCount also runs past the array.
        /// </summary>
        private int _activeObject = -1;
        public void StartObject(string name)
        {
            _activeObject++;
            _modelObjects[_activeObject].Name = name;
        }
        public void AddVertex(float x, float y, float z)
        {
            _modelObjects[_activeObject].AddVertex(x,y,z);
        }
        public void AddNormal(float x, float y, float z)
        {
            _modelObjects[_activeObject].AddNormal(x,y,z);
        }
        public void AddTexture(float u, float v)
        {
            _modelObjects[_activeObject].AddTexture(u,v);
        }
        /// <summary>
        /// Colours are held for every version, but only the version 3 layout saves them.
        /// </summary>
        public void AddVertexColour(float r, float g, float b, float a)
        {
            _modelObjects[_activeObject].AddVertexColour(r,g,b,a);
        }
        public void AddFace(int vertex1, int vertex2, int vertex3)
        {
            _modelObjects[_activeObject].AddFace(vertex1, vertex2, vertex3);
        }
        public void SetMaterial(string name)
        {
            _modelObjects[_activeObject].Material = name;
        }
        /// <summary>
        /// Versions 0 to 2 use the unflagged layout and version 3 the flagged one. Any other
        /// version writes nothing at all, not even a count.
        /// </summary>
        public void BinarySave(BinaryWriter writer, byte version, bool includePoints)
        {
            if (version <= 2)
                BinarySaveV1(writer, version, includePoints);
            else if (version == 3)
                BinarySaveV3(writer, version, includePoints);
        }
        public void BinarySaveV1(BinaryWriter writer, byte version, bool includePoints)
        {
            // Without points, objects with no face slots are dropped. Faces measures allocated
            // length, so an object that has face slots but never got an AddFace call is still
            // written. The count goes first so the reader knows how many objects follow.
            if (!includePoints)
            {
                var filteredObjects = _modelObjects.Where(a => a.Faces > 0);
                writer.Write(filteredObjects.Count());
                foreach (ModelObject obj in filteredObjects)
                    obj.BinarySave(writer, version);
            }
            else
            {
                writer.Write(_modelObjects.Length);
                foreach (ModelObject obj in _modelObjects)
                    obj.BinarySave(writer, version);
            }
        }
        /// <summary>
        /// Writes an Int32 flag word first. The object count and the objects follow only when
        /// HasModels is set, so an empty selection takes four bytes. ModelDataV3 reads the same
        /// shape back.
        /// </summary>
        public void BinarySaveV3(BinaryWriter writer, byte version, bool includePoints)
        {
            Properties properties = Properties.None;
            if (!includePoints)
            {
                var filteredObjects = _modelObjects.Where(a => a.Faces > 0);
                if (filteredObjects.Count() > 0)
                    properties |= Properties.HasModels;
                writer.Write((int)properties);
                if (properties.HasFlag(Properties.HasModels))
                {
                    writer.Write(filteredObjects.Count());
                    foreach (ModelObject obj in filteredObjects)
                        obj.BinarySave(writer, version);
                }
            }
            else
            {
                if (_modelObjects.Length > 0)
                    properties |= Properties.HasModels;
                writer.Write((int)properties);
                if (properties.HasFlag(Properties.HasModels))
                {
                    writer.Write(_modelObjects.Length);
                    foreach (ModelObject obj in _modelObjects)
                        obj.BinarySave(writer, version);
                }
            }
        }
        /// <summary>
        /// Written as the Int32 that opens the version 3 layout.
        /// </summary>
        [Flags]
        private enum Properties : Int32
        {
            None = 0,
            HasModels = 0x01
        };

        /// <summary>
        /// The version must be the one used to save, since the layouts differ. Versions 0 to 2 read
        /// the unflagged layout and 3 the flagged one. Any other version reads nothing.
        /// </summary>
        public ModelData(BinaryReader reader, byte version)
        {
            if (version <= 2)
                ModelDataV1(reader, version);
            else if (version == 3)
                ModelDataV3(reader);
        }
        public void ModelDataV1(BinaryReader reader, byte version)
        {
            // An element size of 1 is a loose bound: each object takes more than one byte, so this
            // check only rejects counts that could never fit in the bytes left.
            int objectCount = ReadCount(reader, 1);
            _modelObjects = new ModelObject[objectCount];
            for (int i = 0; i < objectCount; i++)
            {
                _modelObjects[i] = new ModelObject(reader, version);
            }
        }
        /// <summary>
        /// If HasModels is clear, no count follows and the object array is empty.
        /// </summary>
        public void ModelDataV3(BinaryReader reader)
        {
            // Bits other than HasModels are ignored.
            Properties properties = (Properties) reader.ReadInt32();
            if (properties.HasFlag(Properties.HasModels))
            {
                int objectCount = ReadCount(reader, 1);
                _modelObjects = new ModelObject[objectCount];
                for (int i = 0; i < objectCount; i++)
                {
                    _modelObjects[i] = new ModelObject(reader, 3);
                }
            }
            else
            {
                _modelObjects = new ModelObject[0];
            }
        }
        /// <summary>
        /// Reads an Int32 count and throws InvalidDataException if it is negative or, on a seekable
        /// stream, if count times elementSize is more than the bytes left. The long cast keeps that
        /// product from overflowing int. Example: a count of 100 with elementSize 12 needs 1200
        /// bytes, so with 1000 bytes left it throws before any array is allocated. On a stream that
        /// cannot seek, only the sign is checked.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int elementSize)
        {
            int count = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
                throw new InvalidDataException("Element count exceeds the available data.");
            return count;
        }
    }

    /// <summary>
    /// One mesh: parallel per-vertex arrays and a flat triangle index list. Each array has its own
    /// fill cursor, used by the Add methods and by BinarySaveV3 to decide which sections exist.
    /// </summary>
    public class ModelObject
    {
        /// <summary>
        /// faces is the number of index slots, not triangles; ModelData passes triangle count times
        /// three. The normal, UV and colour arrays are all sized to the vertex count, whether or
        /// not they will be filled.
        /// </summary>
        public ModelObject(int vertices, int faces)
        {
            _vertices = new Vector3[vertices];
            _normals = new Vector3[vertices];
            _textures = new Vector2[vertices];
            _vertexColours = new Vector4[vertices];
            _faces = new int[faces];
            _vertexIndex = 0;
            _normalIndex = 0;
            _textureIndex = 0;
            _colourIndex = 0;
            _faceIndex = 0;
        }
        private Vector3[] _vertices;
        private Vector3[] _normals;
        private Vector2[] _textures;
        private Vector4[] _vertexColours;
        private int[] _faces;

        /// <summary>
        /// Fill cursors hold the next free slot in each array. They only move forward: the Add
        /// methods advance them, and the reading constructor sets them to the read lengths.
        /// </summary>
        private int _vertexIndex;
        private int _normalIndex;
        private int _textureIndex;
        private int _colourIndex;
        private int _faceIndex;
        public string Name
        {
            get;
            set;
        }
        /// <summary>
        /// Counts index slots, three per triangle, not triangles. It returns 0 when there is no
        /// face array, as after a version 3 read without HasFaces.
        /// </summary>
        public int Faces
        {
            get
            {
                if (_faces == null)
                    return 0;

                return _faces.Length;
            }
        }
        public int Vertices
        {
            get
            {
                return _vertices.Length;
            }
        }
        /// <summary>
        /// The accessors return the live arrays, so changes made through them alter what BinarySave
        /// writes.
        /// </summary>
        public Vector3[] VertexArray
        {
            get
            {
                return _vertices;
            }
        }
        public Vector3[] NormalsArray
        {
            get
            {
                return _normals;
            }
        }
        public Vector2[] TexturesArray
        {
            get
            {
                return _textures;
            }
        }
        public Vector4[] ColourArray
        {
            get
            {
                return _vertexColours;
            }
        }
        public int[] FaceArray
        {
            get
            {
                return _faces;
            }
        }
        public string Material
        {
            get;
            set;
        }
        public void AddVertex(float x, float y, float z)
        {
            // Indexing an array of structs yields the element itself, so Set updates the stored
            // Vector3 in place. The cursor then advances, and adding more vertices than were
            // allocated throws IndexOutOfRangeException. The other Add methods work the same way
            // on their own arrays and cursors.
            _vertices[_vertexIndex++].Set(x, y, z);
        }
        public void AddNormal(float x, float y, float z)
        {
            _normals[_normalIndex++].Set(x, y, z);
        }
        public void AddTexture(float u, float v)
        {
            _textures[_textureIndex++].Set(u, v);
        }

        public void AddVertexColour(float r, float g, float b, float a)
        {
            _vertexColours[_colourIndex++].Set(r,g,b,a);
        }
        public void AddFace(int vertex1, int vertex2, int vertex3)
        {
            // One triangle takes three consecutive slots. Indices are stored as given, with no
            // check against the vertex count.
            _faces[_faceIndex++] = vertex1;
            _faces[_faceIndex++] = vertex2;
            _faces[_faceIndex++] = vertex3;
        }
        /// <summary>
        /// Versions up to 2 use the unflagged layout; every higher version uses the flagged one.
        /// </summary>
        public void BinarySave(BinaryWriter writer, byte version)
        {
            if (version <= 2)
                BinarySaveV1(writer, version);
            else
                BinarySaveV3(writer);
        }
        /// <summary>
        /// Version 1 has no UV section, and neither version 1 nor 2 stores vertex colours. Each
        /// section is its length followed by raw floats or ints, so a reader must know the version
        /// to tell whether the UV section is there.
        /// </summary>
        public void BinarySaveV1(BinaryWriter writer, byte version)
        {
            writer.WriteText(Name);
            writer.WriteText(Material);
            writer.Write(_vertices.Length);
            foreach (Vector3 vector in _vertices)
            {
                writer.Write(vector.x);
                writer.Write(vector.y);
                writer.Write(vector.z);
            }
            writer.Write(_normals.Length);
            foreach (Vector3 normal in _normals)
            {
                writer.Write(normal.x);
                writer.Write(normal.y);
                writer.Write(normal.z);
            }
            if (version >= 2)
            {
                writer.Write(_textures.Length);
                foreach (Vector2 tex in _textures)
                {
                    writer.Write(tex.x);
                    writer.Write(tex.y);
                }
            }
            writer.Write(_faces.Length);
            foreach (int faceVertex in _faces)
                writer.Write(faceVertex);
        }
        /// <summary>
        /// Each flag depends on whether anything was added through the Add methods or read from a
        /// stream, not on the array size. When a flag is set, the whole preallocated array is
        /// written, including any unfilled entries.
        /// </summary>
        public void BinarySaveV3(BinaryWriter writer)
        {
            Properties properties = Properties.None;
            if (_vertexIndex > 0)
                properties |= Properties.HasCoords;
            if (_normalIndex > 0)
                properties |= Properties.HasNorms;
            if (_textureIndex > 0)
                properties |= Properties.HasUVs;
            if (_colourIndex > 0)
                properties |= Properties.HasRGBA;
            if (_faceIndex > 0)
                properties |= Properties.HasFaces;
                
            // The flag word comes before Name and Material, the order ModelObjectV3 reads them in.
            writer.Write((int)properties);
            writer.WriteText(Name);
            writer.WriteText(Material);
            if (properties.HasFlag(Properties.HasCoords))
            {
                writer.Write(_vertices.Length);
                foreach (Vector3 vector in _vertices)
                {
                    writer.Write(vector.x);
                    writer.Write(vector.y);
                    writer.Write(vector.z);
                }
            }
            if (properties.HasFlag(Properties.HasNorms))
            {
                writer.Write(_normals.Length);
                foreach (Vector3 normal in _normals)
                {
                    writer.Write(normal.x);
                    writer.Write(normal.y);
                    writer.Write(normal.z);
                }
            }
            if (properties.HasFlag(Properties.HasUVs))
            {
                writer.Write(_textures.Length);
                foreach (Vector2 tex in _textures)
                {
                    writer.Write(tex.x);
                    writer.Write(tex.y);
                }
            }
            if (properties.HasFlag(Properties.HasRGBA))
            {
                writer.Write(_vertexColours.Length);
                foreach (Vector4 colour in _vertexColours)
                {
                    writer.Write(colour.x);
                    writer.Write(colour.y);
                    writer.Write(colour.z);
                    writer.Write(colour.w);
                }
            }
            if (properties.HasFlag(Properties.HasFaces))
            {
                writer.Write(_faces.Length);
                foreach (int faceVertex in _faces)
                    writer.Write(faceVertex);
            }
        }


        /// <summary>
        /// Versions 0 to 2 read the unflagged layout; anything else is read as flagged. A section
        /// that is not in the stream leaves its array null: colours for versions up to 2, UVs for
        /// version 0 or 1, and any section whose flag is clear in version 3.
        /// </summary>
        public ModelObject(BinaryReader reader, byte version)
        {
            if (version <= 2)
                ModelObjectV1(reader, version);
            else
                ModelObjectV3(reader);
            // What was read counts as filled, so BinarySaveV3 flags and writes each section read.
            _vertexIndex = _vertices?.Length ?? 0;
            _normalIndex = _normals?.Length ?? 0;
            _textureIndex = _textures?.Length ?? 0;
            _colourIndex = _vertexColours?.Length ?? 0;
            _faceIndex = _faces?.Length ?? 0;
        }
        /// <summary>
        /// Element sizes 12, 8 and 4 match three floats, two floats and one Int32 per entry, so
        /// ReadCount can check each section against the bytes left.
        /// </summary>
        private void ModelObjectV1(BinaryReader reader, int version)
        {
            Name = reader.ReadText();
            Material = reader.ReadText();
            int count = ReadCount(reader, 12);
            _vertices = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                _vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            count = ReadCount(reader, 12);
            _normals = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                _normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (version >= 2)
            {
                count = ReadCount(reader, 8);
                _textures = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    _textures[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
            }
            count = ReadCount(reader, 4);
            _faces = new int[count];
            for (int i = 0; i < count; i++)
            {
                _faces[i] = reader.ReadInt32();
            }
        }
        /// <summary>
        /// Sections are read in the order BinarySaveV3 writes them. Each is read only when its flag
        /// is set.
        /// </summary>
        private void ModelObjectV3(BinaryReader reader)
        {
            Properties properties = (Properties) reader.ReadInt32();
            Name = reader.ReadText();
            Material = reader.ReadText();
            if (properties.HasFlag(Properties.HasCoords))
            {
                int count = ReadCount(reader, 12);
                _vertices = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    _vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
            }
            if (properties.HasFlag(Properties.HasNorms))
            {
                int count = ReadCount(reader, 12);
                _normals = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    _normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
            }
            if (properties.HasFlag(Properties.HasUVs))
            {
                int count = ReadCount(reader, 8);
                _textures = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    _textures[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
            }
            if (properties.HasFlag(Properties.HasRGBA))
            {
                int count = ReadCount(reader, 16);
                _vertexColours = new Vector4[count];
                for (int i = 0; i < count; i++)
                {
                    _vertexColours[i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
            }
            if (properties.HasFlag(Properties.HasFaces))
            {
                int count = ReadCount(reader, 4);
                _faces = new int[count];
                for (int i = 0; i < count; i++)
                {
                    _faces[i] = reader.ReadInt32();
                }
            }
        }
        /// <summary>
        /// Same bounds check as ModelData.ReadCount, repeated here for the private readers.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int elementSize)
        {
            int count = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
                throw new InvalidDataException("Element count exceeds the available data.");
            return count;
        }
    }
    /// <summary>
    /// Material colours plus optional map files keyed by name. In the binary form, a value equal to
    /// its default counts as absent.
    /// </summary>
    public class MaterialDefinition
    {
        /// <summary>
        /// White diffuse, alpha 1, black for the other colours and -1 for SpecularExponent and
        /// Shininess are the values BinarySave treats as unset and skips. The reading constructor
        /// chains here first, so skipped fields come back as these same defaults.
        /// </summary>
        public MaterialDefinition()
        {
            Diffuse = Color.white;
            Alpha = 1f;
            Ambient = Color.black;
            Specular = Color.black;
            Emissive = Color.black;
            SpecularExponent = -1;
            Shininess = -1;
            MapFiles = new NameValueCollection();
        }
        public Color Ambient { get; set; }
        public Color Diffuse { get; set; }
        public Color Emissive { get; set; }
        public Color Specular { get; set; }
        public float Alpha { get; set; }
        public Int16 SpecularExponent { get; set; }
        public float Shininess { get; set; }
        public NameValueCollection MapFiles { get; set; }
        /// <summary>
        /// Writes a one-byte flag mask, then only the flagged values, in the order the reading
        /// constructor expects: diffuse, alpha, specular with exponent, emissive, ambient,
        /// shininess, map files.
        /// </summary>
        public void BinarySave(BinaryWriter writer, byte version)
        {
            Properties properties = Properties.None;
            if (Diffuse != Color.white)
                properties |= Properties.HasDiffuse;
            if (Alpha != 1)
                properties |= Properties.HasAlpha;
            if (Shininess >= 0)
                properties |= Properties.HasShininess;
            // A specular colour with no exponent gets exponent 1000, stored on this object, so the
            // colour is not dropped. Otherwise an exponent of 0 or below leaves the specular
            // section out even if the colour is set.
            if (SpecularExponent == -1 && Specular != Color.black)
                SpecularExponent = 1000;
            if (SpecularExponent > 0)
                properties |= Properties.HasSpecular;
            if (Ambient != Color.black)
                properties |= Properties.HasAmbient;
            if (Emissive != Color.black)
                properties |= Properties.HasEmissive;
            // Map files exist only from version 2; earlier versions never set this flag.
            if (version >= 2 && MapFiles != null && MapFiles.HasKeys())
                properties |= Properties.HasMapFiles;
                
            // The whole mask fits in one byte because the highest flag is 0x40.
            writer.Write((byte)properties);
            
            if (properties.HasFlag(Properties.HasDiffuse))
            {
                writer.Write(Diffuse.r);
                writer.Write(Diffuse.g);
                writer.Write(Diffuse.b);
            }
            if (properties.HasFlag(Properties.HasAlpha))
            {
                writer.Write(Alpha);
            }
            if (properties.HasFlag(Properties.HasSpecular))
            {
                writer.Write(Specular.r);
                writer.Write(Specular.g);
                writer.Write(Specular.b);
                // SpecularExponent is Int16, so this writes two bytes, which matches ReadInt16 on
                // load.
                writer.Write(SpecularExponent);
            }
            if (properties.HasFlag(Properties.HasEmissive))
            {
                writer.Write(Emissive.r);
                writer.Write(Emissive.g);
                writer.Write(Emissive.b);
            }
            if (properties.HasFlag(Properties.HasAmbient))
            {
                writer.Write(Ambient.r);
                writer.Write(Ambient.g);
                writer.Write(Ambient.b);
            }
            if (properties.HasFlag(Properties.HasShininess))
            {
                writer.Write(Shininess);
            }
            if (version >= 2)
            {
                if (properties.HasFlag(Properties.HasMapFiles))
                {
                    byte mats = (byte)(MapFiles.AllKeys.Length % 256);
                    writer.Write(mats);
                    for (int i = 0; i < mats; i++)
                    {
                        // Each entry is the key, the file name without its directory, an Int64
                        // length and then that many raw bytes. A file that does not exist is
                        // written with length 0 and no bytes.
                        string key = MapFiles.AllKeys[i];

                        string filePath = MapFiles[key] ?? string.Empty;
                        string fileName = Path.GetFileName(filePath);
                        var file = new FileInfo(filePath);

                        if (file.Exists)
                        {
                            writer.WriteText(key);
                            writer.WriteText(fileName);
                            writer.Write(file.Length);
                            using (FileStream stream = file.OpenRead())
                            {
                                // The file bytes follow their length directly, so a reader can
                                // skip exactly that many bytes.
                                stream.CopyTo(writer.BaseStream);
                            }
                        }
                        else
                        {
                            writer.WriteText(key);
                            writer.WriteText(fileName);
                            writer.Write(0L);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the low byte of this value is stored, which holds every flag.
        /// </summary>
        [Flags]
        private enum Properties : int
        {
            None = 0x00,
            HasDiffuse = 0x01,
            HasAlpha = 0x02,
            HasSpecular = 0x04,
            HasEmissive = 0x08,
            HasAmbient = 0x10,
            HasShininess = 0x20,
            HasMapFiles = 0x40
        };

        /// <summary>
        /// Reads in the BinarySave order, with the flag byte deciding which fields follow. Fields
        /// whose flag is clear keep the defaults set by this().
        /// </summary>
        public MaterialDefinition(BinaryReader reader, byte version)
            : this()
        {
            Properties properties = (Properties)reader.ReadByte();
            if (properties.HasFlag(Properties.HasDiffuse))
            {
                Diffuse = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (properties.HasFlag(Properties.HasAlpha))
            {
                Alpha = reader.ReadSingle();
            }
            if (properties.HasFlag(Properties.HasSpecular))
            {
                Specular = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                SpecularExponent = reader.ReadInt16();
            }
            if (properties.HasFlag(Properties.HasEmissive))
            {
                Emissive = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (properties.HasFlag(Properties.HasAmbient))
            {
                Ambient = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (properties.HasFlag(Properties.HasShininess))
            {
                Shininess = reader.ReadSingle();
            }
            if (version >= 2)
            {
                if (properties.HasFlag(Properties.HasMapFiles))
                {
                    // File contents are skipped with a relative Seek, so the stream must support
                    // seeking when map files are present. The value stored is the bare file name
                    // that was written, not the path it was saved from.
                    byte mats = reader.ReadByte();
                    MapFiles = new NameValueCollection((int)mats);
                    for (int i = 0; i < mats; i++)
                    {
                        string key = reader.ReadText();
                        string path = reader.ReadText();
                        long len = reader.ReadInt64();
                        reader.BaseStream.Seek(len, SeekOrigin.Current);
                        MapFiles.Add(key, path);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Ordered list of child names. Duplicates are kept as added.
    /// </summary>
    public class ObjectDefinition
    {
        private readonly List<string> _children = new List<string>();
        public IList<string> Children
        {
            get { return _children; }
        }
        public bool HasChildren
        {
            get { return _children.Count > 0; }
        }

        public void AddChild(string name)
        {
            _children.Add(name);
        }
        public void Clear()
        {
            _children.Clear();
        }
        /// <summary>
        /// Versions up to 2 write a count and then the names; version 3 writes a flag word first.
        /// Other versions write nothing.
        /// </summary>
        public void BinarySave(BinaryWriter writer, int version)
        {
            if (version <= 2)
                BinarySaveV1(writer);
            else if (version == 3)
                BinarySaveV3(writer);
        }
        public void BinarySaveV1(BinaryWriter writer)
        {
            writer.Write(_children.Count);
            foreach (string child in _children)
            {
                writer.WriteText(child);
            }
        }
        /// <summary>
        /// With no children, only the four-byte flag word is written, and ObjectDefinitionV3 then
        /// reads no count.
        /// </summary>
        public void BinarySaveV3(BinaryWriter writer)
        {
            Properties properties = Properties.None;
            if (_children.Count > 0)
                properties |= Properties.HasChildren;

            writer.Write((int)properties);
            if (properties.HasFlag(Properties.HasChildren))
            {
                writer.Write(_children.Count);
                foreach (string child in _children)
                    writer.WriteText(child);
            }
        }
        /// <summary>
        /// Written as the Int32 that opens the version 3 layout.
        /// </summary>
        [Flags]
        private enum Properties : int
        {
            None = 0,
            HasChildren = 0x01
        };
        public ObjectDefinition()
        {
        }

        /// <summary>
        /// Must get the version used to save. Other versions leave the list empty.
        /// </summary>
        public ObjectDefinition(BinaryReader reader, int version)
        {
            if (version <= 2)
                ObjectDefinitionV1(reader);
            else if (version == 3)
                ObjectDefinitionV3(reader);
        }
        /// <summary>
        /// Setting Capacity allocates once for the whole list. ReadCount has already limited the
        /// count to the bytes left when the stream can seek.
        /// </summary>
        public void ObjectDefinitionV1(BinaryReader reader)
        {
            int count = ReadCount(reader, 1);
            _children.Capacity = count;
            for (int i = 0; i < count; i++)
            {
                _children.Add(reader.ReadText());
            }
        }
        public void ObjectDefinitionV3(BinaryReader reader)
        {
            // Bits other than HasChildren are ignored.
            Properties properties = (Properties) reader.ReadInt32();
            if (properties.HasFlag(Properties.HasChildren))
            {
                int count = ReadCount(reader, 1);
                _children.Capacity = count;
                for (int i = 0; i < count; i++)
                {
                    _children.Add(reader.ReadText());
                }
            }
        }
        /// <summary>
        /// Same bounds check as in ModelData; an element size of 1 only requires one byte per name
        /// to remain.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int elementSize)
        {
            int count = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
                throw new InvalidDataException("Element count exceeds the available data.");
            return count;
        }
    }
}
