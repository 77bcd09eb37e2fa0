/*
 * Records output files and their experience links in the database, identifies the CAD format of
 * uploaded files, reads an ICEM Surf reference manager text file, and builds TPM option strings.
 * The CAD check runs either as a background task or on the caller's thread, and both paths update
 * the same UploadedFile fields and usage log. SaveTeamcenterNodeTpmSettings and
 * SendUploadedFileToTpm share one option-building sequence: choose the process, look up its
 * default options, rename legacy FBX, filter outputs by licence, strip Output_ keywords, add
 * configured flags, then append outputs and output path. One stores the result as subscription
 * settings; the other submits a TPM job and logs it.
 */
using Microsoft.AspNet.SignalR;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic.TveApi;
using DraroTra.Models.FileConversion;
using DraroTra.Models.TpmFileConversion;
using DraroTra.SignalR;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        /// <summary>
        /// Inserts or updates an OutputFile row keyed by outputId, then makes sure an
        /// ExperienceOutput link exists. Whichever of expId or outputId is missing is looked up
        /// from existing links first, so the rest of the method can work with both ids.
        /// </summary>
        public static void SaveExperienceOutputFileInfo(string expId, string outputId,
            string outputName, string outputPath, string outputType)
        {
            // find the output file record
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Only outputId is known, so the experience comes from the first link found for
                // that output. If there is no link, expId stays null.
                if (expId == null && outputId != null)
                    expId = context.ExperienceOutputFiles.Where(a => a.OutputId == outputId)
                        .Select(a => a.ExperienceId).FirstOrDefault();
                else if (expId != null && outputId == null)
                {
                    // Joins this experience's links to output files of the requested type and
                    // reuses the first match. A repeat save for the same experience and type then
                    // updates that row instead of adding another.
                    outputId = context.ExperienceOutputFiles.Where(a => a.ExperienceId == expId)
                        .SelectMany(eoq => context.OutputFiles.Where(a => a.Id == eoq.OutputId && a.Type == outputType), (eoq, ofq) => ofq.Id)
                        .FirstOrDefault();
                    // No output of this type exists yet, so a fresh GUID makes the branch below
                    // insert a new row.
                    if (outputId == null)
                        outputId = Guid.NewGuid().ToString();
                }
                // The query is deferred, so Count and FirstOrDefault each run it against the
                // database.
                IEnumerable<OutputFile> ofqCount =
                    context.OutputFiles.Where(a => a.Id == outputId).Select(ofq => ofq);
                if (ofqCount.Count() > 0)
                {
                    OutputFile outputFile = ofqCount.FirstOrDefault();
                    outputFile.Name = outputName;
                    outputFile.Filepath = outputPath;
                    // Size and timestamps are copied only when the file exists on disk. Otherwise
                    // an update keeps the stored values.
                    FileInfo fileInfo = new FileInfo(outputPath);
                    if (fileInfo.Exists)
                    {
                        outputFile.FileSize = fileInfo.Length;
                        outputFile.CreatedDate = fileInfo.CreationTime;
                        outputFile.ModifiedDate = fileInfo.LastWriteTime;
                    }
                    // The entity was loaded by this context and is tracked, so changing its
                    // properties is enough for SaveChanges to write them.
                    context.SaveChanges();
                }
                else
                {
                    OutputFile outputFile = new OutputFile() { Id = outputId, Name = outputName,
                        Type = outputType, Filepath = outputPath };
                    FileInfo fileInfo = new FileInfo(outputPath);
                    // A new row for a missing file is saved without size or dates.
                    if (fileInfo.Exists)
                    {
                        outputFile.FileSize = fileInfo.Length;
                        outputFile.CreatedDate = fileInfo.CreationTime;
                        outputFile.ModifiedDate = fileInfo.LastWriteTime;
                    }

                    context.OutputFiles.Add(outputFile);
                    context.SaveChanges();
                }
                // potentially save the exp/output link, may exist already
                IEnumerable<ExperienceOutput> expOfq =
                    context.OutputFiles.Where(a => a.Id == outputId)
                        .SelectMany(ofq => context.ExperienceOutputFiles.Where(eoq => eoq.OutputId == ofq.Id), (ofq, eoq) => eoq);
                // The link lookup filters only on OutputId. An output that is already linked to
                // any experience gets no new link, even when expId differs.
                if (expOfq.Count() == 0)
                {
                    ExperienceOutput expOut = new ExperienceOutput()
                    {
                        ExperienceId = expId,
                        OutputId = outputId
                    };
                    context.ExperienceOutputFiles.Add(expOut);
                    context.SaveChanges();
                }
            }

        }

        /// <summary>
        /// Runs the CAD identification on a thread-pool task and returns at once. The task is not
        /// returned, so the caller cannot await it or see its exceptions.
        /// </summary>
        public static void StartCadIdentifyTask(string fileGuid, string uploadedFilePath)
        {
            Task.Run(() =>
            {
                // The elapsed time covers only the CadFormatIdentify constructor, which is where
                // the identification result is produced, and not the database update.
                DateTime startTime = DateTime.Now;
                CadFormatIdentify cfi = new CadFormatIdentify(uploadedFilePath);
                TimeSpan elapsed = DateTime.Now.Subtract(startTime);
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    UploadedFile uploadedFile = context.UploadedFiles.FirstOrDefault(a => a.Id == fileGuid);
                    // If the upload record is missing, nothing is saved and only a "Missing
                    // record" log entry is written.
                    if (uploadedFile != null)
                    {
                        // The flag is set even when the format was not identified, so it records
                        // that a check ran, not that it succeeded.
                        uploadedFile.CadFormatChecked = true;
                        if (cfi.IdentifiedFormat)
                        {
                            uploadedFile.CadFormat = cfi.CadFormat;
                            // Without a full name, one is built from the format and sub-format.
                            // For example, format "A" and sub-format "B" give "A B".
                            if (cfi.CadFormatFull == null)
                                uploadedFile.CadFormatFull = cfi.CadFormat + " " + cfi.CadFormatSub;
                            else
                                uploadedFile.CadFormatFull = cfi.CadFormatFull;
                        }
                        context.SaveChanges();
                        UsageLogHelper.AddUsageLogEntry("CadFormatIdentify",
                            "Complete", false, 2, null,
                            $"File {Path.GetFileName(uploadedFilePath)} (Id={fileGuid}) was identified as {uploadedFile.CadFormatFull} in {elapsed.TotalSeconds}sec.");
                    }
                    else
                    {
                        UsageLogHelper.AddUsageLogEntry("CadFormatIdentify",
                            "Missing record", false, 2, null,
                            fileGuid + " " + uploadedFilePath);
                    }
                }
            });
        }

        /// <summary>
        /// Does the same identification and record update as StartCadIdentifyTask, but on the
        /// caller's thread. It returns the CadFormatIdentify object so the caller can read its
        /// results directly.
        /// </summary>
        public static CadFormatIdentify CheckCadInputSync(string fileGuid, string uploadedFilePath, ref string infoString, ref string errorString)
        {
            DateTime startTime = DateTime.Now;
            CadFormatIdentify cfi = new CadFormatIdentify(uploadedFilePath);
            TimeSpan elapsed = DateTime.Now.Subtract(startTime);
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                UploadedFile uploadedFile = context.UploadedFiles.FirstOrDefault(a => a.Id == fileGuid);
                if (uploadedFile != null)
                {
                    uploadedFile.CadFormatChecked = true;
                    if (cfi.IdentifiedFormat)
                    {
                        uploadedFile.CadFormat = cfi.CadFormat;
                        if (cfi.CadFormatFull == null)
                            uploadedFile.CadFormatFull = cfi.CadFormat + " " + cfi.CadFormatSub;
                        else
                            uploadedFile.CadFormatFull = cfi.CadFormatFull;
                    }
                    context.SaveChanges();
                    UsageLogHelper.AddUsageLogEntry("CadFormatIdentify",
                        "Complete", false, 2, null,
                        $"File {Path.GetFileName(uploadedFilePath)} (Id={fileGuid}) was identified as {uploadedFile.CadFormatFull} in {elapsed.TotalSeconds}sec.");
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("CadFormatIdentify",
                        "Missing record", false, 2, null,
                        fileGuid + " " + uploadedFilePath);
                }
            }
            return cfi;
        }

        #region Special File Type Checks

        // Read import paths, references, variants and material names from an ICEM Surf reference manager file
        public static bool CheckIcemSurfReferenceManagerFile(System.IO.Stream stream,
            ref List<string> importFileListPaths, ref List<string> refFilePaths,
            ref List<string> variantNames, ref string activeVariant, ref List<string> materialNames)
        {
            // Multiline lets ^ match at every line start, so each block must begin a line. Group 1
            // holds the quoted text without its quotes.
            Regex ifl_re = new Regex(@"^Import\s*\{\s*FileList\s*\{\s*""([^""]*)""\s*\}", RegexOptions.Multiline | RegexOptions.Compiled);
            Regex rfp_re = new Regex(@"^Reference\s*\{\s*FilePath\s*\{\s*""([^""]*)""\s*\}", RegexOptions.Multiline | RegexOptions.Compiled);
            Regex vn_re = new Regex(@"^Variant\s*\{\s*VariantName\s*\{\s*""([^""]*)""\s*\}", RegexOptions.Multiline | RegexOptions.Compiled);
            Regex ac_re = new Regex(@"^ActiveVariant\s*\{\s*""([^""]*)""\s*\}", RegexOptions.Multiline | RegexOptions.Compiled);
            // Singleline lets ".*?" cross line breaks, and it is lazy. So one match runs from a
            // "Variant {" line to the first MaterialName block after it, and Group 1 holds every
            // quoted name in that block.
            Regex mn_re = new Regex(@"^Variant\s*\{.*?\s*MaterialName\s*\{((?:\s*""[^""]+""\s*)+)", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
            // Pulls each quoted name out of a MaterialName block captured by mn_re.
            Regex nm_re = new Regex(@"""([^""]+)""", RegexOptions.Compiled);
            using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
            {
                // The whole stream is read into memory. Disposing the StreamReader at the end of
                // the using block also closes the caller's stream.
                string fileContents = sr.ReadToEnd();
                // Results are appended to the caller's lists, so entries already in them are kept.
                foreach (Match reMatch in ifl_re.Matches(fileContents))
                {
                    importFileListPaths.Add(reMatch.Groups[1].Value);
                }
                foreach (Match reMatch in rfp_re.Matches(fileContents))
                {
                    refFilePaths.Add(reMatch.Groups[1].Value);
                }
                foreach (Match reMatch in vn_re.Matches(fileContents))
                {
                    variantNames.Add(reMatch.Groups[1].Value);
                }
                MatchCollection acMatches = ac_re.Matches(fileContents);
                // If ActiveVariant appears more than once, the last one wins. If it never appears,
                // activeVariant keeps its incoming value.
                if (acMatches.Count >= 1)
                    activeVariant = acMatches[acMatches.Count - 1].Groups[1].Value;
                foreach (Match mnMatches in mn_re.Matches(fileContents))
                {
                    string matMatches = mnMatches.Groups[1].Value;
                    foreach (Match nmMatch in nm_re.Matches(matMatches))
                    {
                        materialNames.Add(nmMatch.Groups[1].Value);
                    }
                }
                // Only the material names are sorted and made distinct; the other lists can keep
                // duplicates. Because the parameter is ref, the caller's variable ends up pointing
                // to the new list, which also includes any entries it held before.
                materialNames.Sort();
                materialNames = materialNames.Distinct().ToList<string>();

            }
            // Returns true whatever the file contained, including when nothing matched.
            return true;
        }


        #endregion // Special File Type Checks


        #region Teamcenter Subscription related functions

        // save the TPM server settings for a Teamcenter Node subscription
        public static void SaveTeamcenterNodeTpmSettings(string subscriptionId, string tesInstDir,
            string tesDataDir, string baseUrl, string outputFileGuid,
            bool useCustomOptions, string options, string[] additionalOutputs,
            string additionalOutputPath, bool useAltProcess, string process,
            string serverOptions)
        {
            // Builds the same option string as SendUploadedFileToTpm, but saves it as a new
            // settings row for the subscription instead of submitting a job.
            string tpmProcessName = null;
            // The requested process is used only when useAltProcess is set and IsValidProcess
            // accepts it. Otherwise DecideTpmProcess picks one.
            if (useAltProcess && IsValidProcess(process))
            {
                tpmProcessName = process;
            }
            else
            {
                tpmProcessName = DecideTpmProcess();
            }
            string tpmJobOptions = null;
            if (!useCustomOptions)
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    // Without custom options, the process's stored OptionsString replaces the
                    // passed options. An unknown process name yields null, which becomes empty
                    // below.
                    options = context.TpmProcesses.Where(tp => tp.Name == tpmProcessName)
                        .Select(a => a.OptionsString).FirstOrDefault();
                }
            }
            if (options == null)
                options = string.Empty;

            // Renames a legacy "FBX" entry in the caller's own array, unless "FBX_DEFAULT" is
            // already present. For example, ["FBX","OBJ"] becomes ["FBX_DEFAULT","OBJ"].
            int fbxLoc = Array.IndexOf(additionalOutputs, "FBX"); // pick up legacy settings
            int fbxDefLoc = Array.IndexOf(additionalOutputs, "FBX_DEFAULT");
            if (fbxLoc != -1 && fbxDefLoc == -1)
            {
                additionalOutputs[fbxLoc] = "FBX_DEFAULT";
            }

            // limit additional outputs to the licensed ones
            additionalOutputs =
                additionalOutputs.Where(a => Global.AvailableOutputs.Contains(a)).ToArray();

            // find and remove any legacy "Output_OBJ" keywords in custom options
            Regex outputKeyword_re = new Regex(@"Output_[^ ]+");
            // Each token from "Output_" up to the next space is removed, and the spaces around it
            // are left. For example, "a Output_OBJ b" becomes "a  b".
            MatchCollection outputKeyMatches = outputKeyword_re.Matches(options);
            foreach (Match okv in outputKeyMatches)
            {
                options = options.Replace(okv.Value, "");
            }

            // possibly add UseTdpAsModelName
            bool useTdpAsModelName = false;
            // TryParse leaves the flag false when the setting is missing or is not a boolean.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["UseTdpAsModelName"], out useTdpAsModelName);
            // The keyword counts as present only when whitespace comes before it and it is
            // followed by whitespace or the end of the string.
            if (useTdpAsModelName && Regex.IsMatch(options, @"\s+UseTdpAsModelName\s+|\s+UseTdpAsModelName$") == false)
                options += " UseTdpAsModelName";


            // generate the TPM Options
            tpmJobOptions = GenerateTpmCustomOptionsString(tpmProcessName, baseUrl,
                outputFileGuid, options, tesInstDir, tesDataDir);
            // add in the selected output formats
            foreach (string extension in additionalOutputs)
            {
                // Each licensed output is appended as a keyword. For example, FBX_DEFAULT adds "
                // Output_FBX_DEFAULT".
                tpmJobOptions += $" Output_{extension}";
            }

            // append options to always create GLB when glTF is licensed, unless "do not create"
            bool alwaysCreateGlb = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ModelViewer_AlwaysCreateGlbIfPossible"], out alwaysCreateGlb);
            // GLB is forced only when the setting is on and GLTF is licensed. If GLTF was already
            // selected, only the flag is needed, and it is added once.
            if (alwaysCreateGlb && Global.FlexLicManager.LicensedOutputs.Contains("GLTF"))
            {
                if (additionalOutputs.Contains("GLTF"))
                {
                    if (!Regex.IsMatch(tpmJobOptions, @"(^|^.*?\s+)gltf_export_as_glb(\s+.*?$|$)"))
                        tpmJobOptions += " gltf_export_as_glb";
                }
                else
                {
                    // GLTF was not selected, so both the GLTF output and the GLB flag are added to
                    // produce a GLB anyway.
                    tpmJobOptions += $" Output_GLTF gltf_export_as_glb";
                }
            }

            // if options specifies an output path, add it to the output path string
            if (additionalOutputPath != null)
                additionalOutputPath = additionalOutputPath.TrimEnd(new[] { '\\' });
            // Trailing backslashes were trimmed above, so "C:\out\" is written as OutputPath
            // "C:\out". A blank path adds nothing.
            if (!string.IsNullOrWhiteSpace(additionalOutputPath))
            {
                tpmJobOptions += $" OutputPath \"{additionalOutputPath}\"";
            }

            // save the TPM process and options for the subscription
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // A new row with its own Id is added on every call, and no existing settings row
                // is updated. UserSuppliedOptions holds the cleaned options, not the raw input.
                TeamcenterNodeSubscriptionFileProcessingSettings newSettings =
                    new TeamcenterNodeSubscriptionFileProcessingSettings
                    {
                        Id = Guid.NewGuid().ToString(),
                        SubscriptionId = subscriptionId,
                        ServerOptions = serverOptions,
                        TpmOptionString = tpmJobOptions,
                        TpmProcess = tpmProcessName,
                        UserSuppliedOptions = options
                    };
                context.TeamcenterNodeSubscriptionFileProcessingSettings.Add(newSettings);
                context.SaveChanges();
            }
        }

        #endregion // Teamcenter Subscription related functions


        /// <summary>
        /// Builds the TPM option string, submits the uploaded file as a job, logs the outcome and
        /// returns the job id. The submission result comes only from SubmitFileToTpm's out value.
        /// </summary>
        public static int SendUploadedFileToTpm(string tesInstDir, string tesDataDir, string baseUrl,
            string fileGuid, string outputFileGuid, string uploadedFilePath,
                                    bool useCustomOptions, string options,
                                    string[] additionalOutputs, string additionalOutputPath,
            bool useAltProcess, string process, DateTime? startTime, string serverOptions)
        {
            int tpmJobId = -1;
            string tpmProcessName = null;
            if (useAltProcess && IsValidProcess(process))
            {
                tpmProcessName = process;
            }
            else
            {
                tpmProcessName = DecideTpmProcess();
            }
            string tpmJobOptions = null;
            if (!useCustomOptions)
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    options = context.TpmProcesses.Where(tp => tp.Name == tpmProcessName)
                        .Select(a => a.OptionsString).FirstOrDefault();
                }
            }
            if (options == null)
                options = string.Empty;
            // A null output list becomes empty, so IndexOf and Where below do not throw.
            if (additionalOutputs == null)
                additionalOutputs = new string[0];

            int fbxLoc = Array.IndexOf(additionalOutputs, "FBX"); // pick up legacy settings
            int fbxDefLoc = Array.IndexOf(additionalOutputs, "FBX_DEFAULT");
            if (fbxLoc != -1 && fbxDefLoc == -1)
            {
                additionalOutputs[fbxLoc] = "FBX_DEFAULT";
            }

            // limit additional outputs to the licensed ones
            additionalOutputs = 
                additionalOutputs.Where(a => Global.AvailableOutputs.Contains(a)).ToArray();

            // find and remove any legacy "Output_OBJ" keywords in custom options
            Regex outputKeyword_re = new Regex(@"(?:^|\s+)(Output_[A-Za-z0-9]+)(?:\s+|$)");
            // Only letter-and-digit tokens bounded by whitespace or the string ends are captured,
            // and Replace removes every occurrence of the captured text. "Output_OBJ" is removed,
            // but "Output_FBX_DEFAULT" does not match because of its underscore and stays.
            MatchCollection outputKeyMatches = outputKeyword_re.Matches(options);
            foreach (Match okv in outputKeyMatches)
            {
                options = options.Replace(okv.Groups[1].Value, "");
            }

            // possibly add UseTdpAsModelName
            bool useTdpAsModelName = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["UseTdpAsModelName"], out useTdpAsModelName);
            // Unlike the subscription version, this also recognises the keyword at the very start
            // of the options.
            if (useTdpAsModelName && Regex.IsMatch(options, @"(?:^|\s+)UseTdpAsModelName(?:\s+|$)") == false)
                options += " UseTdpAsModelName";


            // generate the TPM Options
            tpmJobOptions = GenerateTpmCustomOptionsString(tpmProcessName, baseUrl,
                outputFileGuid, options, tesInstDir, tesDataDir);
            // add in the selected output formats
            foreach (string extension in additionalOutputs)
            {
                tpmJobOptions += $" Output_{extension}";
            }

            // append options to always create GLB when glTF is licensed, unless "do not create"
            bool alwaysCreateGlb = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ModelViewer_AlwaysCreateGlbIfPossible"], out alwaysCreateGlb);
            if (alwaysCreateGlb && Global.FlexLicManager.LicensedOutputs.Contains("GLTF"))
            {
                if (additionalOutputs.Contains("GLTF"))
                {
                    // Checks for the flag as a whole whitespace-delimited token anywhere in the
                    // option string.
                    if (!Regex.IsMatch(tpmJobOptions, @"(?:^|\s+)gltf_export_as_glb(?:\s+|$)"))
                        tpmJobOptions += " gltf_export_as_glb";
                }
                else
                {
                    tpmJobOptions += $" Output_GLTF gltf_export_as_glb";
                }
            }

            // if options specifies an output path, add it to the output path string
            if (additionalOutputPath != null)
                additionalOutputPath = additionalOutputPath.TrimEnd(new[] { '\\' });
            if (!string.IsNullOrWhiteSpace(additionalOutputPath))
            {
                tpmJobOptions += $" OutputPath \"{additionalOutputPath}\"";
            }

            // set up the corresponding TPM Job
            if (!SubmitFileToTpm(uploadedFilePath, tpmProcessName, tpmJobOptions,
                startTime, out tpmJobId))
            {
                // A failed submission is logged without a job id. The conversion log below is
                // still written in both cases.
                UsageLogHelper.AddUsageLogEntry("TpmJobSubmission",
                    "Error", false, 2, null,
                    string.Format("File {0} (Id={1})",
                        Path.GetFileName(uploadedFilePath), fileGuid));
            }
            else
            {
                UsageLogHelper.AddUsageLogEntry("TpmJobSubmission",
                    "Success", false, 2, null,
                    string.Format("File {0} (Id={1}) TPM JobId={2}, TPMProcess={3}, TPMOptions={4}",
                        Path.GetFileName(uploadedFilePath), fileGuid,
                        tpmJobId, tpmProcessName, tpmJobOptions));
            }
            // Records the job id, the final option string and the cleaned user options, whether or
            // not submission succeeded.
            CreateFileConversionLog(DateTime.Now,
                fileGuid, outputFileGuid,
                tpmJobId, tpmProcessName, tpmJobOptions, options, null, serverOptions);
            // On failure this is whatever SubmitFileToTpm put in its out parameter, because the
            // earlier -1 is always overwritten.
            return tpmJobId;
        }

    }
}
