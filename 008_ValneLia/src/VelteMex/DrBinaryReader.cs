using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValneLia;

namespace VelteMex
{
    /// <summary>
    /// Reads a versioned binary assembly file: one version byte, then the assembly definition, then
    /// the object details. Query methods return empty results unless that header matched.
    /// </summary>
    public class DrBinaryReader : IDisposable
    {
        bool ReadOk = false;
        BinaryReader BinReader;


        const byte VERSION = 1;

        private AssemblyDefinition Assy;
        private ObjectDetailManager Details;

        public DrBinaryReader(string filepath)
        {
            ReadOk = false;
            var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinReader = new BinaryReader(fs);

            Assy = null;
            Details = null;

            // A file whose first byte is not a version from VERSION to 3 leaves Assy and Details
            // null and ReadOk false, so the queries below return nothing instead of throwing.
            byte version = BinReader.ReadByte();
            if (version >= VERSION && version <= 3)
            {
                Assy = new AssemblyDefinition(BinReader, version);
                Details = new ObjectDetailManager(BinReader, version);
                ReadOk = true;
            }
        }

        /// <summary>
        /// This alternate initalizer allows an open DR binary file to be processed in conjunction with other readers
        /// </summary>
        public DrBinaryReader(FileStream fs)
        {
            // This constructor reads no header, so ReadOk stays false and Assy and Details stay
            // null. GetLeafNodes, GetSubAssyNodes and the path enumerators then yield nothing
            // until the file is parsed.
            BinReader = new BinaryReader(fs);
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                BinReader.Close();
            }
        }
        #endregion Dispose
        /// <summary>
        /// An instance counts as a leaf when the object it instances has no children or is not in
        /// the object table. Keys are returned in dictionary order, not sorted.
        /// </summary>
        public List<string> GetLeafNodes()
        {
            var leafNodes = new List<string>();
            if (ReadOk && Assy != null)
            {
                // This needs to go through the instances not the objects,
                // since it's recursive
                foreach (KeyValuePair<string, InstanceDefinition> instPair in Assy.Instances)
                {
                    if (!Assy.HasChildren(instPair.Value.ObjectName))
                    {
                        leafNodes.Add(instPair.Key);
                    }
                }
            }
            return leafNodes;
        }
        public List<string> GetSubAssyNodes()
        {
            var subAssyNodes = new List<string>();
            if (ReadOk && Assy != null)
            {
                // This needs to go through the instances not the objects,
                // since it's recursive
                foreach (KeyValuePair<string, InstanceDefinition> instPair in Assy.Instances)
                {
                    if (Assy.HasChildren(instPair.Value.ObjectName))
                    {
                        subAssyNodes.Add(instPair.Key);
                    }
                }
            }
            return subAssyNodes;
        }

        public List<string> GetPaths(string instance, char separator)
        {
            if (!ReadOk || Assy == null)
            {
                return new List<string>();
            }
            return GetPathsToInstance(Assy, instance, separator);
        }

        /// <summary>
        /// Lazy iterator: each sub-assembly instance's paths are trimmed and sorted on their own,
        /// so the full sequence is sorted only within each instance's group.
        /// </summary>
        public IEnumerable<string> GetSubAssyNodePaths(char separator)
        {
            if (ReadOk && Assy != null)
            {
                // This needs to go through the instances not the objects,
                // since it's recursive
                foreach (KeyValuePair<string, InstanceDefinition> instPair in Assy.Instances)
                {
                    var paths = new List<string>();
                    if (Assy.HasChildren(instPair.Value.ObjectName))
                    {
                        var ps = GetPathsToInstance(Assy, instPair.Key, separator);
                        paths.AddRange(ps);
                        // GetPathsToInstance already returns the bare name for a declared instance
                        // with no parents. This catches only the case where the name is missing
                        // from Instances.
                        if (ps.Count == 0)
                        {
                            // Add the instance on it's own so we at least pick up the root node.
                            paths.Add(instPair.Key);
                        }
                    }
                    // Now remove any paths that are a substring of a longer path in the list
                    for (int i = paths.Count - 1; i >= 0; i--)
                    {
                        var path = paths[i];
                        if (paths.Any(p => p.EndsWith(separator + path) && p != path))
                        {
                            paths.Remove(path);
                        }
                    }
                    paths.Sort();

                    foreach (var p in paths)
                    {
                        yield return p;
                    }
                }
            }
        }
        public IEnumerable<string> GetLeafNodePaths(char separator)
        {
            if (ReadOk && Assy != null)
            {
                // This needs to go through the instances not the objects,
                // since it's recursive
                foreach (KeyValuePair<string, InstanceDefinition> instPair in Assy.Instances)
                {
                    var paths = new List<string>();
                    if (!Assy.HasChildren(instPair.Value.ObjectName))
                    {
                        paths.AddRange(GetPathsToInstance(Assy, instPair.Key, separator));
                    }

                    // Now remove any paths that are a substring of a longer path in the list
                    for (int i = paths.Count - 1; i >= 0; i--)
                    {
                        var path = paths[i];
                        if (paths.Any(p =>  p.EndsWith(separator + path) && p != path))
                        {
                            paths.Remove(path);
                        }
                    }
                    paths.Sort();

                    foreach (var p in paths)
                    {
                        yield return p;
                    }
                }
            }
        }
        /// <summary>
        /// Adds into the caller's totals rather than resetting them, so callers must pass zeros.
        /// Always returns true, even when nothing was loaded.
        /// </summary>
        public bool GetCounts( ref int triangles, ref int instTriangles,
                               ref int vertices, ref int instVertices)
        {
            bool ok = true;

            if (Assy == null || Details == null)
            {
                return ok;
            }

            var addedList = new List<string >(); // we only need to add the model info once.
            // count this, ignores any clones
            foreach (var inst in Assy.Instances)
            {
                if (Details.HasModel(inst.Value.ObjectName))
                {
                    var model = Details.GetModel(inst.Value.ObjectName);
                    if (model != null)
                    {
                        int mTris = 0;
                        int mVerts = 0;
                        foreach (var modelObj in model.Objects)
                        {
                            // Faces holds index counts, three per triangle, so 36 faces give 12
                            // triangles. Integer division drops any remainder.
                            mTris += modelObj.Faces / 3;
                            mVerts += modelObj.Vertices;
                        }
                        instTriangles += mTris;
                        instVertices += mVerts;
                        
                        // The instanced totals grow for every instance. The plain totals grow once
                        // per object name, so two instances of one 12-triangle object give 24 and
                        // 12.
                        if ( !addedList.Contains(inst.Value.ObjectName) )
                        {
                            triangles += mTris;
                            vertices += mVerts;
                            
                            addedList.Add(inst.Value.ObjectName);
                        }
                    }
                }
            }

            return ok;
        }

        public void PrintBinaryFileInfo()
        {
            // Re-parses from the start of the stream and then puts the position back, so the
            // loaded Assy and Details and any later reads are not disturbed.
            var pos = BinReader.BaseStream.Position;
            BinReader.BaseStream.Position = 0;

            AssemblyDefinition assy = null;
            ObjectDetailManager details = null;

            byte version = BinReader.ReadByte();
            if (version >= VERSION && version <= 3)
            {
                assy = new AssemblyDefinition(BinReader, version);
                details = new ObjectDetailManager(BinReader, version);
            }
            else
            {
                Console.Out.WriteLine("Error: Invalid file.");
            }
            if (assy != null)
            {
                Console.WriteLine("Instances:{0,9}", assy.Instances.Count);
                Console.WriteLine("Objects:  {0,9}", assy.Objects.Count);
            }
            if (details != null)
            {
                Console.WriteLine("Meshes:   {0,9}", details.MeshCount);
                Console.WriteLine("Materials {0,9}", details.MaterialCount);
            }
            BinReader.BaseStream.Position = pos;
        }


        public void PrintLeafNodeNames()
        {
            var paths = new List<string>();
            var subAssyPaths = new List<string>();

            var pos = BinReader.BaseStream.Position;
            BinReader.BaseStream.Position = 0;

            AssemblyDefinition assy = null;

            byte version = BinReader.ReadByte();
            if (version >= VERSION && version <= 3)
            {
                assy = new AssemblyDefinition(BinReader, version);
                // The details block is parsed only to advance the reader past it; its value is not
                // used.
                var details = new ObjectDetailManager(BinReader, version);
            }
            else
            {
                Console.Out.WriteLine("Error: Invalid file.");
            }
            if (assy != null)
            {
                // This needs to go through the instances not the objects,
                // since it's recursive
                foreach (KeyValuePair<string, InstanceDefinition> instPair in assy.Instances)
                {
                    if (!assy.HasChildren(instPair.Value.ObjectName))
                    {
                        paths.AddRange(GetPathsToInstance(assy, instPair.Key, ':'));
                    }
                    else
                    {
                        var ps = GetPathsToInstance(assy, instPair.Key, ':');
                        subAssyPaths.AddRange(ps);
                        if (ps.Count == 0)
                        {
                            // if the Path is empty., then the leaf node is itself..
                            subAssyPaths.Add(instPair.Key);
                        }
                    }
                }

                // Now remove any paths that are a substring of a longer path in the list
                for (int i = paths.Count - 1; i >= 0; i--)
                {
                    var path = paths[i];
                    if (paths.Any(p => p.EndsWith(":" + path) && p != path))
                    {
                        paths.Remove(path);
                    }
                }
                paths.Sort();

                for (int i = subAssyPaths.Count - 1; i >= 0; i--)
                {
                    var path = subAssyPaths[i];
                    if (subAssyPaths.Any(p => p.EndsWith(":" + path) && p != path))
                    {
                        subAssyPaths.Remove(path);
                    }
                }
                subAssyPaths.Sort();
            }
            // Print results
            Console.WriteLine("Found {0} paths to leaf nodes", paths.Count);
            foreach (var path in paths)
            {
                Console.WriteLine("  " + path);
            }
            Console.WriteLine("Found {0} paths to sub assemblies", subAssyPaths.Count);
            foreach (var path in subAssyPaths)
            {
                Console.WriteLine("  " + path);
            }
            BinReader.BaseStream.Position = pos;
        }

        /// <summary>
        /// Returns every chain of instance names from a top-level instance down to instName, joined
        /// by delimiter, for example "root:sub:part". It recurses upward through parents, so a
        /// cycle in the hierarchy would recurse without end.
        /// </summary>
        public List<string> GetPathsToInstance(AssemblyDefinition assy, string instName, char delimiter)
        {
            var paths = new List<string>();

            // Find out which objects have this instance inside
            var parentObjects = assy.Objects.Where(o => o.Value.Children.Contains(instName)).Select(o => o.Key).ToList();
            // Find out which instances instance this object
            var instances = assy.Instances.Where(i => parentObjects.Contains(i.Value.ObjectName)).Select(i => i.Key).ToList();
            foreach (var parent in instances.ToList())
            {
                var subPaths = GetPathsToInstance(assy, parent, delimiter);
                paths.AddRange(subPaths.Select(a => a + delimiter + instName));
                // The bare "parent:inst" is added as well, but it is removed by the suffix filter
                // whenever a longer path ends with it.
                paths.Add(parent + delimiter + instName);
            }
            paths.Sort();
            paths = paths.Distinct().ToList();

            // Now remove any paths that are a substring of a longer path in the list
            for (int i = paths.Count - 1; i >= 0; i--)
            {
                var path = paths[i];
                if (paths.Any(p => p.EndsWith(delimiter + path) && p != path))
                {
                    paths.Remove(path);
                }
            }
            paths.Sort();

            // An instance that nothing contains is a top of the tree, so its only path is its own
            // name. Names not found in Instances yield an empty list.
            if (paths.Count == 0 && assy.Instances.Any(i => i.Key == instName))
            {
                // This is either the root node, or at the root has been instanced.
                paths.Add(instName);
            }
            return paths;
        }

        public String ReadText()
        {
            int size = BinReader.ReadInt32();
            if (size == 0)
            {
                return string.Empty;                
            }
            var stream = BinReader.BaseStream;
            // Rejects negative lengths and, on seekable streams, lengths past the end of the
            // stream, before allocating the buffer.
            if (size < 0 || (stream.CanSeek && size > stream.Length - stream.Position))
            {
                throw new InvalidDataException("Invalid text length: " + size);
            }

            var bytes = BinReader.ReadBytes(size);
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte is XORed with the same constant used by WriteText. Applying it twice
                // restores the original, so the reader and writer must keep the same value.
                bytes[i] ^= 0x89;
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
