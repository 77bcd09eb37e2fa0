/*
 * Converts a GCO (bellelin) model file into a binary DR file or an OBJ file, or only reports
 * counts and statistics. It first hooks assembly resolution so dependencies can be loaded from
 * embedded resources. ReadCommandLineArgs then fills the static fields that every other method
 * reads, and a license check follows. Main then takes one of three paths: counting, OBJ conversion
 * through GcoDrClr, or a two-stage GCO→XML→binary conversion. The binary path can be followed by
 * an ungroup XML beside the output, or by a zipped ".exp" bundle built from per-reference
 * conversions. MakeUngroupExp reuses ConvertGcoToDrBinary by temporarily swapping the input and
 * output path fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Xml;
using FlexLm1117;
using GcoDrClr;

namespace ManagedZalnoMex {
	/// <summary>
	/// All settings live in static fields. They are written once by ReadCommandLineArgs and read by
	/// the conversion methods; only MakeUngroupExp and ConvertGcoToDrBinary change them later.
	/// </summary>
	class Program {

		/// <summary>
		/// An empty value means no PMI XML is written; the value is handed unchanged to
		/// RunBellelinXmlConversion on both the OBJ and the XML path.
		/// </summary>
		static string m_pmiXmlFilePath = "";

		/// <summary>
		/// Set by LicenseCheck from the scan licenses and passed to XmlStreamToBinaryStream.
		/// Failing to get it does not stop the program.
		/// </summary>
		static bool m_drScanLicense = false;
		static bool m_for_shrinkwrap = false;
		static bool m_obj = false;
		static bool m_setUnits = false;
		static bool m_debug = false;
		static bool m_xmlInMemory = false;
		static bool m_countOnly = false;
		static bool m_keepXmlFile = false;
		static bool m_nodelistgco = false;
		static bool m_makeUnGroupExp = false;
		static string m_objFilePath;
		static string m_binFilePath;
		static string m_leafFilePath;
		static string m_progFilePath;
		static string m_subAssyFilePath;
		static string m_bellelinFilePath;
		/// <summary>
		/// Stays null unless "shrinkwrap_file" is followed by another argument.
		/// </summary>
		static string m_shrinkWrapFile = null;
		/// <summary>
		/// When the value after units_mm/unit_mm fails to parse, TryParse sets this to 0 and
		/// m_setUnits to false. The binary path forwards it as text formatted "0.##", so 25.4
		/// becomes "25.4" and 1.0 becomes "1".
		/// </summary>
		static double m_unitsMm = 1.0;
		/// <summary>
		/// Defaults to 3. "max_version" followed by text that is not a byte (for example "300" or
		/// "x") falls back to 3, and "retain_texture" sets 2; whichever appears later in the
		/// arguments wins.
		/// </summary>
		static byte m_maxWriteVersion = 3;

		/// <summary>
		/// Exit codes: 1 for usage or a failed conversion, 2 for a failed license check, 3 for a
		/// missing input file, and 0 for success. Fewer than two arguments only prints usage.
		/// </summary>
		static int Main (string[] args) {
			// Attached before anything else runs, so later failed loads of dependent assemblies
			// can be satisfied from this assembly's embedded resources.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			if ( args.Length <= 1 ) {
				LogUsage ();
				return 1;
			}

			ReadCommandLineArgs (args);

			WriteHeader ();

			if ( !LicenseCheck () ) {
				return 2;
			}

			// The existence check runs after the license check and uses the path after
			// ConvertLongFilePath may have added the "\\?\" prefix.
			if ( !File.Exists (m_bellelinFilePath) ) {
				return 3;
			}

			// In count-only mode a ".bin" input is read directly as a DR binary. Any other
			// extension is counted by GcoDrClr, which receives the raw argument array.
			if ( m_countOnly ) {
				if ( !m_bellelinFilePath.ToLower ().EndsWith (".bin") ) {
					// The leaf and sub-assembly list files go to the counter only when
					// "nodelistgco" was given.
					string gcoLeafFilePath = m_nodelistgco ? m_leafFilePath : null;
					string gcoSubAssyFilePath = m_nodelistgco ? m_subAssyFilePath : null;

					GcoDrClr.GcoDrClr.CountBellelinTriangles (m_bellelinFilePath, gcoLeafFilePath, gcoSubAssyFilePath, args);
				} else {
					var swCount1 = new Stopwatch ();
					swCount1.Start ();
					GetDrFileStats (m_bellelinFilePath, m_leafFilePath, m_subAssyFilePath);
					Console.WriteLine ("GetDrFileStats 1 : " + (swCount1.ElapsedMilliseconds / 1000.0) + "\n");
				}
			}
			else if ( m_obj ) {
				// Extra options are appended as argument tokens after the base arguments, for
				// example units 25.4 with debug adds "units_mm", "25.4", "debug".
				var additionalArgs = new List<string>();
				if (m_setUnits) {
					additionalArgs.Add("units_mm");
					additionalArgs.Add(m_unitsMm.ToString("0.##"));
				}
				if (m_debug) {
					additionalArgs.Add("debug");
				}
				bool result = ConvertGcoToObj(additionalArgs.ToArray());
				if ( m_objFilePath != null && result && File.Exists (m_objFilePath) ) {
					string title = "OBJ file successfully created";
					// The box is 4 wider than the longer of title and path. For a 40-character
					// path and the 29-character title, maxLength is 44: 44 stars, and text lines
					// padded to 40 inside "* " and " *".
					int maxLength = Math.Max (m_objFilePath.Length, title.Length) + 4;
					Console.WriteLine ("  {0}", "".PadRight (maxLength, '*'));
					Console.WriteLine ("  * {0} *", title.PadRight (maxLength - 4, ' '));
					Console.WriteLine ("  * {0} *", m_objFilePath.PadRight (maxLength - 4, ' '));
					Console.WriteLine ("  {0}", "".PadRight (maxLength, '*'));
					Console.WriteLine (" Time: {0}", DateTime.Now.ToString ("R"));
				}
				Console.WriteLine ("GCO->OBJ returning completion code {0}", result ? 0 : 1);
				return result ? 0 : 1;
			}
			else {
				// Filled by XmlStreamToBinaryStream. The dictionary maps object names to
				// referenced GCO paths; the collection holds several instance names per object
				// name.
				var objNameToGcoPathDict = new Dictionary<string, string> ();
				var objNameInstances = new NameValueCollection ();

				bool result = ConvertGcoToDrBinary (objNameToGcoPathDict, objNameInstances);

				// Statistics are read back from the new binary only when the conversion succeeded
				// and "nodelistgco" was not given.
				if ( result && !m_nodelistgco ) {
					Stopwatch swCount2 = new Stopwatch ();
					swCount2.Start ();
					GetDrFileStats (m_binFilePath, m_leafFilePath, m_subAssyFilePath);
					Console.WriteLine ("GetDrFileStats 2 : " + (swCount2.ElapsedMilliseconds / 1000.0) + "\n");
				}

				if ( m_binFilePath != null && result && File.Exists (m_binFilePath) ) {
					string title = "Digital Reality file successfully created";
					int maxLength = Math.Max (m_binFilePath.Length, title.Length) + 4;
					Console.WriteLine ("  {0}", "".PadRight (maxLength, '*'));
					Console.WriteLine ("  * {0} *", title.PadRight (maxLength - 4, ' '));
					Console.WriteLine ("  * {0} *", m_binFilePath.PadRight (maxLength - 4, ' '));
					Console.WriteLine ("  {0}", "".PadRight (maxLength, '*'));
					Console.WriteLine (" Time: {0}", DateTime.Now.ToString ("R"));
				}

				// With "make_ungroup_exp", each referenced GCO is converted into its own binary
				// and bundled. Otherwise an ungroup.xml is written beside the output that names
				// the ".bin" files. That step writes nothing when no references were collected.
				if ( m_makeUnGroupExp ) {
					Console.WriteLine ();
					Console.WriteLine ($"Found {objNameToGcoPathDict.Keys.Count} 'non-collapsed' GCO file references:");
					foreach ( string key in objNameToGcoPathDict.Keys ) {
						string bellelinFilePath = objNameToGcoPathDict[key];
						Console.WriteLine ($" \"{key}\" -> {bellelinFilePath}");
					}

					MakeUngroupExp (objNameToGcoPathDict, objNameInstances);
				}
				else {
					string ungroupXmlFilepath = Path.Combine (Path.GetDirectoryName (m_binFilePath), "ungroup.xml");
					MakeUngroupXml (ungroupXmlFilepath, objNameToGcoPathDict, objNameInstances, true);
				}

				Console.WriteLine ("GCO->DR returning completion code {0}", result ? 0 : 1);
				return result ? 0 : 1;
			}

			return 0;
		}
		/// <summary>
		/// Tries "GCO_DigitalReality" and then "GCO_XR", stopping at the first checkout that
		/// succeeds. Each successful checkout is checked back in at once, so no seat is held while
		/// converting. The scan licenses are probed the same way but only set m_drScanLicense and
		/// never decide the return value.
		/// </summary>
		static bool LicenseCheck () {
			bool result = false;

			// The license location comes from the THEOREM_LICENSE_FILE environment variable; when
			// it is unset, an empty string is passed.
			FlexLmNetClass flexLmNetClass = new FlexLmNetClass (Environment.GetEnvironmentVariable ("THEOREM_LICENSE_FILE") ?? "");

			string result1 = null, result2 = null;
			foreach ( string licenseName in new[] { "GCO_DigitalReality", "GCO_XR" } ) {
				result = flexLmNetClass.CheckoutLicense (licenseName, 20f, ref result1, ref result2);
				if ( result ) {
					flexLmNetClass.CheckinLicense (licenseName);
					break;
				}
			}

			foreach ( string licenseName in new[] { "DR_SCAN", "SCAN_XR" } ) {
				m_drScanLicense = flexLmNetClass.CheckoutLicense (licenseName, 20f, ref result1, ref result2);
				if ( m_drScanLicense ) {
					flexLmNetClass.CheckinLicense (licenseName);
					break;
				}
			}

			// result2 is a ref output of CheckoutLicense, and after both loops it holds whatever
			// the last checkout call left there.
			if ( !result ) {
				Console.Write (result2);
			}

			return result;
		}

		/// <summary>
		/// Must run after ReadCommandLineArgs. Which lines it prints depends on the mode flags, for
		/// example the DR file line only when neither count-only nor OBJ mode is set.
		/// </summary>
		static void WriteHeader () {
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo (Assembly.GetExecutingAssembly ().Location);
			Console.WriteLine ("  *******************************************************");
			Console.WriteLine ("  * Copyright Contoso Graphics                          *");
			Console.WriteLine ("  * Viewer - Digital Reality CADverter Version {0} *", versionInfo.FileVersion);
			Console.WriteLine ("  *************************************************** ***");
			Console.WriteLine ("");
			Console.WriteLine ("  {0}", DateTime.Now.ToString ("R"));
			Console.WriteLine ("");
			Console.WriteLine ("  Input");
			Console.WriteLine ("   GCO File:  {0}", m_bellelinFilePath);
			if ( !m_countOnly && !m_obj ) {
				Console.WriteLine ("   DR File:  {0}", m_binFilePath);
			}
			if ( !m_countOnly && m_obj ) {
				Console.WriteLine ("   OBJ File: {0}", m_objFilePath);
			}
			if ( m_leafFilePath != null ) {
				Console.WriteLine ("   Leaf node File: {0}", m_leafFilePath);
			}
			if ( m_subAssyFilePath != null ) {
				Console.WriteLine ("   Sub-assy node File: {0}", m_subAssyFilePath);
			}
			if ( m_progFilePath != null ) {
				Console.WriteLine ("   Progress File: {0}", m_progFilePath);
			}
			if ( m_keepXmlFile ) {
				Console.WriteLine ("   Keep Xml File: True");
			}
			if ( m_setUnits ) {
				Console.WriteLine ("   Units in mm:   {0}", m_unitsMm);
			}
			if ( m_xmlInMemory ) {
				Console.WriteLine ("   XML Memory mode:   True");
			}
			if ( m_debug ) {
				Console.WriteLine ("   Debug: True");
			}
			if ( m_makeUnGroupExp ) {
				Console.WriteLine ("   Make Ungroup Exp: True");
			}
			if ( m_for_shrinkwrap ) {
				Console.WriteLine ("   For Shrinkwrap: True");
			}
			if ( m_shrinkWrapFile != null ) {
				Console.WriteLine ("   Shrinkwrap File: {0}", m_shrinkWrapFile);
			}
			Console.WriteLine ();
			if ( !string.IsNullOrEmpty (m_pmiXmlFilePath) ) {
				Console.WriteLine ("   Write PMI to XML: {0}", m_pmiXmlFilePath);
			}
		}

		/// <summary>
		/// The flag keywords are matched exactly and case-sensitively through Contains, while the
		/// loop lowercases each argument, so "OBJ" is ignored but "UNITS_MM" works. Values that
		/// follow an option are not skipped, so a value equal to a keyword is also processed as
		/// that keyword.
		/// </summary>
		static void ReadCommandLineArgs (string[] args) {
			m_obj = args.Contains ("obj");
			m_debug = args.Contains ("debug");
			m_countOnly = args.Contains ("count_only");
			m_keepXmlFile = args.Contains ("keep_xml");
			m_nodelistgco = args.Contains ("nodelistgco");
			m_makeUnGroupExp = args.Contains ("make_ungroup_exp");

			// The first argument is always the input path.
			m_bellelinFilePath = args[0];
			for ( int i = 0; i < args.Length; ++i ) {
				var thisArg = args[i].ToLower ();
				if ( thisArg == "leafnode_file" && i + 1 < args.Length ) {
					m_leafFilePath = args[i + 1];
					continue;
				}
				if ( thisArg == "subassynode_file" && i + 1 < args.Length ) {
					m_subAssyFilePath = args[i + 1];
				}
				else if ( thisArg == "progress_file" && i + 1 < args.Length ) {
					m_progFilePath = args[i + 1];
				}
				else if ( thisArg == "max_version" && i + 1 < args.Length ) {
					if ( !byte.TryParse (args[i + 1], out m_maxWriteVersion ) ) {
						m_maxWriteVersion = 3;
					}
				}
				else if ( thisArg == "retain_texture" ) {
					m_maxWriteVersion = 2;
				}
				else if ( thisArg == "unit_mm" && i + 1 < args.Length ) {
					// "unit_mm" and "units_mm" are accepted as equivalent spellings.
					m_setUnits = double.TryParse (args[i + 1], out m_unitsMm);
				}
				else if ( thisArg == "units_mm" && i + 1 < args.Length ) {
					m_setUnits = double.TryParse (args[i + 1], out m_unitsMm);
				}
				else if ( thisArg == "scaling_off" ) {
					// Applied to GcoDrClr's own state during parsing, before the license check or
					// any conversion runs.
					GcoDrClr.GcoDrClr.SetSmallScale (false);
				}
				else if ( thisArg == "for_shrinkwrap" ) {
					m_for_shrinkwrap = true;
				}
				else if ( thisArg == "shrinkwrap_file" ) {
					// With no following argument the option is ignored and the field stays null.
					if ( args.Length > i + 1 ) {
						m_shrinkWrapFile = args[i + 1];
					}
				} else if (thisArg == "pmi_xml_file") {
					if (args.Length > i + 1) {
						m_pmiXmlFilePath = args[i + 1];
					}
					else {
						// With no following argument the PMI file is derived from the input path;
						// "a.bellelin" becomes "a_bellelin.xml".
						m_pmiXmlFilePath = m_bellelinFilePath.Replace (".bellelin", "_bellelin.xml");
					}
				}
			}
			// The second argument is taken as the output path unless it is one of these option
			// keywords, which allows the "[bellelinFilePath] [otherOptions]" form. Options not listed
			// here (for example "obj" or "debug") in second position would be taken as an output
			// path.
			if ( args.Length >= 2
				&& args[1] != "count_only"
				&& args[1] != "progress_file"
				&& args[1] != "leafnode_file"
				&& args[1] != "keep_xml"
				&& args[1] != "collapse_assy"
				&& args[1] != "explode_assy"
				&& args[1] != "no_ditto"
				&& args[1] != "nodelistgco"
				&& args[1] != "xmlInMemory"
			) {
				// Outside OBJ mode a non-".bin" extension is replaced, so "out\model.dat" becomes
				// "out\model.bin".
				m_binFilePath = args[1];
				if ( !m_obj && Path.GetExtension (m_binFilePath).ToLower () != ".bin" ) {
					m_binFilePath = Path.Combine (Path.GetDirectoryName (m_binFilePath), Path.GetFileNameWithoutExtension (m_binFilePath) + ".bin");
				}
			}

			// In OBJ mode the second argument moves to the OBJ path and the binary path is
			// cleared, so "out\model.bin" becomes "out\model.obj". If the second argument was a
			// listed keyword, both paths stay null.
			if ( m_binFilePath != null && m_obj ) {  //make sure m_obj worked
				m_objFilePath = m_binFilePath;
				m_binFilePath = null;
				if ( m_obj && Path.GetExtension (m_objFilePath).ToLower () != ".obj" ) {
					m_objFilePath = Path.Combine (Path.GetDirectoryName (m_objFilePath), Path.GetFileNameWithoutExtension (m_objFilePath) + ".obj");
				}
			}

			//Fix any paths that are "too long"
			ConvertLongFilePath (ref m_bellelinFilePath);
			// The paths are prefixed only after every derived path (the .bin/.obj renames and the
			// PMI default) has been built, so derived paths are covered too.
			ConvertLongFilePath (ref m_binFilePath);
			ConvertLongFilePath (ref m_objFilePath);
			ConvertLongFilePath (ref m_progFilePath);
			ConvertLongFilePath (ref m_pmiXmlFilePath);
			ConvertLongFilePath (ref m_leafFilePath);
			ConvertLongFilePath (ref m_subAssyFilePath);
		}

		/// <summary>
		/// Printed when fewer than two arguments are given.
		/// </summary>
		static void LogUsage () {
			Console.WriteLine ("Arguments required:");
			Console.WriteLine ("  [bellelinFilePath] [binFilePath] [otherOptions]");
			Console.WriteLine ("or");
			Console.WriteLine ("  [bellelinFilePath] [otherOptions]");
			Console.WriteLine ("Where [otherOptions] can currently be any combination of the following:");
			Console.WriteLine ("  unit_mm");
			Console.WriteLine ("  keep_xml");
			Console.WriteLine ("  count_only");
			Console.WriteLine ("  nodelistgco");
			Console.WriteLine ("  for_shrinkwrap");
			Console.WriteLine ("  make_ungroup_exp");
			Console.WriteLine ("  progress_file    [progFilePath]");
			Console.WriteLine ("  pmi_xml_file     [pmiXmlFilePath]");
			Console.WriteLine ("  leafnode_file    [supplyFilepathHere]");
			Console.WriteLine ("  subassynode_file [supplyFilepathHere]");
			Console.WriteLine ("  shrinkwrap_file  [shrinkwrapFilePath]");
		}

		/// <summary>
		/// Strings longer than 259 characters get the Windows extended-length prefix, so a
		/// 300-character "C:\..." becomes "\\?\C:\...". Shorter, already prefixed, null or empty
		/// paths are left as they are.
		/// </summary>
		static void ConvertLongFilePath (ref string filePath) {
			if ( string.IsNullOrEmpty (filePath) ) {
				return;
			}
			if ( !filePath.StartsWith (@"\\?\") && filePath.Count () > 259 ) {
				filePath = @"\\?\" + filePath;
			}
		}

		/// <summary>
		/// Resolves a failed load by looking up a byte array in
		/// "&lt;namespace&gt;.Properties.Resources" and loading it with Assembly.Load. Returning
		/// null lets the runtime treat the load as failed as usual.
		/// </summary>
		static Assembly CurrentDomain_AssemblyResolve (object sender, ResolveEventArgs args) {
			//make sure any needed dlls are specified in this dll's "Embedded Resources"
			//and give each one a Name that matches what would be loaded
			//Example: "System.ComponentModel.DataAnnotations"
			var className = System.Reflection.MethodBase.GetCurrentMethod ().DeclaringType.Namespace;
			var dllName = args.Name.Contains (',') ? args.Name.Substring (0, args.Name.IndexOf (',')) : args.Name.Replace (".dll", "");
			dllName = dllName.Replace (".", "_");
			// Names ending in "_resources" (satellite resource assemblies) are declined without a
			// lookup.
			if ( dllName.EndsWith ("_resources") ) {
				return null;
			}
			ResourceManager rm = new ResourceManager (className + ".Properties.Resources", Assembly.GetExecutingAssembly ());

			byte[] bytes = (byte[])rm.GetObject (dllName);
			if ( bytes == null ) {
				return null;
			}
			return Assembly.Load (bytes);
		}

		/// <summary>
		/// Opens the binary once and disposes the reader at the end. Each non-null list file is
		/// deleted first and then reopened in append mode once per node, so it ends up holding the
		/// ':'-separated instance paths of every node in turn. Counts for a null list path stay 0
		/// and are not printed.
		/// </summary>
		public static void GetDrFileStats (string binFilePath, string leafFilePath, string subAssyFilePath) {
			using ( DrBinaryReader reader = new DrBinaryReader (binFilePath) ) {
				int leafNodeInstanceCount = 0;
				int leafNodeCount = 0;
				if ( leafFilePath != null ) {
					if ( File.Exists (leafFilePath) ) {
						File.Delete (leafFilePath);
					}
					List<string> leafNodes = reader.GetLeafNodes ();
					Console.WriteLine ("  Found {0} leaf nodes", leafNodes.Count);
					leafNodeCount = leafNodes.Count;
					foreach ( string leafNode in leafNodes ) {
						Console.WriteLine ("  LeafNode: {0}", leafNode);
						var instancePaths = reader.GetPaths (leafNode, ':');
						Console.WriteLine ("   Found {0} instance paths for {1}:", instancePaths.Count, leafNode);
						using ( var stream = new FileStream (leafFilePath, FileMode.Append, FileAccess.Write, FileShare.Read) ) {
							using ( var sw = new StreamWriter (stream) ) {
								foreach ( var instancePath in instancePaths ) {
									sw.WriteLine (instancePath);
									Console.WriteLine ("  " + instancePath);
									leafNodeInstanceCount += 1;
								}
								sw.Flush ();
							}
						}
					}
				}
				int assyNodeCount = 0;
				int assyNodeInstanceCount = 0;
				if ( subAssyFilePath != null ) {
					if ( File.Exists (subAssyFilePath) ) {
						File.Delete (subAssyFilePath);
					}
					List<string> subAssyNodes = reader.GetSubAssyNodes ();
					Console.WriteLine ("  Found {0} sub assembly nodes", subAssyNodes.Count);
					assyNodeCount = subAssyNodes.Count;
					foreach ( string subAssyNode in subAssyNodes ) {
						Console.WriteLine ("  SubAssy: {0}", subAssyNode);
						var instancePaths = reader.GetPaths (subAssyNode, ':');
						Console.WriteLine ("   Found {0} instance paths for {1}:", instancePaths.Count, subAssyNode);
						using ( var stream = new FileStream (subAssyFilePath, FileMode.Append, FileAccess.Write, FileShare.Read) ) {
							using ( var sw = new StreamWriter (stream) ) {
								foreach ( var instancePath in instancePaths ) {
									sw.WriteLine (instancePath);
									Console.WriteLine ("  " + instancePath);
									assyNodeInstanceCount += 1;
								}
								sw.Flush ();
							}
						}
					}
				}
				Console.WriteLine ();
				Console.WriteLine ("  Stats for Digital Reality file");
				// If GetUnits fails, units stays 0 and is still passed to CalculateExtents.
				float units = 0;
				if ( reader.GetUnits (ref units) ) {
					Console.WriteLine ("    Units: {0:0.####}mm", units);
				}
				// Minimums are seeded with float.MaxValue and maximums with float.MinValue, so any
				// real coordinate replaces them under a running min/max. The center is min + (max
				// − min)/2, so x from 2 to 10 gives 6 and a box width of 8.
				List<float> extents = new List<float> {
					float.MaxValue, float.MaxValue, float.MaxValue,
					float.MinValue, float.MinValue, float.MinValue
				};
				reader.CalculateExtents (ref units, ref extents);
				float bbMinX = extents [0];
				float bbMinY = extents [1];
				float bbMinZ = extents [2];
				float bbMaxX = extents [3];
				float bbMaxY = extents [4];
				float bbMaxZ = extents [5];
				Console.WriteLine ("    Extents:");
				Console.WriteLine ("      Min:     [{0:0.####}, {1:0.####}, {2:0.####}]",
					bbMinX,
					bbMinY,
					bbMinZ
				);
				Console.WriteLine ("      Center:  [{0:0.####}, {1:0.####}, {2:0.####}]",
					bbMinX + ((bbMaxX - bbMinX) / 2),
					bbMinY + ((bbMaxY - bbMinY) / 2),
					bbMinZ + ((bbMaxZ - bbMinZ) / 2)
				);
				Console.WriteLine ("      Max:     [{0:0.####}, {1:0.####}, {2:0.####}]",
					bbMaxX,
					bbMaxY,
					bbMaxZ
				);
				Console.WriteLine ("    Bounding Box: [{0:0.####}, {1:0.####}, {2:0.####}]",
					bbMaxX - bbMinX,
					bbMaxY - bbMinY,
					bbMaxZ - bbMinZ
				);

				int triCountReal = 0;
				int vertCountReal = 0;
				int triCountFull = 0;
				int vertCountFull = 0;
				// The argument order is triangle real, triangle full, vertex real, vertex full,
				// which differs from the order in which they are printed.
				reader.GetCounts (ref triCountReal, ref triCountFull, ref vertCountReal, ref vertCountFull);
				Console.WriteLine ("    Vertex Count:");
				Console.WriteLine ("      Sum of Vertices:     {0}", vertCountReal);
				Console.WriteLine ("      Including Instances: {0}", vertCountFull);
				Console.WriteLine ("    Triangle Count:");
				Console.WriteLine ("      Sum of Triangles:    {0}", triCountReal);
				Console.WriteLine ("      Including Instances: {0}", triCountFull);

				if ( leafFilePath != null ) {
					Console.WriteLine ("    Leaf nodes:");
					Console.WriteLine ("      Count:               {0}", leafNodeCount);
					Console.WriteLine ("      Including Instances: {0}", leafNodeInstanceCount);
				}
				if ( subAssyFilePath != null ) {
					Console.WriteLine ("    Sub Assemblies:");
					Console.WriteLine ("      Count:               {0}", assyNodeCount);
					Console.WriteLine ("      Including Instances: {0}", assyNodeInstanceCount);
				}
			}
		}

		/// <summary>
		/// Returns false without creating a file when there are no references. Each key writes one
		/// Object element per instance name, and the file attribute holds only the file name. With
		/// setPathtoBinExt, "C:\parts\bolt.gco" becomes "bolt.bin". A key missing from
		/// objNameInstances makes GetValues return null, so the loop throws and the catch reports
		/// it and returns false.
		/// </summary>
		public static bool MakeUngroupXml (string ungroupXmlFilepath, Dictionary<string, string> objNameToGcoPathDict, NameValueCollection objNameInstances, bool setPathtoBinExt) {
			bool result = false;

			//"Ungroup.xml" data
			//- each <Object> is assumed to collapse an "internal GCO reference" (only one instance is put in the xml)
			//- there's a max of one instance for each "GCO reference" (name="") that's found in <!-- BEGIN name -->
			if ( objNameToGcoPathDict.Keys.Count > 0 ) {
				try {
					var settings = new XmlWriterSettings ();
					settings.Encoding = System.Text.Encoding.UTF8;
					settings.Indent = true;
					settings.IndentChars = "\t";
					settings.NewLineChars = "\r\n";
					settings.NewLineHandling = NewLineHandling.Replace;
					settings.NewLineOnAttributes = false;
					settings.OmitXmlDeclaration = false;
					settings.WriteEndDocumentOnClose = true;
					settings.CloseOutput = false; //set this to TRUE to also Close() the file automatically

					using ( FileStream fs = new FileStream (ungroupXmlFilepath, FileMode.Create, FileAccess.Write, FileShare.Read) ) {
						using ( XmlWriter xmlWriter = XmlWriter.Create (fs, settings) ) {

							XmlDocument xDoc = new XmlDocument ();

							XmlElement root = xDoc.CreateElement ("AlternateGeometry");
							xDoc.AppendChild (root);

							// All elements are built in an XmlDocument in memory, and Save then
							// streams the document through the configured writer into the file.
							foreach ( string key in objNameToGcoPathDict.Keys ) {
								var gcoPath = objNameToGcoPathDict[key];
								if ( setPathtoBinExt ) {
									gcoPath = Path.Combine (Path.GetDirectoryName (gcoPath), Path.GetFileNameWithoutExtension (gcoPath) + ".bin");
								}

								var objInstances = objNameInstances.GetValues (key);
								foreach ( var objInstance in objInstances ) {
									XmlElement entry = xDoc.CreateElement ("Object");
									root.AppendChild (entry);

									XmlAttribute attrName = xDoc.CreateAttribute ("name");
									attrName.Value = objInstance;
									entry.Attributes.Append (attrName);
									XmlAttribute attrFile = xDoc.CreateAttribute ("file");
									attrFile.Value = Path.GetFileName (gcoPath);
									entry.Attributes.Append (attrFile);
								}
							}

							xDoc.Save (xmlWriter);

							fs.Flush ();
						}
					}

					Console.WriteLine ("Created 'Ungroup' experience xml file: {0}", ungroupXmlFilepath);

					result = true;
				} catch ( Exception ex ) {
					Console.WriteLine ("Failed to create 'Ungroup' experience xml file:");
					PrintError (ex);
				}
			}

			return result;
		}

		/// <summary>
		/// Builds "Ungroup.exp" beside the main binary. Work files go into a new GUID-named folder,
		/// whose base is the binary's folder, or TS_XR_TEMP_DIR if that folder exists, or the
		/// roaming AppData folder when the base is blank. Each referenced GCO is converted
		/// separately, and then the ungroup XML and the binaries are zipped into the bundle. The
		/// folder is removed afterwards.
		/// </summary>
		public static void MakeUngroupExp (Dictionary<string, string> objNameToGcoPathDict, NameValueCollection objNameInstances) {
			//build "real" path
			string ungroupExpFilepath = Path.Combine (Path.GetDirectoryName (m_binFilePath), "Ungroup.exp");
			Dictionary<string, string> objNameToDrBinPathDict = new Dictionary<string, string> ();

			//build a temporary directory for the converted files

			string baseTempDir = Path.GetDirectoryName (ungroupExpFilepath);
			string xrTempDirEnvVar = Environment.GetEnvironmentVariable ("TS_XR_TEMP_DIR") ?? "";
			if ( xrTempDirEnvVar != "" ) {
				if ( Directory.Exists (xrTempDirEnvVar) ) {
					baseTempDir = xrTempDirEnvVar;
				}
			}

			if ( string.IsNullOrWhiteSpace (baseTempDir) ) {
				var applicationDataDir = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
				if ( !string.IsNullOrWhiteSpace (applicationDataDir) ) {
					if ( Directory.Exists (applicationDataDir) ) {
						baseTempDir = applicationDataDir;
					}
				}
			}

			var unGroupExpTempDir = Path.Combine (baseTempDir,
				"Contoso Graphics", "zalnomex", Guid.NewGuid ().ToString ("N"));

			if ( !Directory.Exists (unGroupExpTempDir) ) {
				Directory.CreateDirectory (unGroupExpTempDir);
			}
			foreach ( string key in objNameToGcoPathDict.Keys ) {
				var gcoPath = objNameToGcoPathDict[key];

				//make the ".bin" file
				var binPath = Path.Combine (unGroupExpTempDir, Path.GetFileNameWithoutExtension (gcoPath) + ".bin");

				if ( m_progFilePath != null ) {
					Path.Combine (Path.GetDirectoryName (m_progFilePath), Path.GetFileNameWithoutExtension (gcoPath) + "_PROG.txt");
				}

				Console.WriteLine ();
				Console.WriteLine ("#######################");
				Console.WriteLine ("Converting '{0}' to BINARY", Path.GetFileName (gcoPath));
				// The conversion reads its paths from the static fields, so they are swapped to
				// the referenced GCO and the temporary binary and restored right after. Passing
				// null collections means nested references are not collected.
				string inPath = m_bellelinFilePath, outPath = m_binFilePath;
				m_bellelinFilePath = gcoPath; m_binFilePath = binPath;
				bool converted = ConvertGcoToDrBinary (null, null);
				m_bellelinFilePath = inPath; m_binFilePath = outPath;
				if ( converted ) {
					GetDrFileStats (binPath, null, null);
				}
				// With keep_xml, ConvertGcoToDrBinary copies its XML beside the binary under the
				// binary's base name. That name equals the GCO's base name here, so the copy is
				// looked for in the temp folder and copied next to the bundle.
				if ( m_keepXmlFile ) {
					var xmlPath = Path.Combine (unGroupExpTempDir, Path.GetFileNameWithoutExtension (gcoPath) + ".xml");
					if ( File.Exists (xmlPath) ) {
						var realXmlPath = Path.Combine (Path.GetDirectoryName (ungroupExpFilepath), Path.GetFileNameWithoutExtension (gcoPath) + ".xml");
						File.Copy (xmlPath, realXmlPath, true);
					}
				}

				// This is printed whether or not the conversion succeeded; only the existence
				// check below decides what goes into the bundle.
				Console.WriteLine ("Created BINARY file: '{0}'", Path.GetFileName (binPath));
				Console.WriteLine ("#######################");

				//do an additonal check
				if ( File.Exists (binPath) ) {
					objNameToDrBinPathDict.Add (key, binPath);
				}
			}

			if ( objNameToDrBinPathDict.Keys.Count > 0 ) {  //make the UNGROUP.EXP function as well
				// The ungroup XML is written in the temp folder under the name "Ungroup.exp" and
				// stored in the zip as "ungroup.xml". setPathtoBinExt is false because these paths
				// already end in ".bin".
				var ungroupXmlFilepath = Path.Combine (unGroupExpTempDir, "Ungroup.exp");
				try {
					MakeUngroupXml (ungroupXmlFilepath, objNameToDrBinPathDict, objNameInstances, false);

					using ( FileStream unGroupExpStream = new FileStream (ungroupExpFilepath, FileMode.Create, FileAccess.Write, FileShare.Read) ) {
						// Disposing the archive writes the zip directory, so the bundle is
						// complete only after this using block ends.
						using ( ZipArchive zip = new ZipArchive (unGroupExpStream, ZipArchiveMode.Create) ) {
							zip.CreateEntryFromFile (ungroupXmlFilepath, "ungroup.xml", CompressionLevel.Optimal);

							foreach ( string key in objNameToDrBinPathDict.Keys ) {
								var dsdPath = objNameToDrBinPathDict[key];
								zip.CreateEntryFromFile (dsdPath, Path.GetFileName (dsdPath), CompressionLevel.Optimal);
							}
						}
					}
					Console.WriteLine ();
					Console.WriteLine ("Created 'Ungroup' experience file");
					Console.WriteLine ("    " + ungroupExpFilepath);

					//remove the temp files
					List<string> files = new List<string> (1 + objNameToDrBinPathDict.Keys.Count) {
						ungroupXmlFilepath
					};
					files.AddRange (objNameToDrBinPathDict.Values);

					// Each file gets up to 10 delete attempts with a one-second pause after each
					// failure, which adds up to about 10 seconds for a file that stays locked.
					foreach ( var filename in files ) {
						int maxAttempts = 10, attempt = 0;
						bool deleted = !File.Exists (filename);
						while ( !deleted && attempt < maxAttempts ) {
							try {
								File.Delete (filename);
								deleted = true;
							} catch ( Exception ex ) {
								PrintError (ex);
								Thread.Sleep (1000);
								attempt++;
							}
						}
						if ( !deleted ) {
							Console.WriteLine ("Failed to delete {0}", filename);
						}
					}

					//lastly, delete the Temp directory used
					Directory.Delete (unGroupExpTempDir, true);
					Console.WriteLine ("Cleared temporary data");
				} catch ( Exception ex ) {
					Console.WriteLine ("Failed to create 'Ungroup' experience file:");
					PrintError (ex);
					// After any failure while building the bundle, the whole temp folder is
					// removed, including the converted binaries.
					Directory.Delete (unGroupExpTempDir, true);
				}
			}
		}

		/// <summary>
		/// Builds an argv-like array with the executable path first, for example [exe, in.gco,
		/// out.obj, "obj", "units_mm", "25.4"]. The root name is the literal "NULL" and no leaf or
		/// sub-assembly files are passed. Success needs both a true result and the OBJ file
		/// existing on disk.
		/// </summary>
		static bool ConvertGcoToObj (string[] optionalArgs) {
			//setup arguments
			var executingPath = System.Reflection.Assembly.GetEntryAssembly ().Location;
			var baseArgs = new string[] { executingPath, m_bellelinFilePath, m_objFilePath, "obj" };
			if ( optionalArgs != null && optionalArgs.Count () > 0 ) {
				baseArgs = baseArgs.Concat (optionalArgs).ToArray ();
			}

			//call conversion
			return GcoDrClr.GcoDrClr.RunBellelinXmlConversion (m_bellelinFilePath, m_objFilePath, "NULL", null, null, baseArgs, m_pmiXmlFilePath) && File.Exists (m_objFilePath);
		}

		/// <summary>
		/// Same call as the OBJ path but writing XML. A null root name is sent as the literal
		/// string "NULL", and the leaf and sub-assembly list paths are forwarded.
		/// </summary>
		static bool ConvertGcoToXml (string xmlFilePath, string rootName, string[] optionalArgs) {
			//setup arguments
			var executingPath = System.Reflection.Assembly.GetEntryAssembly ().Location;
			var baseArgs = new string[] { executingPath, m_bellelinFilePath, xmlFilePath };
			if ( optionalArgs != null && optionalArgs.Count () > 0 ) {
				baseArgs = baseArgs.Concat (optionalArgs).ToArray ();
			}
			if ( rootName == null ) {
				rootName = "NULL";
			}

			//call conversion
			return GcoDrClr.GcoDrClr.RunBellelinXmlConversion (m_bellelinFilePath, xmlFilePath, rootName, m_leafFilePath, m_subAssyFilePath, baseArgs, m_pmiXmlFilePath) && File.Exists (xmlFilePath);
		}

		/// <summary>
		/// Works in two stages. GCO→XML writes a file whose path is held in intermediateDir, and
		/// then XmlStreamToBinaryStream turns that XML into m_binFilePath. Returns false when stage
		/// one fails or any exception is caught. Returns true only when the binary write reports
		/// success.
		/// </summary>
		static bool ConvertGcoToDrBinary (Dictionary<string, string> objNameToGcoPathDict, NameValueCollection objNameInstances) {
			bool result = false;

			string tempDir = Path.GetDirectoryName (m_binFilePath);  //we assume the output dir exists (or gets created somehow)
			string xrTempDirEnvVar = Environment.GetEnvironmentVariable ("TS_XR_TEMP_DIR") ?? "";
			if ( xrTempDirEnvVar != "" ) {
				if ( Directory.Exists (xrTempDirEnvVar) ) {
					tempDir = xrTempDirEnvVar;
				}
			}

			// A bare output name such as "model.bin" has an empty directory, so the temp base
			// falls back to the roaming AppData folder.
			if ( string.IsNullOrWhiteSpace (tempDir) ) {
				var applicationDataDir = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
				if ( !string.IsNullOrWhiteSpace (applicationDataDir) ) {
					tempDir = applicationDataDir;
				}
			}

			var wrsTempDir = Path.Combine (tempDir, "Contoso Graphics", "zalnomex");
			// CreateDirectory does nothing when the folder already exists. The intermediate file
			// is a GUID-named file without an extension inside it.
			Directory.CreateDirectory (wrsTempDir);
			var intermediateDir = Path.Combine (wrsTempDir, Guid.NewGuid ().ToString ("N"));

			bool createFiles = true;
			//first write an intermediate, then another
			if ( Path.GetExtension (m_bellelinFilePath).ToLower () == ".xml" ) {
				createFiles = false;
				m_keepXmlFile = true;
				intermediateDir = m_bellelinFilePath;
				Console.WriteLine ("  Input is an XML file");
			}

			try {
				var swConvert = new Stopwatch ();
				if ( createFiles ) {
					List<string> args = new List<string> ();

					//Write the prog file
					if ( m_progFilePath != null ) {
						args.Add ("progress_file");
						args.Add (m_progFilePath);
						try {
							string progFilePathDir = Path.GetDirectoryName (m_progFilePath);
							if ( !Directory.Exists (progFilePathDir) ) {
								Directory.CreateDirectory (progFilePathDir);
							}
						} catch ( Exception ex ) {
							PrintError (ex);
						}
					}

					// Units are always passed on this path, 1 when none were given. The OBJ path
					// adds them only when m_setUnits is true.
					args.Add ("units_mm");
					args.Add (m_unitsMm.ToString ("0.##"));


					if ( m_debug ) {
						args.Add ("debug");
					}
					if ( m_for_shrinkwrap ) {
						args.Add ("for_shrinkwrap");
					}
					if ( m_shrinkWrapFile != null ) {
						args.Add ("shrinkwrap_file");
						args.Add (m_shrinkWrapFile);
					}
					string headerName = Path.GetFileNameWithoutExtension (m_bellelinFilePath);
					swConvert.Start ();
					// The root name is the input's base name, so "C:\a\engine.gco" gives "engine".
					if ( !ConvertGcoToXml (intermediateDir, headerName, args.ToArray ()) ) {
						Console.WriteLine ("  Failed to create intermediate files");
						return false;
					}
					Console.WriteLine ("ConvertGcoToXml : " + (swConvert.ElapsedMilliseconds / 1000.0) + "\n");
				}

				bool successfulWrite = false;
				if ( File.Exists (intermediateDir) ) {
					string[] assyDirs = { Path.GetDirectoryName (m_bellelinFilePath), Path.GetDirectoryName (intermediateDir) };
					string assyName = Path.GetFileNameWithoutExtension (m_bellelinFilePath);
					// Quotes and ampersands are replaced, so "A&B's" becomes "A_B_s".
					assyName = assyName.Replace ("'", "_").Replace ("&", "_");
					// Start resumes the same stopwatch without resetting it, so the figure printed
					// next includes the time of the first stage.
					swConvert.Start ();
					using ( FileStream xmlStream = new FileStream (intermediateDir, FileMode.Open, FileAccess.Read, FileShare.Read) ) {
						using ( FileStream binaryStream = new FileStream (m_binFilePath, FileMode.Create, FileAccess.Write, FileShare.Read) ) {
							// The collections are passed by ref and may be null when called from
							// MakeUngroupExp.
							successfulWrite = WriteDrBinary.XmlStreamToBinaryStream (intermediateDir, xmlStream, assyDirs, binaryStream, m_maxWriteVersion, m_drScanLicense, assyName, ref objNameToGcoPathDict, ref objNameInstances);
						}
					}
					Console.WriteLine ("XmlStreamToBinaryStream : " + (swConvert.ElapsedMilliseconds / 1000.0) + "\n");
					if ( successfulWrite ) {
						result = true;
					}

					// A generated XML is deleted unless it is kept. A kept XML is copied as
					// "<binary name>.xml" beside the binary, and a generated one is then removed;
					// an input XML is never deleted.
					if ( createFiles && !m_keepXmlFile && File.Exists (intermediateDir) ) {
						File.Delete (intermediateDir);
					}
					if ( m_keepXmlFile && File.Exists (intermediateDir) ) {
						var destinationFile = Path.Combine (Path.GetDirectoryName(m_binFilePath), Path.GetFileNameWithoutExtension (m_binFilePath) + ".xml");
						if ( destinationFile != intermediateDir ) {
							File.Copy (intermediateDir, destinationFile, true);
							if ( createFiles ) {
								File.Delete (intermediateDir);
							}
						}
					}
				}

			} catch ( Exception ex ) {
				PrintError (ex);
				// On failure the generated intermediate file is deleted, but an XML input, which
				// is its own intermediate, is left in place.
				if ( m_bellelinFilePath != intermediateDir ) {
					File.Delete (intermediateDir);
				}
				return false;
			}
			return result;
		}

		/// <summary>
		/// Only the exception message is printed, without its type or stack trace.
		/// </summary>
		static void PrintError (Exception ex) {
			Console.WriteLine (ex.Message);
		}
	}
}
