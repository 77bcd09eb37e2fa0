/*
 * Holds the mesh objects of one model. The counts constructor reserves each object's arrays, and
 * the loader then fills them through StartObject and the Add methods, which always target the
 * current object. BinarySave writes the object count followed by each object, and the BinaryReader
 * constructor restores them in that order.
 */
using System.IO;

// ReSharper disable ForCanBeConvertedToForeach
namespace ValneLia
{
    public class ModelData
    {
        private readonly string _name;
        private readonly ModelObject[] _modelObjects;

        /// <summary>
        /// This is -1 before the first StartObject, so an Add or SetMaterial call before it indexes
        /// -1 and throws.
        /// </summary>
        private int _activeObject = -1;

        public ModelData(string name, int objectCount, int[] vertexCounts, int[] faceCounts)
        {
            _name = name;
            // Each object needs one vertex count and one face count, so both arrays must be at
            // least objectCount long.
            if (objectCount < 0 || objectCount > vertexCounts.Length || objectCount > faceCounts.Length)
            {
                throw new InvalidDataException("Invalid object count for " + name + ": " + objectCount);
            }
            _modelObjects = new ModelObject[objectCount];
            for (int i = 0; i < objectCount; i++)
            {
                // Faces are triangles, so three indices are reserved per face: 4 faces reserve 12
                // ints.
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

        public void StartObject(string name)
        {
            // Each "o" line moves to the next reserved slot; more objects than were reserved
            // throws IndexOutOfRangeException.
            _activeObject++;
            _modelObjects[_activeObject].Name = name;
        }

        public void AddVertex(float x, float y, float z)
        {
            _modelObjects[_activeObject].AddVertex(x, y, z);
        }

        public void AddNormal(float x, float y, float z)
        {
            _modelObjects[_activeObject].AddNormal(x, y, z);
        }

        public void AddFace(int vertex1, int vertex2, int vertex3)
        {
            _modelObjects[_activeObject].AddFace(vertex1, vertex2, vertex3);
        }

        public void SetMaterial(string name)
        {
            _modelObjects[_activeObject].Material = name;
        }

        #region Binary Save/Load

        public void BinarySave(BinaryWriter writer)
        {
            writer.Write(_modelObjects.Length);

            foreach (ModelObject modelObject in _modelObjects)
            {
                modelObject.BinarySave(writer);
            }
        }

        public ModelData(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            // Rejects a negative count, or one whose objects could not each take 12 bytes in the
            // rest of a seekable stream; for a stream that cannot seek, only the sign is checked.
            if (length < 0 || (stream.CanSeek && (long)length * 12 > stream.Length - stream.Position))
            {
                throw new InvalidDataException("Invalid object count: " + length);
            }
            _modelObjects = new ModelObject[length];

            for (int i = 0; i < length; i++)
            {
                _modelObjects[i] = new ModelObject(reader);
            }
        }

        #endregion
    }
}
