/*
 * Stores the vertices, normals and triangle indices of one mesh in fixed-size arrays. The size
 * constructor allocates the arrays, and the Add methods fill them in order through separate
 * cursors. The BinaryReader constructor fills them completely from the stream, with ReadLength
 * checking each count first. BinarySave writes the name, the material, and then each array as its
 * length followed by its elements, which is the order the reader expects.
 */
using System.IO;
using CalraTor;
using UnityEngine;

namespace ValneLia
{
    public class ModelObject
    {
        private readonly Vector3[] _vertices;
        private readonly Vector3[] _normals;
        private readonly int[] _faces;

        /// <summary>
        /// Next free slot in each array. The cursors advance independently, so vertices and normals
        /// fill at their own pace.
        /// </summary>
        private int _vertexIndex;
        private int _normalIndex;
        private int _faceIndex;

        public ModelObject(int vertices, int faces)
        {
            _vertices = new Vector3[vertices];
            // Normals share the vertex count, one normal per vertex.
            _normals = new Vector3[vertices];
            _faces = new int[faces];

            _vertexIndex = 0;
            _normalIndex = 0;
            _faceIndex = 0;
        }

        public string Name { get; set; }

        public int Faces
        {
            get { return _faces.Length; }
        }

        public int Vertices
        {
            get { return _vertices.Length; }
        }

        public Vector3[] VertexArray
        {
            get { return _vertices; }
        }

        public Vector3[] NormalsArray
        {
            get { return _normals; }
        }

        public int[] FaceArray
        {
            get { return _faces; }
        }

        public void AddVertex(float x, float y, float z)
        {
            // Set works in place because an array element is a variable; on a copy of the Vector3
            // it would change nothing. Writing past the reserved size throws
            // IndexOutOfRangeException.
            _vertices[_vertexIndex++].Set(x, y, z);
        }

        public void AddNormal(float x, float y, float z)
        {
            _normals[_normalIndex++].Set(x, y, z);
        }

        /// <summary>
        /// Three consecutive entries form one triangle, so FaceArray's length is three times the
        /// triangle count.
        /// </summary>
        public void AddFace(int vertex1, int vertex2, int vertex3)
        {
            _faces[_faceIndex++] = vertex1;
            _faces[_faceIndex++] = vertex2;
            _faces[_faceIndex++] = vertex3;
        }

        public string Material { get; set; }

        #region Binary Save/Load

        public void BinarySave(BinaryWriter writer)
        {
            writer.WriteText(Name);
            writer.WriteText(Material);

            writer.Write(_vertices.Length);
            foreach (Vector3 vertex in _vertices)
            {
                writer.Write(vertex.x);
                writer.Write(vertex.y);
                writer.Write(vertex.z);
            }

            writer.Write(_normals.Length);
            foreach (Vector3 normal in _normals)
            {
                writer.Write(normal.x);
                writer.Write(normal.y);
                writer.Write(normal.z);
            }

            writer.Write(_faces.Length);
            foreach (int face in _faces)
            {
                writer.Write(face);
            }
        }

        public ModelObject(BinaryReader reader)
        {
            _vertexIndex = 0;
            _normalIndex = 0;
            _faceIndex = 0;

            Name = reader.ReadText();
            Material = reader.ReadText();

            // A Vector3 takes 12 bytes (three floats) and a face index takes 4.
            int length = ReadLength(reader, 12);
            _vertices = new Vector3[length];
            for (int i = 0; i < length; i++)
            {
                _vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            length = ReadLength(reader, 12);
            _normals = new Vector3[length];
            for (int i = 0; i < length; i++)
            {
                _normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            length = ReadLength(reader, 4);
            _faces = new int[length];
            for (int i = 0; i < length; i++)
            {
                _faces[i] = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Rejects negative lengths and, on seekable streams, lengths whose data would exceed the
        /// remaining bytes; for example, 100 vertices need 1200 bytes.
        /// </summary>
        private static int ReadLength(BinaryReader reader, int elementSize)
        {
            int length = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            if (length < 0 || (stream.CanSeek && (long)length * elementSize > stream.Length - stream.Position))
            {
                throw new InvalidDataException("Invalid array length: " + length);
            }
            return length;
        }

        #endregion
    }
}
