using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ManagedZalnoMex
{
    /// <summary>
    /// Loads pdn_object and pdn_instance entries once and builds paths as lists of indexes into
    /// pdnInstances, in file order.
    /// </summary>
    public class LeafNodeRead
    {
        List<PdnObject> pdnObjects = new List<PdnObject>();
        List<PdnInstance> pdnInstances = new List<PdnInstance>();

        // Constructor to load database
        public LeafNodeRead(string xmlFilePath)
        {
            pdnObjects = new List<PdnObject>();
            pdnInstances = new List<PdnInstance>();
            using (XmlReader xmlReader = XmlReader.Create(xmlFilePath))
            {
                // Only files whose first node is the psobject_obj element are loaded; a leading
                // XML declaration or comment leaves both lists empty.
                xmlReader.Read();
                if (xmlReader.IsStartElement())
                {
                    if (xmlReader.Name == "psobject_obj")
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.IsStartElement())
                            {
                                if (xmlReader.Name == "pdn_object")
                                {
                                    PdnObject pdnObj = GetPdnObject(xmlReader);
                                    pdnObjects.Add(pdnObj);
                                }
                                else if (xmlReader.Name == "pdn_instance")
                                {
                                    PdnInstance pdnInst = GetPdnInstance(xmlReader);
                                    pdnInstances.Add(pdnInst);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extract paths to leaf node instances
        /// </summary>
        /// <param name="leafNodeFilePath">File path to leaf node xml</param>
        public List<List<int>> ExtractLeafNodePaths(string leafNodeFilePath)
        {
            var leafNodePathStrings = new List<List<int>>();

            var childrenList = new List<string>();
            foreach (var pdnObj in pdnObjects)
            {
                // An object with no children is treated as a leaf, and leaf instances are those
                // whose child attribute names such an object.
                if (pdnObj.Children.Count == 0)
                {
                    childrenList.Add(pdnObj.Name);
                }
            }
            var leafInstanceIndexList = new List<int>();
            var instCount = 0;
            foreach (var pdnInst in pdnInstances)
            {
                if (childrenList.Contains(pdnInst.Child))
                {
                    leafInstanceIndexList.Add(instCount);
                }
                instCount++;
            }

            // The leafNodeFilePath argument is not used; the paths are only returned.
            for (var ii = 0; ii < leafInstanceIndexList.Count; ii++)
            {
                var instIndex = leafInstanceIndexList[ii];
                var pathsToLeafInst = GetInstPathsToLeafInst(instIndex, pdnObjects, pdnInstances);
                leafNodePathStrings.AddRange(pathsToLeafInst);
            }
            return leafNodePathStrings;
        }

        /// <summary>
        /// Extract paths to sub-assembly instances
        /// </summary>
        /// <param name="subAssyFilePath">Full path to sub-assembly xml model</param>
        public List<List<int>> ExtractSubAssyPaths(string subAssyFilePath)
        {
            var leafNodePathStrings = new List<List<int>>();

            var childrenList = new List<string>();
            foreach (var pdnObj in pdnObjects)
            {
                // Same search as for leaves, but it selects instances of objects that have
                // children, so each sub-assembly gets its own set of paths.
                if (pdnObj.Children.Count > 0)
                {
                    childrenList.Add(pdnObj.Name);
                }
            }
            var leafInstanceIndexList = new List<int>();
            var instCount = 0;
            foreach (var pdnInst in pdnInstances)
            {
                if (childrenList.Contains(pdnInst.Child))
                {
                    leafInstanceIndexList.Add(instCount);
                }
                instCount++;
            }

            for (var ii = 0; ii < leafInstanceIndexList.Count; ii++)
            {
                var instIndex = leafInstanceIndexList[ii];
                var pathsToLeafInst = GetInstPathsToLeafInst(instIndex, pdnObjects, pdnInstances);
                leafNodePathStrings.AddRange(pathsToLeafInst);
            }
            return leafNodePathStrings;
        }

        /// <summary>
        /// Write all unique paths to the file
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <param name="pathInstIds">List of paths to leaf instances</param>
        public void WriteListOfPathsToFile(string filePath, List<List<int>> pathInstIds)
        {
            var uniquePaths = new List<string>();
            foreach (var path in pathInstIds)
            {
                var pathString = new StringBuilder();
                for (int jj = 0; jj < path.Count; jj++)
                {
                    var instIndex = path[jj];
                    // Each path is turned into instance names joined by ":", top first, for
                    // example "a:b:c".
                    var inst = pdnInstances[instIndex];
                    pathString.Append(inst.Name);
                    if (jj + 1 < path.Count)
                    {
                        pathString.Append(":");
                    }
                }
                uniquePaths.Add(pathString.ToString());
            }            
            // Remove duplicates            
            uniquePaths.Sort();
            // Walks backwards so Remove does not shift entries not yet visited; a string that is
            // the tail of a longer one is dropped, so "b:c" goes when "a:b:c" exists.
            for (int pp = uniquePaths.Count - 1; pp >= 0; pp--)
            {
                var path = uniquePaths[pp];
                // The test is plain text, so "xb:c" also removes "b:c"; exact duplicates are not
                // removed, because each copy equals the path.
                if (uniquePaths.Any(a => a.EndsWith(path) && a != path))
                    uniquePaths.Remove(path);                 
            }
            uniquePaths.Sort();
            // Write list of paths to leaf nodes
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (var streamWriter = new StreamWriter(fileStream))
            {
                foreach (var path in uniquePaths)
                {
                    streamWriter.WriteLine(path);
                }
            }
        }

        /// <summary>
        /// Get all paths to the leaf node given the index of instance
        /// </summary>
        /// <param name="instIndex">Index to instance</param>        
        private List<List<int>> GetInstPathsToLeafInst(int instIndex, List<PdnObject> pdnObjects, List<PdnInstance> pdnInstances)
        {
            var pathsToLeafInst = new List<List<int>>();
            // Leaf instnace found
            var leafInstance = new List<int> { instIndex };
            // List of paths from root to leaf node
            // Add the first leaf node path
            pathsToLeafInst.Add(leafInstance);

            // Iterate till the paths don't grow
            var canGetMorePaths = true;
            // Prepends parents until no path can grow; cyclic instance data would make this loop
            // forever.
            while (canGetMorePaths)
            {
                canGetMorePaths = BuildPaths(pdnObjects, pdnInstances, ref pathsToLeafInst);
            }
            return pathsToLeafInst;
        }

        /// <summary>
        /// Get all paths to leaf nodes iteavely
        /// </summary>
        /// <param name="pdnObjects">List of all PDN obejcts in a model</param>
        /// <param name="pdnInstances">List of all PDN instance in a model</param>
        /// <param name="pathsToLeafInst">List of paths to current leaf node</param>
        /// <returns></returns>
        private bool BuildPaths(List<PdnObject> pdnObjects, List<PdnInstance> pdnInstances, ref List<List<int>> pathsToLeafInst)
        {
            bool isGrown = false;            
            // Iterate over the current paths to leaf node
            for (int pp = pathsToLeafInst.Count, ii = 0; ii < pp; ii++)
            {
                var path = pathsToLeafInst[ii];
                var size = path.Count;                
                // Find parent instance to current instance
                var currentInst = path[0];
                // Get list of instances that corresponed to the parent
                var parentInsts = FindInstancesAboveInstance(currentInst, pdnObjects, pdnInstances);
                if (parentInsts.Count > 0)
                {
                    // Add all the copies of paths to leaf instancec
                    for (var jj = 0; jj < parentInsts.Count; jj++)
                    {
                        var newPath = new List<int>();
                        // Add parent instance to each of the paths                        
                        newPath.Add(parentInsts[jj]);
                        // Add starting path to leaf instance to each of the paths
                        newPath.AddRange(path);
                        // Add new path
                        pathsToLeafInst.Add(newPath);
                        isGrown = true;
                    }
                    // Remove the path that leads to single parent instance
                    pathsToLeafInst.RemoveAt(ii);                    
                    pp = pathsToLeafInst.Count;
                }
                
            }
            return isGrown;
        }

        /// <summary>
        /// Find instances that lead to the object direclty above
        /// </summary>
        /// <param name="instIndex">Index to the instance</param>
        private List<int> FindInstancesAboveInstance(int instIndex, List<PdnObject> pdnObjects, List<PdnInstance> pdnInstances)
        {
            var parentInstList = new List<int>();
            // Find the parent object above leaf instnace
            var childInst = pdnInstances[instIndex];
            var parentList = new List<string>();
            foreach (var pdnObj in pdnObjects)
            {
                // Use first of children
                if (pdnObj.Children.Select(a => a.Key).ToList().Contains(childInst.Name))
                {
                    parentList.Add(pdnObj.Name);
                }
            }
            for (int ii = 0; ii < pdnInstances.Count; ii++)
            {
                var inst = pdnInstances[ii];
                // Excludes the instance itself, so an object that holds its own instance does not
                // loop directly.
                if (parentList.Contains(inst.Child) && instIndex != ii)
                {
                    parentInstList.Add(ii);
                }
            }
            return parentInstList;
        }

        // Gets line PDN Object element and gets object details
        // <pdn_object name="root">
        //     <children>
        //         <child id="Part_I_14-2-1-1_A" name="Part_I_14-2-1-1_A"/>
        //         <child id="Part_I_14-2-1-1_A_Copy_2" name="Part_I_14-2-1-1_A_Copy_2"/>
        //     </children>
        // </pdn_object>
        private PdnObject GetPdnObject(XmlReader xmlReader)
        {
            string objName = xmlReader.GetAttribute("name");
            var children = new List<KeyValuePair<string, string>>();
            // The children lookup is not checked; ReadToDescendant can move past the end of this
            // pdn_object and read children of a later one.
            xmlReader.ReadToDescendant("children");
            if (xmlReader.ReadToDescendant("child"))
            {
                var childId = xmlReader.GetAttribute("id");
                var childName = xmlReader.GetAttribute("name");
                children.Add(new KeyValuePair<string, string>(childId, childName));
                // Each child is stored as an id and name pair, and either may be null when the
                // attribute is missing.
                while (xmlReader.ReadToNextSibling("child"))
                {
                    childId = xmlReader.GetAttribute("id");
                    childName = xmlReader.GetAttribute("name");
                    children.Add(new KeyValuePair<string, string>(childId, childName));
                }
            }
            return new PdnObject(objName, children);
        }

        // Gets line describing PDN Instance 
        // <pdn_instance name="root:PhysicalBody" child="Part_I_14-2-1-1_A">
        private PdnInstance GetPdnInstance(XmlReader xmlReader)
        {
            string instName = xmlReader.GetAttribute("name");
            string childName = xmlReader.GetAttribute("child");
            return new PdnInstance(instName, childName);
        }
    }

    class PdnObject
    {
        private string _Name;
        private List<KeyValuePair<string, string>> _Children;

        public PdnObject(string name, List<KeyValuePair<string, string>> children)
        {
            _Name = name;
            _Children = children;
        }

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public List<KeyValuePair<string, string>> Children
        {
            get { return _Children; }
            set { _Children = value; }
        }

    }

    class PdnInstance
    {
        private string _Name;
        private string _Child;

        public PdnInstance(string name, string child)
        {
            _Name = name;
            _Child = child;
        }

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public string Child
        {
            get { return _Child; }
            set { _Child = value; }
        }
    }
}
