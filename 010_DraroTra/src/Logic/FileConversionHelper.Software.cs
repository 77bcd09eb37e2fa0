using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using Microsoft.Win32;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        // Registry key under which each installed Theorem translation has a subkey holding its TS_INST.
        private const string TheoremTranslationsKey = @"SOFTWARE\Theorem Solutions";

        /// <summary>
        /// The input formats that can be read here: the ones the translators read themselves, and
        /// Maya, Alias and VRED when that software is installed.
        /// </summary>
        public static string[] GetInputsWithSoftware()
        {
            var ret = new List<string> { "JT", "CATIA V5", "NX", "Creo", "STEP", "SolidWorks", "Inventor", "FBX", "GLTF", "CreoView", "IGES", "ICEM Surf", "Revit", "Navisworks", "OBJ", "ScanData" };

            string installDir;
            string licenseServer;
            if (GetLatestAutodeskMayaInstallDirFromRegistry(out installDir, out licenseServer))
            {
                ret.Add("Maya");
            }
            if (GetLatestAutodeskAliasInstallDirFromRegistry(out installDir, out licenseServer))
            {
                ret.Add("Alias");
            }
            if (GetVREDProInstallationAndAssetManager())
            {
                ret.Add("VRED");
            }

            ret.Sort();
            return ret.ToArray();
        }

        /// <summary>
        /// The names of the Theorem translations installed on this machine.
        /// </summary>
        public static string[] ListTheoremConversionsFromRegistry()
        {
            using (RegistryKey key = OpenLocalMachineKey(TheoremTranslationsKey))
            {
                if (key == null)
                {
                    return new string[0];
                }
                string[] names = key.GetSubKeyNames();
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                return names;
            }
        }

        /// <summary>
        /// Reads the TS_INST folder of one installed translation; false when it is not installed.
        /// </summary>
        public static bool GetTsInstValueForTranslationFromRegistry(string translation, ref string tsInst)
        {
            tsInst = null;
            using (RegistryKey key = OpenLocalMachineKey(TheoremTranslationsKey + @"\" + translation))
            {
                tsInst = key?.GetValue("TS_INST") as string;
            }
            return !string.IsNullOrWhiteSpace(tsInst);
        }

        /// <summary>
        /// True when VRED Pro is installed and its Asset Manager is beside it.
        /// </summary>
        public static bool GetVREDProInstallationAndAssetManager()
        {
            string installDir = GetLatestInstallDir(@"SOFTWARE\Autodesk\VREDPro", "InstallDir");
            return installDir != null && Directory.Exists(installDir)
                && Directory.GetFiles(installDir, "VREDAssetManager*.exe", SearchOption.AllDirectories).Any();
        }

        public static bool GetLatestAutodeskMayaInstallDirFromRegistry(out string installDir, out string licenseServer)
        {
            return GetLatestAutodeskInstall(@"SOFTWARE\Autodesk\Maya", out installDir, out licenseServer);
        }

        public static bool GetLatestAutodeskAliasInstallDirFromRegistry(out string installDir, out string licenseServer)
        {
            return GetLatestAutodeskInstall(@"SOFTWARE\Autodesk\Alias", out installDir, out licenseServer);
        }

        /// <summary>
        /// Unity is found from its registry entry; the asset bundler is the utility under InstDir.
        /// </summary>
        public static bool GetUnityExeAndUnityAssetBundler(ref string unityAssetBundlerDir)
        {
            string unityDir = null;
            using (RegistryKey key = OpenLocalMachineKey(@"SOFTWARE\Unity Technologies\Installer\Unity"))
            {
                unityDir = key?.GetValue("Location x64") as string;
            }
            string instDir = ConfigurationManager.AppSettings["InstDir"];
            unityAssetBundlerDir = string.IsNullOrWhiteSpace(instDir) ? null : Path.Combine(instDir, "TPM", "Utilities", "UnityAssetBundler");
            return unityDir != null && File.Exists(Path.Combine(unityDir, "Editor", "Unity.exe")) && Directory.Exists(unityAssetBundlerDir);
        }

        /// <summary>
        /// Appends one line to a text file, creating it when missing; false when it cannot be written.
        /// </summary>
        public static bool AppendLineToTextFile(string filepath, string line)
        {
            try
            {
                File.AppendAllText(filepath, line + Environment.NewLine);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtility.LogExceptionToFile(ex, nameof(AppendLineToTextFile));
                return false;
            }
        }

        /// <summary>
        /// Records the end of a TPM job in the conversion log: the log of this job and output, else
        /// the latest log of the output (a reprocessing, which takes the new job id), else a new log.
        /// logMsg tells which of these it was.
        /// </summary>
        public static void UpdateFileConversionLog(ApplicationDbContext context, int jobId, string outputId, string status, string error, ref string logMsg)
        {
            FileConversionLog fcl = context.ConversionLogs.Where(a => a.TpmJobId == jobId && a.OutputFileId == outputId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
            if (fcl != null)
            {
                logMsg = $"Updating conversion log for job {jobId}.";
            }
            else
            {
                fcl = context.ConversionLogs.Where(a => a.OutputFileId == outputId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
                if (fcl != null)
                {
                    logMsg = $"Existing output {fcl.OutputFileId} has been reprocessed by TPM. JobId changed from {fcl.TpmJobId} to {jobId}.";
                    fcl.TpmJobId = jobId;
                }
                else
                {
                    fcl = new FileConversionLog { OutputFileId = string.IsNullOrWhiteSpace(outputId) ? Guid.NewGuid().ToString() : outputId, TpmJobId = jobId };
                    context.ConversionLogs.Add(fcl);
                    logMsg = $"No record of TPM job {jobId} or output {outputId} exists in conversion logs. Accepting input.";
                }
            }

            fcl.TpmCompletedDateTime = DateTime.Now;
            fcl.TpmStatus = status;
            fcl.TpmError = error;
            context.SaveChanges();
        }

        /// <summary>
        /// Stores an experience file sent back by an external server: it moves into its own folder
        /// under expDataDir, gets an ExperienceFile record linked to the model, and the renderer
        /// recommendations sent with it.
        /// </summary>
        public static void ProcessExperienceResultFileFromExternalServer(ApplicationDbContext context, string modelId, string filepath, string experienceName,
            string experienceType, string experienceDesc, List<KeyValuePair<string, string>> rendererRecommendations, string expDataDir)
        {
            string expId = Guid.NewGuid().ToString();
            string expDir = Path.Combine(expDataDir, expId);
            Directory.CreateDirectory(expDir);
            string expFilepath = Path.Combine(expDir, Path.GetFileName(filepath));
            File.Move(filepath, expFilepath);
            var fi = new FileInfo(expFilepath);

            context.ExperienceFiles.Add(new ExperienceFile
            {
                Id = expId,
                Name = string.IsNullOrWhiteSpace(experienceName) ? Path.GetFileNameWithoutExtension(fi.Name) : experienceName,
                Description = experienceDesc,
                Type = experienceType,
                Filepath = expFilepath,
                CreatedDate = fi.CreationTime,
                ModifiedDate = fi.LastWriteTime,
                FileSize = fi.Length
            });
            context.ModelExperiences.Add(new ModelExperience { ExperienceId = expId, ModelId = modelId });
            context.SaveChanges();

            if (rendererRecommendations != null && rendererRecommendations.Count > 0)
            {
                RendererRecommendationHelper.UpdateExperienceRendererRecommendations(context, expId, rendererRecommendations, true);
            }
        }

        private static RegistryKey OpenLocalMachineKey(string subKey)
        {
            try
            {
                return Registry.LocalMachine.OpenSubKey(subKey, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The install folder (valueName) of the newest version subkey of an application key.
        private static string GetLatestInstallDir(string appKey, string valueName)
        {
            using (RegistryKey key = OpenLocalMachineKey(appKey))
            {
                if (key == null)
                {
                    return null;
                }
                foreach (string version in key.GetSubKeyNames().OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase))
                {
                    using (RegistryKey versionKey = key.OpenSubKey(version))
                    {
                        string dir = versionKey?.GetValue(valueName) as string;
                        if (!string.IsNullOrWhiteSpace(dir))
                        {
                            return dir;
                        }
                    }
                }
            }
            return null;
        }

        // Autodesk products keep their install folder under <version>\Setup\InstallPath and the
        // licence server in the ADSKFLEX_LICENSE_FILE variable.
        private static bool GetLatestAutodeskInstall(string appKey, out string installDir, out string licenseServer)
        {
            installDir = null;
            using (RegistryKey key = OpenLocalMachineKey(appKey))
            {
                if (key != null)
                {
                    foreach (string version in key.GetSubKeyNames().OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase))
                    {
                        using (RegistryKey setup = key.OpenSubKey(version + @"\Setup\InstallPath"))
                        {
                            installDir = setup?.GetValueNames().Select(n => setup.GetValue(n) as string).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                        }
                        if (installDir != null)
                        {
                            break;
                        }
                    }
                }
            }
            licenseServer = Environment.GetEnvironmentVariable("ADSKFLEX_LICENSE_FILE");
            return installDir != null && Directory.Exists(installDir);
        }
    }
}
