/*
 * Builds the sorted list of output format names offered for conversion. FBX, GLTF, SVG, OBJ, STL
 * and ARR variants are always listed; the rest are added only when their detection helper returns
 * true, and each viewer-based format also needs its own command script under the install's bin
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraroTra.Logic
{
	public static partial class FileConversionHelper
	{
		public static string[] GetOutputsWithSoftware()
		{
			var ret = new List<string>();

			if (GetVREDProInstallationAndAssetManager())
			{
				ret.AddRange(new[] { "VRED", "VRED_AO", "VRED_Passthrough"});
			}

            string mayaInstallDir;
			string mayaLicenseServer;
			if (GetLatestAutodeskMayaInstallDirFromRegistry(out mayaInstallDir, out mayaLicenseServer))
			{
				ret.Add("MAYA");
			}

            string aliasInstallDir;
			string aliasLicenseServer;
			if (GetLatestAutodeskAliasInstallDirFromRegistry(out aliasInstallDir, out aliasLicenseServer))
			{
				ret.Add("ALIAS");
			}

			ret.AddRange(new[] { "FBX_DEFAULT", "FBX_UNREAL", "FBX_QUADS" });

			string unityAssetBundlerDir = null;
			if (GetUnityExeAndUnityAssetBundler(ref unityAssetBundlerDir))
			{
				ret.Add("UnityAssetBundle");
			}

			ret.AddRange(new[] { "GLTF" , "SVG", "OBJ" , "OBJ_QUADS" , "STL", "ARR" });

			// tsInst is shared by ref across all five viewer lookups, so each lookup starts with
			// the value the previous one left; the null test keeps Path.Combine from throwing.
			string tsInst = null;

			if (GetTsInstValueForTranslationFromRegistry("TS_VIEWER_JT", ref tsInst) && tsInst != null && File.Exists(Path.Combine(tsInst, "bin", "bellelin_jt.cmd")))
			{
				ret.Add("JT");
			}

			if (GetTsInstValueForTranslationFromRegistry("TS_VIEWER_CREOVIEW", ref tsInst) && tsInst != null && File.Exists(Path.Combine(tsInst, "bin", "bellelin_pv.cmd")))
			{
				ret.Add("CreoView");
			}

			if (GetTsInstValueForTranslationFromRegistry("TS_VIEWER_3DPDF", ref tsInst) && tsInst != null && File.Exists(Path.Combine(tsInst, "bin", "bellelin_3dpdf.cmd")))
			{
				ret.Add("3DPDF");
			}

			if (GetTsInstValueForTranslationFromRegistry("TS_VIEWER_STEP", ref tsInst) && tsInst != null && File.Exists(Path.Combine(tsInst, "bin", "bellelin_step.cmd")))
			{
				ret.Add("STEP");
			}

			if (GetTsInstValueForTranslationFromRegistry("TS_TVP_BELLELIN_USDA", ref tsInst) && tsInst != null && File.Exists(Path.Combine(tsInst, "bin", "bellelin_alt.cmd")))
			{
				ret.Add("USD");
			}

			// Sorting with the default string comparer makes the order independent of detection
			// order, for example "3DPDF" lands before "ALIAS".
			ret.Sort();
			return ret.ToArray();
		}
	}
}
