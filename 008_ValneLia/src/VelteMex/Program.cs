/*
 * Command-line tool that loads a binary hierarchy file and reports on it. The first argument is
 * the file path. Optional "leafnodes <path>" and "subassemblies <path>" pairs request text files
 * listing every instance path to leaf and sub-assembly nodes. Main validates arguments, prints a
 * header, then hands everything to GetDrFileStats. That method queries DrBinaryReader for node
 * lists, paths and vertex and triangle totals. Referenced assemblies missing at run time are
 * loaded from byte arrays embedded in this program's resources.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using VelteMex.Properties;

namespace VelteMex
{
    class Program
    {
        static void Main(string[] args)
        {
            // The hook is registered first so that assemblies needed later, when GetDrFileStats
            // runs, can be resolved from resources.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;


            string drFilePath = null, leafFilePath = null, subAssyFilePath = null;
            // With no arguments the usage text prints, and the null path then falls into the
            // not-found exit below.
            if (args.Length < 1)
            {
                PrintValidArgs();
            }
            else
            {
                drFilePath = args[0];
            }
            // Console prints a null path as empty quotes.
            if(drFilePath == null || !File.Exists(drFilePath))
            {
                Console.WriteLine("Binary file '{0}' not found",drFilePath);
                Console.WriteLine("Exiting");
                return;
            }

            // Matching is exact and case-sensitive, and the keywords may appear anywhere after the
            // file path. A keyword given as the last argument has no path and is ignored.
            var leafIdx = Array.IndexOf(args, "leafnodes");
            if (leafIdx != -1 && leafIdx + 1 < args.Length)
            {
                leafFilePath = args[leafIdx + 1];
            }
            var subAssyIdx = Array.IndexOf(args, "subassemblies");
            if (subAssyIdx != -1 && subAssyIdx + 1 < args.Length)
            {
                subAssyFilePath = args[subAssyIdx + 1];
            }

            // Output file lines appear only for options that were given.
            PrintFancyHeader(drFilePath, leafFilePath, subAssyFilePath);

            Console.WriteLine("Started Analysis");

            GetDrFileStats(drFilePath, leafFilePath, subAssyFilePath);


            Console.WriteLine("Analysis complete");
            Console.WriteLine("Exiting");

        }
        public static void PrintFancyHeader(string binFilePath, string leafFilePath, string subAssyFilePath)
        {
            Console.WriteLine("  *****************************************");
            Console.WriteLine("  * Copyright Amber Garage Limited        *");
            Console.WriteLine("  * Digital Reality Utility               *");
            Console.WriteLine("  *****************************************");
            Console.WriteLine("");
            // The "R" format is the RFC 1123 pattern, for example "Mon, 01 Jan 2024 12:00:00 GMT".
            Console.WriteLine("  {0}", DateTime.Now.ToString("R"));
            Console.WriteLine("");
            Console.WriteLine("  Digital Reality File: {0}", binFilePath);
            if (leafFilePath != null)
            {
                Console.WriteLine("  Leaf node File:       {0}", leafFilePath);
            }
            if (subAssyFilePath != null)
            {
                Console.WriteLine("  Sub-assy node File:   {0}", subAssyFilePath);
            }
            Console.WriteLine("");
        }
        public static void GetDrFileStats(string binFilePath, string leafFilePath, string subAssyFilePath)
        {
            // Construction reads the whole hierarchy up front. An unrecognised version byte leaves
            // the reader empty, so every query below reports zero.
            var reader = new DrBinaryReader(binFilePath);

            int nPaths = 0;
            int nLeafNodePaths = 0;

            if (leafFilePath != null)
            {
                // Make sure we start with a clean slate
                if(File.Exists(leafFilePath))
                {
                    // The file is deleted first because each node's paths are appended through a
                    // fresh open; without this, an earlier run's lines would remain.
                    File.Delete(leafFilePath);
                }
                // Leaf nodes are instances whose object has no children.
                var leafNodes = reader.GetLeafNodes();
                Console.WriteLine("Found {0} leaf nodes", leafNodes.Count);
                // This counts nodes; nPaths below counts lines written, which is larger when a
                // node is reached through several parents.
                nLeafNodePaths = leafNodes.Count;
                foreach (var leafNode in leafNodes)
                {
                    Console.WriteLine("LeafNode: {0}", leafNode);
                    // ':' separates instance names along each path from the root downward, e.g.
                    // "root:wheel:bolt".
                    var paths = reader.GetPaths(leafNode, ':');
                    Console.WriteLine(" Found {0} instance paths for {1}:", paths.Count, leafNode);

                    // Append creates the file when missing, and disposal closes it before the next
                    // node reopens it.
                    using (var filestream = new FileStream(leafFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (var file = new StreamWriter(filestream))
                        {
                            foreach (var path in paths)
                            {
                                file.WriteLine(path);
                                Console.WriteLine("  " + path);
                                nPaths++;
                            }
                            file.Flush();
                        }
                    }
                }
            }

            int nSubAssyPaths = 0;
            int nSubAssemblyNodePaths = 0;

            if(subAssyFilePath != null)
            {
                // Make sure we start with a clean slate
                if (File.Exists(subAssyFilePath))
                {
                    File.Delete(subAssyFilePath);
                }

                // Sub-assembly nodes are instances whose object has children.
                var subAssyNodes = reader.GetSubAssyNodes();
                Console.WriteLine("Found {0} sub assembly nodes", subAssyNodes.Count);
                nSubAssemblyNodePaths = subAssyNodes.Count;
                foreach (var subAssy in subAssyNodes)
                {
                    Console.WriteLine("SubAssy: {0}", subAssy);
                    var paths = reader.GetPaths(subAssy, ':');
                    // This prints more paths than we actually need to display because it contains all subAssemblies in it's path.
                    Console.WriteLine(" Found {0} instance paths for {1}:", paths.Count, subAssy);

                    // The same append-per-node pattern as the leaf file, so the deletion above is
                    // required here too.
                    using (var filestream = new FileStream(subAssyFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (var file = new StreamWriter(filestream))
                        {
                            foreach (var path in paths)
                            {
                                file.WriteLine(path);
                                Console.WriteLine("  " + path);
                                nSubAssyPaths++;
                            }
                            file.Flush();
                        }
                    }
                }
            }   

            Console.WriteLine();
            Console.WriteLine("Stats for Digital Reality file");

            int triangles = 0, instTriangles = 0;
            int vertices = 0, instVertices = 0;
            // The plain sums count each distinct object's mesh once, while the instance sums add
            // it per instance. An object with 100 vertices used by 3 instances gives 100 and 300.
            // The boolean result is ignored.
            reader.GetCounts(ref triangles, ref instTriangles, ref vertices, ref instVertices);
            Console.WriteLine("  Vertex Count:");
            Console.WriteLine("    Sum of Vertices:     {0}", vertices);
            Console.WriteLine("    Including Instances: {0}", instVertices);

            Console.WriteLine("  Triangle Count:");
            Console.WriteLine("    Sum of Triangles:    {0}", triangles);
            Console.WriteLine("    Including Instances: {0}", instTriangles);

            if (leafFilePath != null)
            {
                Console.WriteLine("  Leaf nodes:");
                Console.WriteLine("    Count:               {0}", nLeafNodePaths);
                // Written only when the matching option was given; otherwise both counters stay 0.
                Console.WriteLine("    Including Instances: {0}", nPaths);
            }

            if (subAssyFilePath != null)
            {
                Console.WriteLine("  Sub Assemblies:");
                Console.WriteLine("    Count:               {0}", nSubAssemblyNodePaths);
                Console.WriteLine("    Including Instances: {0}", nSubAssyPaths);
            }
        }

        /// <summary>
        /// Prints usage only; Main decides whether to exit.
        /// </summary>
        public static void PrintValidArgs()
        {
            Console.WriteLine("This application requires the first argument to be the digital reality file path.");
            Console.WriteLine("Subsequent arguments can be 'leafnodes' and/or 'subassemblies' followed by the output text file path");

            Console.WriteLine("For example:");
            Console.WriteLine("thisExe [DrBinaryFilePath] leafnodes [LeafNodesFilePath.txt] subassemblies [SubAssembliesFilePath.txt]");
            

        }

        /// <summary>
        /// Runs when the runtime cannot find an assembly. It maps the requested name to a resource
        /// key and loads the embedded bytes as an assembly.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var applicationName = "VelteMex";

            // A display name like "Foo.Bar, Culture=neutral" keeps the text before the first
            // comma, giving "Foo.Bar"; a bare file name just loses ".dll".
            var dllName = args.Name.Contains(",")
                ? args.Name.Substring(0, args.Name.IndexOf(','))
                : args.Name.Replace(".dll", "");

            // The dots become underscores to form the resource key, so "Foo.Bar" is looked up as
            // "Foo_Bar".
            dllName = dllName.Replace(".", "_");

            // Ignore satellite resource assemblies.
            if (dllName.EndsWith("_resources"))
                return null;

            // The resource set named "VelteMex.Properties.Resources" in this executable holds the
            // embedded assembly bytes.
            var rm = new System.Resources.ResourceManager(applicationName + ".Properties.Resources",
                                                          Assembly.GetExecutingAssembly());
            var data = rm.GetObject(dllName);

            // The resource object is cast to a byte array and loaded directly from memory.
            return Assembly.Load((Byte[])data);
        }
    }
}
