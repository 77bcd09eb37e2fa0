/*
 * Keeps the ordered child names of one hierarchy node. BinarySave writes the child count followed
 * by each name, and the BinaryReader constructor reads them back in the same order.
 */
using System.Collections.Generic;
using System.IO;
using CalraTor;

namespace ValneLia
{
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

        #region Binary Reader/Writer

        public void BinarySave(BinaryWriter writer)
        {
            writer.Write(_children.Count);
            foreach (string child in _children)
            {
                writer.WriteText(child);
            }
        }

        public ObjectDefinition()
        {
        }

        public ObjectDefinition(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            // A count larger than the bytes left in a seekable stream cannot be valid, so it is
            // rejected before any list space is reserved.
            if (length < 0 || (stream.CanSeek && length > stream.Length - stream.Position))
            {
                throw new InvalidDataException("Invalid child count: " + length);
            }
            // Capacity is set first so the list does not grow again while the names are read.
            _children.Capacity = length;
            for (int i = 0; i < length; i++)
            {
                _children.Add(reader.ReadText());
            }
        }

        #endregion
    }
}
