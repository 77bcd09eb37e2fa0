/*
 * Lists item IDs kept as per-ID subfolders under the folder named by the "DataDir" app setting
 * (VRData, ExperienceData and ExternalSceneData), and returns a model's PNG thumbnail as Base64.
 * Every ID taken from a folder name, or passed in, goes through ShowGuidInDFormat, so GUID names
 * come out hyphenated and lowercase and any other name passes through unchanged. IsValueInRange is
 * a standalone static helper that clamps a number into a range.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Text;
using System.Configuration;

namespace DraroTra.Logic
{
	public partial class VRData
	{
		// The encoding to use
		private Encoding _encoding;

		public VRData(Encoding encoding)
		{
			_encoding = encoding;
		}

		/// <summary>
		/// All three strings must parse as floats, or it returns false and leaves output untouched.
		/// For example, input "12" with min "0" and max "10" gives output "10" and true.
		/// </summary>
		public static bool IsValueInRange(string input, string min, string max, ref string output)
		{
			float entered;

			if (float.TryParse(input, out entered))
			{
				float minFloat;
				float maxFloat;

				if (!float.TryParse(min, out minFloat))
				{
					return false;
				}

				if (!float.TryParse(max, out maxFloat))
				{
					return false;
				}

				// Max is checked first, so if min is greater than max, a value above max becomes
				// max.
				if (entered > maxFloat)
				{
					entered = maxFloat;
				}
				else if (entered < minFloat)
				{
					entered = minFloat;
				}

				// The text uses float's default formatting, which follows the current culture, as
				// the parsing above does.
				output = "" + entered;

				return true;
			}

			return false;
		}

		public List<string> FindAllExperienceFileIds()
		{
			List<string> mailIds = new List<string>();
			string path = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExperienceData");

			if (Directory.Exists(path))
			{
				string[] lines = Directory.GetFiles(path, "*.exp", System.IO.SearchOption.AllDirectories);

				foreach (string l in lines)
				{
					// The ID is the name of the folder holding the file, not the file's own name,
					// so a folder with several .exp files adds its ID once per file.
					// GetFileNameWithoutExtension also drops anything after a dot in that folder
					// name.
					var idString = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(l));
					idString = ShowGuidInDFormat(idString);

					mailIds.Add(idString);
				}
			}

			return mailIds;
		}

		public List<string> FindAllModelIds()
		{
			List<string> result = new List<string>();

			string path = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");

			if (Directory.Exists(path))
			{
				string[] lines = Directory.GetFiles(path, "*.bin", System.IO.SearchOption.AllDirectories);

				foreach (string l in lines)
				{
					// Works the same way as the experience search, but over .bin files at any
					// depth.
					var idString = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(l));
					idString = ShowGuidInDFormat(idString);

					result.Add(idString);
				}
			}

			return result;
		}

		public string GetModelThumbnailAsString64(string id)
		{
			// Normalizing first lets a GUID in another format, such as braced or without hyphens,
			// match the D-format folder name.
			id = ShowGuidInDFormat(id);
			string result = null;
			string path = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData"), id);

			if (Directory.Exists(path))
			{
				string[] pngs = Directory.GetFiles(path, "*.png");

				string file = null;
				int pngCount = pngs.Count();
				// With no PNGs, file stays null and the method returns null, as it also does when
				// the folder is missing.
				if (pngCount == 1)
				{
					file = pngs[0];
				}
				else if (pngCount > 1)
				{
					//If multiple PNGs exists, 
					//send largest file, assuming it is the landscape image instead of the portrait thumbnail.
					int index = 0;
					long fileSize = 0;
					for (int i = 0; i < pngCount; i++)
					{
						FileInfo fi = new FileInfo(pngs[i]);
						long size = fi.Length;
						// The strict comparison means that on equal sizes the earliest file in
						// GetFiles order wins.
						if (size > fileSize)
						{
							index = i;
							fileSize = size;
						}
					}
					file = pngs[index];
				}
				if (!string.IsNullOrWhiteSpace(file))
				{
					result = Convert.ToBase64String(File.ReadAllBytes(file));
				}
			}

			return result;
		}

		public string ShowGuidInDFormat(string id)
		{
			string result = id;
			Guid guidValue;
			// The default Guid.ToString is the D format: 32 lowercase hex digits grouped
			// 8-4-4-4-12 with hyphens.
			if (Guid.TryParse(id, out guidValue))
			{
				result = guidValue.ToString();
			}

			return result;
		}

		public string[] GetArrayOfModelIdsInDataDir()
		{
			List<string> result = new List<string>();
			var path = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "VRData");
			if (Directory.Exists(path))
			{
				// Counts only immediate subfolders that directly hold at least one file. Files in
				// deeper folders don't count, unlike FindAllModelIds, which searches every depth.
				var subdirs = Directory.GetDirectories(path);
				foreach (var dir in subdirs)
				{
					var nfiles = Directory.GetFiles(dir);
					if (nfiles.Count() > 0)
						result.Add(ShowGuidInDFormat(Path.GetFileName(dir)));
				}
			}
			return result.ToArray();
		}

		public string[] GetArrayOfExperienceIdsInDataDir()
		{
			// Uses the same subfolder rule as the model listing, applied to ExperienceData.
			List<string> result = new List<string>();
			var path = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "ExperienceData");
			if (Directory.Exists(path))
			{
				var subdirs = Directory.GetDirectories(path);
				foreach (var dir in subdirs)
				{
					var nfiles = Directory.GetFiles(dir);
					if (nfiles.Count() > 0)
						result.Add(ShowGuidInDFormat(Path.GetFileName(dir)));
				}
			}
			return result.ToArray();
		}

		public string[] GetArrayOfExternalSceneIdsInDataDir()
		{
			// Uses the same subfolder rule, applied to ExternalSceneData.
			List<string> result = new List<string>();
			var path = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "ExternalSceneData");
			if (Directory.Exists(path))
			{
				var subdirs = Directory.GetDirectories(path);
				foreach (var dir in subdirs)
				{
					var nfiles = Directory.GetFiles(dir);
					if (nfiles.Count() > 0)
						result.Add(ShowGuidInDFormat(Path.GetFileName(dir)));
				}
			}
			return result.ToArray();
		}

	}
}
