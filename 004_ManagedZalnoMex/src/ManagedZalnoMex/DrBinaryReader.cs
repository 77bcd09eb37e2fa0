/*
 * Reads a binary assembly file and answers questions about its part hierarchy, triangle counts and
 * bounding extents. The file starts with a version byte, followed by an assembly section
 * (instances, objects, units, root name) and then a detail section holding the meshes. The path
 * constructor parses both sections up front and sets ReadOk, which most queries check before doing
 * any work. Path queries rely on GetPathsToInstance, which walks upward from an instance through
 * every object that lists it as a child. Counting and CalculateExtents walk downward from the root
 * object and share the counter fields and m_openObjects, while the print methods parse the stream
 * again from the start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

using System.Numerics;

using ValneLia;

namespace ManagedZalnoMex
{
    /// <summary>
    /// Owns the reader and, when built from a path, the file stream; Dispose closes both.
    /// </summary>
    public class DrBinaryReader : IDisposable
    {
        // store the stream after opening the file.
        private bool ReadOk;
        /// <summary>
        /// Set only by the path constructor, so it stays null when a stream is passed in.
        /// </summary>
        private FileStream fs;
        private BinaryReader BinReader;

        // when adding features or changing something significant, bump the version number
        private const byte VERSION = 1; // changed file format; still need to recognize prior version of format.
        /// <summary>
        /// The first byte of the file must be one of these, and it is passed on to both section
        /// parsers so they can read older layouts.
        /// </summary>
        byte[] validVersions = { 1, 2, 3 };
        /// <summary>
        /// Both this and Details stay null when the version byte is not accepted, and callers check
        /// for that.
        /// </summary>
        public ValneLia.AssemblyDefinition Assy;
        public ValneLia.ObjectDetailManager Details;
        /// <summary>
        /// m_triangles and m_vertices count each object's model once. The m_inst fields count the
        /// model again for every instance placed in the tree.
        /// </summary>
        private int m_triangles;
        private int m_instTriangles;
        private int m_vertices;
        private int m_instVertices;

        /// <summary>
        /// Object names whose model has already been added to the once-per-object totals; GetCounts
        /// clears it.
        /// </summary>
        private List<String> m_names=new List<string>();

        // objects currently being walked, so a part that contains itself is not entered again
        private HashSet<string> m_openObjects = new HashSet<string>();

        /// <summary>
        /// Opens the file read-only while still letting other readers share it, then parses
        /// everything immediately. A missing file makes the FileStream constructor throw. An
        /// unknown version leaves ReadOk false and Assy and Details null, but the stream stays open
        /// until Dispose.
        /// </summary>
        public DrBinaryReader(string filepath)
        {
            ReadOk = false;
            fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinReader = new BinaryReader(fs);
            Assy = null;
            Details = null;
            // The version byte is consumed here, so the section parsers start reading right after
            // it.
            byte version = BinReader.ReadByte();
            if (validVersions.Contains(version))
            {
                // The assembly section must be parsed before the details, because both read in
                // sequence from the same reader and position.
                Assy = new ValneLia.AssemblyDefinition(BinReader, version);
                Details = new ValneLia.ObjectDetailManager(BinReader, version);
                ReadOk = true;
            }
        }
        /// <summary>
        /// Wraps an already open stream without parsing it. ReadOk stays false and Assy and Details
        /// stay null, so the path and count queries return empty lists or false. The print methods
        /// still work, since they parse from position 0 themselves.
        /// </summary>
        public DrBinaryReader(FileStream fs)
        {
            BinReader = new BinaryReader(fs);
        }
        /// <summary>
        /// BinaryReader.Close also closes the stream under it. Because CanRead is false on a closed
        /// stream, the explicit fs.Close is then skipped rather than run twice.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            if (fs != null)
            {
                if (fs.CanRead)
                    fs.Close();
            }
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                BinReader.Close();
            }
        }

        /// <summary>
        /// An instance counts as a leaf when its object has no children. The result holds instance
        /// keys in the order Instances enumerates them, and it is empty when nothing was parsed.
        /// </summary>
        public List<String> GetLeafNodes()
        {
            List<string> leafnodes = new List<string>();
            if (ReadOk == true)
            {
                if (Assy != null)
                {
                    foreach (var key in Assy.Instances)
                    {
                        if (!Assy.HasChildren(key.Value.ObjectName))
                        {
                            leafnodes.Add(key.Key);
                        }
                    }
                }
            }
            return leafnodes;
        }

        /// <summary>
        /// The exact complement of GetLeafNodes: instance keys whose object has children.
        /// </summary>
        public List<String> GetSubAssyNodes()
        {
            // a list of sub assembly nodes.
            // these are just NodeX moniker instances; needed only for subassemblies
            List<string> subassynodes = new List<string>();
            if (ReadOk == true)
            {
                if (Assy != null)
                {
                    foreach (var key in Assy.Instances)
                    {
                        if (Assy.HasChildren(key.Value.ObjectName))
                        {
                            subassynodes.Add(key.Key);
                        }
                    }
                }
            }
            return subassynodes;
        }

        /// <summary>
        /// Returns an empty list instead of walking when the file was not parsed.
        /// </summary>
        public List<String> GetPaths(string instance, char separator)
        {
            if (ReadOk == false || Assy == null)
                return new List<String>();
            return GetPathsToInstance(Assy, instance, separator);
        }

        #region newCode
        /// <summary>
        /// This is a lazy iterator, so nothing runs until the result is enumerated, and the results
        /// for each instance are produced before the next instance is examined. Paths are sorted
        /// within one instance's group but not across the whole result.
        /// </summary>
        public IEnumerable<String> GetSubAssyNodePaths(char separator)
        {
            // a list of sub assembly nodes.
            // these are just NodeX moniker instances; needed only for subassemblies
            if (ReadOk == true)
            {
                if (Assy != null)
                {
                    foreach (var key in Assy.Instances)
                    {
                        // A new list for each instance means pruning and sorting only compare
                        // paths that lead to the same instance.
                        List<string> temppaths = new List<string>();
                        if (Assy.HasChildren(key.Value.ObjectName))
                        {
                            var paths = GetPathsToInstance(Assy, key.Key, separator);
                            // usually these will end up being just the instance's name, or a bunch of paths.
                            // add paths but if there are none, add just its own name

                            temppaths.AddRange(paths);

                            // Falls back to the bare instance name so every sub-assembly instance
                            // yields at least one entry.
                            if (paths.Count == 0)
                            {
                                temppaths.Add(key.Key);
                            }
                        }

                        // prune any paths that extend another path in the list
                        for (int pi = temppaths.Count - 1; pi >= 0; pi--)
                        {
                            string path = temppaths[pi];
                            // A path is dropped only when another path ends with the separator
                            // followed by it. With ':' as the separator, "b:c" goes if "a:b:c" is
                            // present.
                            if (temppaths.Any(p => p.EndsWith(separator + path) && p != path))
                            {
                                temppaths.Remove(path);
                            }
                        }
                        temppaths.Sort();

                        // add sorted paths to list
                        foreach (var p in temppaths)
                        {
                            yield return p;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The same lazy, per-instance grouping as GetSubAssyNodePaths, but for instances whose
        /// object has no children, and with no fallback name added here.
        /// </summary>
        public IEnumerable<String> GetLeafNodePaths(char separator)
        {
            if (ReadOk == true)
            {
                if (Assy != null)
                {
                    foreach (var key in Assy.Instances)
                    {
                        List<string> temppaths = new List<string>();

                        if (!Assy.HasChildren(key.Value.ObjectName))
                        {
                            var paths = GetPathsToInstance(Assy, key.Key, separator);
                            // usually these will end up being just the instance's name, or a bunch of paths
                            temppaths.AddRange(paths);
                        }

                        // prune any paths that extend another path in the list
                        for (int pi = temppaths.Count - 1; pi >= 0; pi--)
                        {
                            string path = temppaths[pi];
                            if (temppaths.Any(p => p.EndsWith(separator + path) && p != path))
                            {
                                temppaths.Remove(path);
                            }
                        }
                        temppaths.Sort();

                        // add sorted paths to list
                        foreach(var p in temppaths)
                        {
                            yield return p;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does not check ReadOk, because Assy is only non-null after a successful parse. When Assy
        /// is null, the ref value is left as the caller passed it.
        /// </summary>
        public bool GetUnits(ref float unitsInMm)
        {
            bool ret = false;

            if (Assy != null)
            {
                unitsInMm = Assy.Units;
                ret = true;
            }
            return ret;
        }


        /// <summary>
        /// Each child name is matched by a linear scan of Instances, and only the first match is
        /// processed. A child name with no matching instance is skipped silently.
        /// </summary>
        private void CountTriProcessObject(ObjectDefinition obj)
        {
            if (obj.HasChildren)
                foreach (var n in obj.Children)
                {
                    foreach (var inst in Assy.Instances)
                        if (inst.Key == n)
                        {
                            CountTriProcessInstance(inst.Value);
                            break;
                        }
                }
        }

        /// <summary>
        /// Adds this instance's model, if it has one, to the counters, then descends into the
        /// object of the same name so that nested instances are counted too.
        /// </summary>
        private void CountTriProcessInstance(ValneLia.InstanceDefinition instance)
        { 
           
            if (Details.HasModel(instance.ObjectName))
            {
                ValneLia.ModelData a = Details.GetModel(instance.ObjectName);
                if (a != null)
                {
                    // Faces is divided by 3 with integer division, so 300 gives 100 triangles and
                    // 10 gives 3. A model with 100 triangles placed by three instances adds 300 to
                    // m_instTriangles but only 100 to m_triangles.
                    int ntri = 0, nvert = 0;
                    foreach (var o in a.Objects)
                    {
                        ntri += o.Faces / 3;
                        nvert += o.Vertices;
                    }

                    m_instTriangles += ntri;
                    m_instVertices += nvert;

                    // This is a linear search over m_names, so the once-per-object totals grow
                    // only the first time an object name is seen.
                    if (!m_names.Contains(instance.ObjectName))
                    {
                        m_triangles += ntri;
                        m_vertices += nvert;

                        m_names.Add(instance.ObjectName);
                    }
                }
            }

            // Only the first object whose key equals this instance's object name is entered, and
            // the method returns right after it.
            foreach (var n in Assy.Objects)
            {
                if (n.Key == instance.ObjectName)
                {
                    // Add returns false when the object is already on the current walk, so an
                    // object that contains itself stops the descent instead of recursing forever.
                    if (!m_openObjects.Add(n.Key))
                        return;
                    try
                    {
                        CountTriProcessObject(n.Value);
                    }
                    finally
                    {
                        // Removing the name in finally lets the same object be entered again on a
                        // sibling branch, which is how repeated use adds to the instance totals.
                        m_openObjects.Remove(n.Key);
                    }
                    return;
                }
            }
        }



        /// <summary>
        /// Walks from the root object and reports the totals held in the counter fields. If no
        /// object has the root name, the totals are reported as zero.
        /// </summary>
        public bool GetCounts(ref int triangles, ref int instTriangles, ref int vertices, ref int instVertices)
        {
            // Returns true whenever Assy exists, even when no root object is found.
            bool ret = true;

            if (Assy == null)
                return false;

            // The counters accumulate across the recursive walk, so they must be reset here, or a
            // second call would add to the first call's totals.
            m_triangles = 0;
            m_instTriangles = 0;
            m_vertices = 0;
            m_instVertices = 0;
            m_names.Clear();

            string rootobjectname = Assy.RootName;

            // Only the children of the root object are processed through CountTriProcessObject.
            foreach (var o in Assy.Objects)
            {
                if (o.Key == rootobjectname)
                {
                    CountTriProcessObject(o.Value);
                    break;
                }
            }

            triangles = m_triangles;
            instTriangles = m_instTriangles;
            vertices = m_vertices;
            instVertices = m_instVertices;

            return ret;
        }

        /// <summary>
        /// exts must already hold six values in the order min x, y, z, max x, y, z, because they
        /// are only widened and never reset. Seeding them with zeros therefore always keeps the
        /// origin inside the result. When no object matches the root name, exts is left unchanged
        /// and the method still returns true.
        /// </summary>
        public bool CalculateExtents(ref float unitsInMm, ref List<float> exts)
        {
            if (Assy == null)
                return false;
            unitsInMm = Assy.Units;
            string rootobjectname = Assy.RootName;

            // The walk starts from identity, so the root's children are placed only by their own
            // transforms and those of their descendants.
            System.Numerics.Matrix4x4 transform = System.Numerics.Matrix4x4.Identity;

            foreach (var o in Assy.Objects)
            {
                if (o.Key == rootobjectname)
                {
                    CalcExtentsProcessObj(o.Value, ref exts, transform);
                }
            }

            return true;

        }

        int dpth = 0;
        /// <summary>
        /// Passes the transform it was given, unchanged, to each child instance, and each child
        /// composes its own transform onto it.
        /// </summary>
        void CalcExtentsProcessObj(ObjectDefinition obj, ref List<float> exts, System.Numerics.Matrix4x4 transf)
        {
            dpth++;

            if (obj.HasChildren)
                foreach (var n in obj.Children)
                {
                    foreach (var inst in Assy.Instances)
                        if (inst.Key == n)
                        {
                            CalcExtentsProcessInstance(inst.Value, ref exts, transf);
                            break;
                        }
                }

            dpth--;
        }

        /// <summary>
        /// Uses the row-vector convention of System.Numerics, so the result is v times M, with the
        /// translation taken from M41, M42 and M43 and no perspective divide. For example, a pure
        /// translation with M41 = 5 maps (1, 2, 3) to (6, 2, 3).
        /// </summary>
        private void transform_vector(ref List<float> vect, System.Numerics.Matrix4x4 m)
        {
            // relying on them being in row order
            List<float> vector = new List<float>() { 0.0f, 0.0f, 0.0f };

            vector[0] = vect[0] * m.M11 + vect[1] * m.M21 + vect[2] * m.M31;
            vector[1] = vect[0] * m.M12 + vect[1] * m.M22 + vect[2] * m.M32;
            vector[2] = vect[0] * m.M13 + vect[1] * m.M23 + vect[2] * m.M33;

            vect[0] = vector[0] + m.M41;
            vect[1] = vector[1] + m.M42;
            vect[2] = vector[2] + m.M43;
        }

        private void CalcExtentsProcessInstance(ValneLia.InstanceDefinition instance, ref List<float> exts, System.Numerics.Matrix4x4 glob_transf)
        {
            System.Numerics.Matrix4x4 m = instance.GetTransform();

            System.Numerics.Matrix4x4 uscale = instance.get_scale();

            // After these two steps the matrix is uscale * m * parent. Under row vectors, a point
            // is scaled first, then moved by the instance transform, then by its ancestors'
            // transforms.
            glob_transf = m * glob_transf;
            glob_transf = uscale * glob_transf;

            if (Details.HasModel(instance.ObjectName))
            {
                ValneLia.ModelData a = Details.GetModel(instance.ObjectName);
                if (a != null)
                {
                    foreach (var o in a.Objects)
                    {
                        // Mesh objects with fewer than three vertices add nothing to the extents.
                        if (o.Vertices >= 3)
                        {
                            for (int i = 0; i < o.Vertices; i++)
                            {
                                // The z coordinate is negated before transforming, so these
                                // extents use the mesh's z mirrored.
                                List<float> v = new List<float>() { o.VertexArray[i].x, o.VertexArray[i].y, -o.VertexArray[i].z };

                                transform_vector(ref v, glob_transf);

                                compare_exts(v, ref exts);
                            }
                        }
                    }
                }
            }

            // Recurses with the composed transform, guarded by the same m_openObjects cycle check
            // as the counting walk.
            foreach (var n in Assy.Objects)
            {
                if (n.Key == instance.ObjectName)
                {
                    if (!m_openObjects.Add(n.Key))
                        return;
                    try
                    {
                        CalcExtentsProcessObj(n.Value, ref exts, glob_transf);
                    }
                    finally
                    {
                        m_openObjects.Remove(n.Key);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// exts needs at least six entries. Each axis is widened independently, so one vertex can
        /// move a minimum on one axis and a maximum on another.
        /// </summary>
        private void compare_exts(List<float> v, ref List<float> exts)
        {
            float minx = exts[0];
            float miny = exts[1];
            float minz = exts[2];
            float maxx = exts[3];
            float maxy = exts[4];
            float maxz = exts[5];

            if (v[0] < minx) exts[0] = v[0];
            if (v[1] < miny) exts[1] = v[1];
            if (v[2] < minz) exts[2] = v[2];

            if (v[0] > maxx) exts[3] = v[0];
            if (v[1] > maxy) exts[4] = v[1];
            if (v[2] > maxz) exts[5] = v[2];
        }

        /// <summary>
        /// Builds one local bounding box per object from its mesh vertices and caches it by object
        /// name. For every path from the top down to a leaf, it composes the instance transforms
        /// and transforms the box corners into the outputs. The outputs start at zero, so the
        /// origin is always included. The method returns false, with zeroed outputs, when the file
        /// was not parsed.
        /// </summary>
        public bool CalculateExtentsSS(ref float unitsInMm, ref float minX, ref float minY, ref float minZ, ref float maxX, ref float maxY, ref float maxZ)
        {
            bool ret = false;
            if (Assy != null)
                unitsInMm = Assy.Units;
            minX = 0.0f; maxX = 0.0f; minY = 0.0f; maxY = 0.0f; minZ = 0.0f; maxZ = 0.0f;

            Dictionary<string, float[]> partedMesh = new Dictionary<string, float[]>();

            if (ReadOk == true)
            {
                if (Assy != null)
                {
                    ret = true;
                    var leaves = GetLeafNodes();
                    foreach (var leaf in leaves)
                    {
                        // The leaf key is mapped to its object name, so instances sharing an
                        // object share one cached box.
                        string arch = Assy.Instances[leaf].ObjectName;
                        bool foundmesh = false;
                        float[] extents = new float[6];

                        {
                            if (partedMesh.ContainsKey(arch))
                            {
                                // The cached array is reused as-is, so every instance of an object
                                // uses the same local box.
                                extents = partedMesh[arch];
                                foundmesh = true;
                            }
                            else
                            {
                                // A leaf whose object has no model is skipped entirely and is
                                // never cached.
                                if (!Details.HasModel(arch)) continue;
                                ValneLia.ModelData pnx = Details.GetModel(arch);

                                // Starting the local box at zero means it always contains the
                                // local origin, so vertices with x in 2..5 give a box from 0 to 5
                                // on that axis.
                                float ex_minX = 0.0f;
                                float ex_maxX = 0.0f;
                                float ex_minY = 0.0f;
                                float ex_maxY = 0.0f;
                                float ex_minZ = 0.0f;
                                float ex_maxZ = 0.0f;

                                if (pnx != null)
                                {
                                    foreach (var o in pnx.Objects)
                                    {
                                        if (o.Vertices > 0)
                                        {
                                            float minx = o.VertexArray.Min(v => v.x);
                                            float maxx = o.VertexArray.Max(v => v.x);
                                            float miny = o.VertexArray.Min(v => v.y);
                                            float maxy = o.VertexArray.Max(v => v.y);
                                            float minz = o.VertexArray.Min(v => v.z);
                                            float maxz = o.VertexArray.Max(v => v.z);

                                            if (minx < ex_minX) ex_minX = minx;
                                            if (miny < ex_minY) ex_minY = miny;
                                            if (minz < ex_minZ) ex_minZ = minz;

                                            if (maxx > ex_maxX) ex_maxX = maxx;
                                            if (maxy > ex_maxY) ex_maxY = maxy;
                                            if (maxz > ex_maxZ) ex_maxZ = maxz;
                                        }
                                    }
                                }

                                // populate the part mesh ext list and 
                                // pack the initial extents into the list
                                extents[0] = ex_minX;
                                extents[1] = ex_minY;
                                extents[2] = ex_minZ;
                                extents[3] = ex_maxX;
                                extents[4] = ex_maxY;
                                extents[5] = ex_maxZ;

                                partedMesh.Add(arch, extents);
                                foundmesh = true;
                            }

                            if (foundmesh)
                            {
                                // get list of paths to this leaf node instance
                                List<String> path = GetPathsToInstance(Assy, leaf, '\n');

                                foreach (string p in path)
                                {
                                    string[] pathparts = p.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    System.Numerics.Matrix4x4 tuMatrix = System.Numerics.Matrix4x4.Identity;

                                    for (int i = 0; i < pathparts.Length; i++)
                                    {
                                        string pp = pathparts[i];
                                        ValneLia.InstanceDefinition inst = Assy.GetInstance(pp);

                                        // need to work in absolute instance world coordinates
                                        UnityEngine.Vector3 pos = inst.Position;
                                        UnityEngine.Quaternion rot = inst.GetTransformSS();

                                        // The per-axis Scales are used unless all of them are
                                        // zero, in which case the uniform Scale is used instead.
                                        // Scales of zero and a Scale of 2 give (2, 2, 2).
                                        UnityEngine.Vector3 sca = inst.Scales == UnityEngine.Vector3.zero ? inst.Scale * UnityEngine.Vector3.one : inst.Scales;

                                        System.Numerics.Quaternion eigen_rotq = new System.Numerics.Quaternion(rot.x, rot.y, rot.z, rot.w);

                                        System.Numerics.Matrix4x4 eigen_t = System.Numerics.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z);
                                        System.Numerics.Matrix4x4 eigen_r = System.Numerics.Matrix4x4.CreateFromQuaternion(eigen_rotq);
                                        System.Numerics.Matrix4x4 eigen_s = System.Numerics.Matrix4x4.CreateScale(sca.x, sca.y, sca.z);

                                        // Under row vectors, this scales first, then rotates, then
                                        // translates.
                                        System.Numerics.Matrix4x4 xform = eigen_s * eigen_r * eigen_t;

                                        // Each deeper instance's transform is placed on the left.
                                        // For the path A then B the result is xB * xA, so a point
                                        // in B's object space is moved by B and then by A.
                                        tuMatrix = xform * tuMatrix;
                                    }

                                    float x1 = extents[0];
                                    float y1 = extents[1];
                                    float z1 = extents[2];
                                    float x2 = extents[3];
                                    float y2 = extents[4];
                                    float z2 = extents[5];

                                    // An identity transform leaves the local box as it is, so the
                                    // corner transforms are skipped.
                                    if (tuMatrix != System.Numerics.Matrix4x4.Identity)
                                    {
                                        System.Numerics.Vector4 v1 = new System.Numerics.Vector4(extents[0], extents[1], extents[2], 1.0f);
                                        System.Numerics.Vector4 v2 = new System.Numerics.Vector4(extents[3], extents[4], extents[5], 1.0f);
                                        System.Numerics.Vector4 tv1 = System.Numerics.Vector4.Transform(v1, tuMatrix);
                                        System.Numerics.Vector4 tv2 = System.Numerics.Vector4.Transform(v2, tuMatrix);

                                        // get extents again after transform
                                        // cant assume one point will always be min or max values
                                        x1 = Math.Min(tv1.X, tv2.X);
                                        x2 = Math.Max(tv1.X, tv2.X);
                                        y1 = Math.Min(tv1.Y, tv2.Y);
                                        y2 = Math.Max(tv1.Y, tv2.Y);
                                        z1 = Math.Min(tv1.Z, tv2.Z);
                                        z2 = Math.Max(tv1.Z, tv2.Z);

                                        // Rotation can carry any corner to an extreme, so all
                                        // eight corners are tested. The bits of c choose the
                                        // minimum or maximum for each axis: c = 5 (binary 101)
                                        // picks max x, min y and max z.
                                        for (int c = 0; c < 8; c++)
                                        {
                                            System.Numerics.Vector4 tc = System.Numerics.Vector4.Transform(new System.Numerics.Vector4((c & 1) == 0 ? extents[0] : extents[3], (c & 2) == 0 ? extents[1] : extents[4], (c & 4) == 0 ? extents[2] : extents[5], 1.0f), tuMatrix);
                                            x1 = Math.Min(x1, tc.X);
                                            x2 = Math.Max(x2, tc.X);
                                            y1 = Math.Min(y1, tc.Y);
                                            y2 = Math.Max(y2, tc.Y);
                                            z1 = Math.Min(z1, tc.Z);
                                            z2 = Math.Max(z2, tc.Z);
                                        }
                                    }

                                    // The world box of each path widens the overall extents, which
                                    // started at zero.
                                    if (x1 < minX) minX = x1;
                                    if (y1 < minY) minY = y1;
                                    if (z1 < minZ) minZ = z1;

                                    if (x2 > maxX) maxX = x2;
                                    if (y2 > maxY) maxY = y2;
                                    if (z2 > maxZ) maxZ = z2;
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Saves the stream position, parses again from byte 0, and restores the position at the
        /// end so later reads are unaffected. The locals shadow the fields, so ReadOk, Assy and
        /// Details are not changed. An unknown version prints the error and no counts.
        /// </summary>
        public void PrintBinaryFileInfo()
        {
            // gurantee we'll put the buffer back like it was... the datavalid and readcomplete tests consume positions
            long currpostion = BinReader.BaseStream.Position;
            BinReader.BaseStream.Position = 0;

            ValneLia.AssemblyDefinition Assy = null;
            ValneLia.ObjectDetailManager Details = null;
            byte version = BinReader.ReadByte();
            if (validVersions.Contains(version))
            {
                Assy = new ValneLia.AssemblyDefinition(BinReader, version);
                Details = new ValneLia.ObjectDetailManager(BinReader, version);
            }
            else
                Console.Out.WriteLine("Error: Invalid file.");

            if (Assy != null)
            {
                Console.WriteLine("Instances:{0,9}", Assy.Instances.Count);
                Console.WriteLine("Objects:  {0,9}", Assy.Objects.Count);
            }

            if (Details != null)
            {
                Console.WriteLine("Meshes:   {0,9}", Details.MeshCount);
                Console.WriteLine("Materials {0,9}", Details.MaterialCount);
            }

            BinReader.BaseStream.Position = currpostion;
        }

        /// <summary>
        /// Parses the file again exactly as PrintBinaryFileInfo does, then prints every path to
        /// each leaf instance and to each sub-assembly instance using ':' as the delimiter. Unlike
        /// the iterator methods, pruning and sorting here run across all instances together. The
        /// stream position is restored at the end.
        /// </summary>
        public void PrintLeafNodeNames()
        {
            // gurantee we'll put the buffer back like it was... the datavalid and readcomplete tests consume positions
            long currpostion = BinReader.BaseStream.Position;
            BinReader.BaseStream.Position = 0;

            // get leaf node names:
            List<string> leafnodes = new List<string>();
            List<string> subassynodes = new List<string>();

            ValneLia.AssemblyDefinition Assy = null;
            ValneLia.ObjectDetailManager Details = null;
            byte version = BinReader.ReadByte();
            if (validVersions.Contains(version))
            {
                Assy = new ValneLia.AssemblyDefinition(BinReader, version);
                Details = new ValneLia.ObjectDetailManager(BinReader, version);
            }
            else
                Console.Out.WriteLine("Error: Invalid file.");

            if (Assy != null)
            {
                foreach (var key in Assy.Instances)
                {
                    if (!Assy.HasChildren(key.Value.ObjectName))
                    {
                        leafnodes.AddRange(GetPathsToInstance(Assy, key.Key, ':'));
                    }
                    else
                    {
                        var paths = GetPathsToInstance(Assy, key.Key, ':');
                        // usually these will end up being just the instance's name, or a bunch of paths.
                        // add paths but if there are none, add just its own name

                        subassynodes.AddRange(paths);

                        // Falls back to the bare instance name so every sub-assembly instance
                        // appears at least once.
                        if (paths.Count == 0)
                        {
                            subassynodes.Add(key.Key);
                        }
                    }
                }

                // The leaf list is walked backwards so that the index stays valid after Remove. A
                // path is dropped when another one ends with ':' followed by it.
                for (int pi = leafnodes.Count - 1; pi >= 0; pi--)
                {
                    string path = leafnodes[pi];
                    if (leafnodes.Any(a => a.EndsWith(":" + path) && a != path))
                    {
                        leafnodes.Remove(path);
                    }
                }
                leafnodes.Sort();

                // The sub-assembly list gets the same backward pruning and sorting as the leaf
                // list.
                for (int pi = subassynodes.Count - 1; pi >= 0; pi--)
                {
                    string path = subassynodes[pi];
                    if (subassynodes.Any(a => a.EndsWith(":" + path) && a != path))
                    {
                        subassynodes.Remove(path);
                    }
                }
                subassynodes.Sort();
            }

            Console.WriteLine("Found {0} paths to leaf nodes", leafnodes.Count);
            foreach (string l in leafnodes)
            {
                Console.WriteLine("  " + l);
            }

            Console.WriteLine("Found {0} paths to sub assemblies", subassynodes.Count);
            foreach (string l in subassynodes)
            {
                Console.WriteLine("  " + l);
            }

            BinReader.BaseStream.Position = currpostion;
        }

        /// <summary>
        /// Starts the upward walk with an empty set of open instances.
        /// </summary>
        public List<String> GetPathsToInstance(ValneLia.AssemblyDefinition assy, string instName, char delimiter)
        {
            return GetPathsToInstance(assy, instName, delimiter, new HashSet<string>());
        }

        /// <summary>
        /// Finds every object that lists instName as a child, then every instance of those objects.
        /// For each such parent instance p, it recurses to get p's own paths, appends instName to
        /// each, and also adds the short path p plus instName. The result is delimiter-joined
        /// strings ordered from the top down to instName.
        /// </summary>
        private List<String> GetPathsToInstance(ValneLia.AssemblyDefinition assy, string instName, char delimiter, HashSet<string> openInstances)
        {
            List<string> paths = new List<string>();

            // an instance that is already on the current path leads back into itself
            if (!openInstances.Add(instName))
                return paths;

            // check if any objects contain this instance as a child, opening a path to parent
            var parentObjects = assy.Objects.Where(o => o.Value.Children.Contains(instName)).Select(o => o.Key).ToList();

            // if one does, since this child can have multiple parents, get paths back for
            // each parent
            var paths_to_child = assy.Instances.Where(i => parentObjects.Contains(i.Value.ObjectName)).Select(i=>i.Key).ToList();

            foreach (var p in paths_to_child)
            {
                List<string> p_paths = GetPathsToInstance(assy, p, delimiter, openInstances);
                // p_paths already end at p, so appending the delimiter and instName extends each
                // one by one level.
                paths.AddRange(p_paths.Select(a => a + delimiter + instName));
                paths.Add(p + delimiter + instName);
            }

            // remove duplicates
            paths.Sort();
            // Running Distinct after Sort keeps the list in sorted order.
            paths = paths.Distinct().ToList();

            // remove any that are strictly subsets of another path, i.e.

            /*
9 paths to instance:  261
  101 260 261
  101 260 273 261
  100 261
  100 260 101 260 261
  100 260 101 260 273 261
  100 260 261
  100 260 273 261
  101 261

We don't need 101 261 nor 100 261 because those are found in other paths
            */

            // prune any paths that extend another path in the list
            for (int pi = paths.Count - 1; pi >= 0; pi--)
            {
                // A path is dropped only when another path ends with the delimiter and it, so with
                // ':' as delimiter "a:12" is pruned if "b:a:12" is present but not for "ba:12".
                // Iterating backwards keeps the index valid after Remove.
                string path = paths[pi];
                if (paths.Any(p => p.EndsWith(delimiter + path) && p != path))
                {
                    paths.Remove(path);
                }
            }

            /*
4 paths to instance:  261
  100 260 101 260 261
  100 260 101 260 273 261
  100 260 261
  100 260 273 261
  */
            paths.Sort();

            // the root object should have already been removed.
            if (paths.Count == 0 && assy.Instances.Any(i => i.Key == instName))
                paths.Add(instName);

            // Removing the name lets other branches of the walk pass through this instance again.
            openInstances.Remove(instName);
            return paths;
        }

        /// <summary>
        /// Reads an Int32 length prefix from the current position, then that many bytes, XORs each
        /// byte with a fixed mask, and decodes the result as UTF-8. A length of zero returns an
        /// empty string without reading further. Near the end of the stream, ReadBytes can return
        /// fewer bytes than the prefix asked for.
        /// </summary>
        public string ReadText()
        {
            int textLen = BinReader.ReadInt32();
            if (textLen == 0)
                return string.Empty;

            byte[] encodedBytes = BinReader.ReadBytes(textLen);

            // bit flip
            for (int i = 0; i < encodedBytes.Length; i++)
            {
                // XOR with the same mask is its own inverse, so applying it once restores the
                // stored bytes.
                encodedBytes[i] = (byte)(encodedBytes[i] ^ 0x89);
            }

            // decode
            return Encoding.UTF8.GetString(encodedBytes);
        }
        #endregion newCode
    }
}
