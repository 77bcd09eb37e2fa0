/*
 * Applies data retention rules to uploaded inputs, intermediate model files, conversion logs,
 * metadata spreadsheets and logged events. Each rule is stored as a TesSetting row named
 * "DataRetention_" plus a DataRetentionRule name, with a Value of "Delete", a day count or "Keep";
 * the Read and Write methods map between those rows and DataRetentionSetting objects. The On...
 * handlers run right after an upload or conversion and act only on "Delete" rules.
 * RunDataRetentionRules handles day-count rules by pairing a Find method, which lists ids older
 * than the limit, with a Delete method that removes the matching folder. All paths are built from
 * the DataDir app setting, so the InputData, VRData, Logs/FileConversion, ExcelData and
 * Temp/WebViewer layout beneath it is shared by every method.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using DraroTra.EFModels;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.EFModels.FileConversion;

namespace WindowsService.DataRetention
{
    /// <summary>
    /// Holds no state but the logger, and each method opens and disposes its own
    /// ApplicationDbContext, so no two calls share a unit of work.
    /// </summary>
    public static class DataRetentionManager
    {
        /// <summary>
        /// Written to only by the summary at the end of RunDataRetentionRules.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read all the data retention schedules defined in the database.
        /// </summary>
        /// <returns></returns>
        public static List<DataRetentionSetting> ReadAllDataRetentionSettings()
        {
            // Returns an empty list when no setting rows match; rows with unknown rule names are
            // skipped, not reported.
            List<DataRetentionSetting> drsList = new List<DataRetentionSetting>();
            // Used as a whitelist, because Enum.TryParse on its own also accepts numeric strings
            // and comma-separated name lists, which are not rule names.
            string[] ruleNames = Enum.GetNames(typeof(DataRetentionRule));
            using (var context = new ApplicationDbContext())
            {
                // The query runs while the foreach enumerates it, so it must be consumed before
                // the context is disposed.
                IEnumerable<TesSetting> tesSettings = context.TesSettings
                    .Where(a => a.Name.StartsWith("DataRetention_"))
                    .Select(ts => ts);
                foreach (TesSetting setting in tesSettings)
                {
                    // Removes the prefix, so "DataRetention_EventLog" yields "EventLog" for the
                    // name check below.
                    string settingName = setting.Name.Substring("DataRetention_".Length);
                    DataRetentionRule drr;
                    // Both checks must pass: the name must match a declared enum name exactly, and
                    // it must parse.
                    if (ruleNames.Contains(settingName) && Enum.TryParse<DataRetentionRule>(settingName, out drr))
                    {
                        DataRetentionSetting drs = new DataRetentionSetting();
                        drs.Rule = drr;
                        // The comparison is case-sensitive, so "delete" is not a delete request;
                        // it falls through to the integer parse, fails, and ends up as a keep
                        // setting.
                        if (string.Compare(setting.Value, "Delete") == 0)
                        {
                            drs.DeleteNow = true;
                        }
                        else if (Int32.TryParse(setting.Value, out drs.Days))
                        {
                            drs.DeleteAfterDays = true;
                        }
                        // Rows whose value is neither "Delete" nor a number are still added, with
                        // both flags false, so callers see them and treat them as keep.
                        drsList.Add(drs);
                    }
                }
            }
            return drsList;
        } 

        /// <summary>
        /// Read a specific data retention schedule.
        /// </summary>
        /// <param name="drr"></param>
        /// <returns></returns>
        public static DataRetentionSetting ReadDataRetentionSetting(DataRetentionRule drr)
        {
            // Builds the same "DataRetention_" + name key that WriteDataRetentionSetting stores.
            string ruleName = Enum.GetName(typeof(DataRetentionRule), drr);
            DataRetentionSetting drs = null;
            using (var context = new ApplicationDbContext())
            {
                string value = context.TesSettings
                    .Where(a => a.Name == "DataRetention_" + ruleName)
                    .Select(a => a.Value)
                    .FirstOrDefault();
                // Null means no row exists for the rule; the method then returns null, and every
                // caller handles that case as "do not delete".
                if (value != null)
                {
                    drs = new DataRetentionSetting();
                    drs.Rule = drr;
                    if (string.Compare(value, "Delete") == 0)
                    {
                        drs.DeleteNow = true;
                        // Returning here gives the same result as falling through; DeleteAfterDays
                        // stays false for delete-now settings.
                        return drs;
                    }
                    else if (Int32.TryParse(value, out drs.Days))
                    {
                        drs.DeleteAfterDays = true;
                    }
                }
            }
            return drs;
        }

        /// <summary>
        /// Write a data retention setting to the database.
        /// </summary>
        /// <param name="drs"></param>
        public static void WriteDataRetentionSetting(DataRetentionSetting drs)
        {
            // A null setting is ignored and nothing is written.
            if (drs == null) {
                return;
            }
            string ruleName = Enum.GetName(typeof(DataRetentionRule), drs.Rule);
            // Maps flags back to the stored text. DeleteNow wins if both flags are set, so a
            // setting with DeleteNow and Days 30 is stored as "Delete", and only DeleteAfterDays
            // with Days 30 gives "30".
            string value = "Keep";
            if (drs.DeleteNow)
            {
                value = "Delete";
            } else if (drs.DeleteAfterDays) {
                value = drs.Days.ToString();
            }
            using (var context = new ApplicationDbContext())
            {
                // Finds the existing row by its full name, so each rule keeps at most one row and
                // writing again overwrites it.
                TesSetting setting = context.TesSettings
                    .Where(a => a.Name == "DataRetention_" + ruleName)
                    .FirstOrDefault();
                if (setting != null)
                {
                    setting.Value = value;
                }
                else
                {
                    // A new row gets a fresh GUID string as its Id.
                    setting = new TesSetting()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = "DataRetention_" + ruleName,
                        Value = value,
                    };
                    context.TesSettings.Add(setting);
                }
                // Commits either the update or the insert.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Handle data uploaded by TEDM client, but not processed by conversion tool.
        /// </summary>
        /// <param name="uploadId"></param>
        /// <returns></returns>
        public static bool OnUploadedNotProcessed(string uploadId)
        {
            bool result = true;
            // Only the DeleteNow flag matters here; day-count settings for this rule are applied
            // by RunDataRetentionRules.
            DataRetentionSetting drs = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnNonProc);
            // ReadDataRetentionSetting returns null when no setting row exists; a missing row here
            // means nothing is deleted.
            if (drs != null && drs.DeleteNow) {
                DeleteUploadedData(uploadId);
            }
            return result;
        }
        /// <summary>
        /// Handle data uploaded by TEDM client, and processed successfully by conversion tool. 
        /// </summary>
        /// <param name="uploadId"></param>
        /// <param name="modelId"></param>
        /// <param name="tpmJobId"></param>
        /// <returns></returns>
        public static bool OnDataProcessedSuccess(string uploadId, string modelId, int tpmJobId)
        {
            bool result = true;
            // Read once and reused below, so uploaded files and conversion logs share one lookup
            // of the UploadedFileOnProcOk rule.
            DataRetentionSetting drsUpOk = DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcOk);
            if (drsUpOk != null && drsUpOk.DeleteNow)
            {
                DeleteUploadedData(uploadId);
            }
            // The null-conditional read yields null when no row exists, and null == true is false,
            // so a missing setting keeps the .bellelin files.
            if (DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.BellelinFile)?.DeleteNow == true)
            {
                // Takes the model id, because intermediate files live under VRData per model, not
                // per upload.
                DeleteIntermediateData(modelId);
            }
            if (drsUpOk != null && drsUpOk.DeleteNow) // log files follow same rule as uploaded files.
            {
                // Immediate deletion of successful logs follows UploadedFileOnProcOk, while the
                // periodic pass uses the separate LogsOnProcOk rule.
                DeleteConversionLogFiles(modelId);
            }
            return result;
        }
        /// <summary>
        /// Handling data uploaded by TEDM client, and processed UNSUCCESSFULLY by conversion tool.
        /// </summary>
        /// <param name="uploadId"></param>
        /// <param name="modelId"></param>
        /// <param name="tpmJobId"></param>
        /// <returns></returns>
        public static bool OnDataProcessedFail(string uploadId, string modelId, int tpmJobId)
        {
            bool result = true;
            // The failure rules are read independently, so uploaded data and logs of a failed
            // conversion can be kept or deleted separately.
            if (DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcFail)?.DeleteNow == true)
            {
                DeleteUploadedData(uploadId);
            }
            if (DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.LogsOnProcFail)?.DeleteNow == true)
            {
                DeleteConversionLogFiles(modelId);
            }
            return result;
        }
        /// <summary>
        /// Handles the data uploaded by the TEDM Client management app containing all the metadata.
        /// </summary>
        /// <param name="metadataUploadId"></param>
        /// <returns></returns>
        public static bool OnMetadataExcelUpload(string metadataUploadId)
        {
            bool result = true;
            // The id names a folder under ExcelData that DeleteMetadataExcelUpload removes as a
            // whole.
            if (DataRetentionManager.ReadDataRetentionSetting(DataRetentionRule.ExcelMetadata)?.DeleteNow == true)
            {
                DeleteMetadataExcelUpload(metadataUploadId);
            }
            return result;
        }

        /// <summary>
        /// When the data retention timer handler runs, it will run all the data retention rules.
        /// </summary>
        /// <param name="service"></param>
        public static void RunDataRetentionRules(BelraNor service)
        {
            // Only DeleteAfterDays settings are acted on below; delete-now settings are left to
            // the On... handlers and keep settings are skipped.
            List<DataRetentionSetting> settings = DataRetentionManager.ReadAllDataRetentionSettings();
            StringBuilder logLines = new StringBuilder();
            foreach (DataRetentionSetting setting in settings)
            {
                if (setting.DeleteAfterDays)
                {
                    int count = 0;
                    int delCount = 0;
                    // Timed per rule so that each summary line reports its own duration.
                    DateTime startTime = DateTime.Now;
                    string[] ids = null;

                    // Each case calls its Find method with dirExistOnly set to true, so count
                    // covers only ids that still have a folder on disk and delCount counts
                    // successful deletes among them.
                    switch (setting.Rule)
                    {
                        case DataRetentionRule.UploadedFileOnNonProc:
                            // With Days 30, this selects uploads more than 30 days old that no
                            // conversion log references and whose InputData folder exists.
                            ids = FindUploadedFileNonProc(setting.Days, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteUploadedData(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.UploadedFileOnProcFail:
                            // procOk false selects uploads whose conversion status is anything
                            // other than "Ok".
                            ids = FindUploadedFileProc(setting.Days, false, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteUploadedData(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.UploadedFileOnProcOk:
                            ids = FindUploadedFileProc(setting.Days, true, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteUploadedData(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.BellelinFile:
                            // Yields model ids; DeleteIntermediateData removes only the .bellelin
                            // files in each model's VRData folder.
                            ids = FindIntermediateFiles(setting.Days, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteIntermediateData(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.LogsOnProcFail:
                            // Yields the logs' OutputFileId values, which are the folder names
                            // under Logs/FileConversion.
                            ids = FindLogFiles(setting.Days, false, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteConversionLogFiles(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.LogsOnProcOk:
                            ids = FindLogFiles(setting.Days, true, true);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteConversionLogFiles(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.ExcelMetadata:
                            // Age here comes from folder creation time on disk, not from database
                            // rows.
                            ids = FindMetadataExcelFiles(setting.Days);
                            count = ids.Length;
                            foreach (string id in ids)
                            {
                                if (DeleteMetadataExcelUpload(id))
                                {
                                    ++delCount;
                                }
                            }
                            break;
                        case DataRetentionRule.EventLog:
                            // Rows are deleted by one SQL statement; count stays 0, so this rule
                            // adds no summary line.
                            DeleteLoggedEvents(setting.Days);
                            break;
                    }
                    string ruleName = Enum.GetName(typeof(DataRetentionRule), setting.Rule);
                    TimeSpan spentTime = DateTime.Now.Subtract(startTime);
                    // Rules that found nothing stay silent. A line reads like
                    // "UploadedFileOnProcOk: Deleted 3 of 4 items deemed deletable in 0.52sec",
                    // and delCount is lower than count when a delete reports failure.
                    if (count > 0) {
                        string logLine = string.Format("{0}: Deleted {1} of {2} items deemed deletable in {3:0.##}sec", ruleName, delCount, count, spentTime.TotalSeconds);
                        logLines.AppendLine(logLine);
                    }
                }
            }
            // Web viewer temp folders are cleaned on every pass, whatever the stored settings say.
            string tempDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer");
            {
                DateTime startTime = DateTime.Now;
                // Used as the maximum age, not as elapsed time: folders last written more than two
                // days before startTime are removed.
                TimeSpan spentTime = new TimeSpan(2, 0, 0, 0); // 2 days to keep temp files.
                int delCount = 0;
                foreach (string dir in Directory.EnumerateDirectories(tempDir))
                {
                    FileInfo dirInfo = new FileInfo(dir);
                    // A folder last written three days ago gives a three-day difference, which
                    // exceeds two days, so it is deleted; one written yesterday is kept.
                    if (startTime.Subtract(dirInfo.LastWriteTime) > spentTime) {
                        // A failed delete is ignored and not counted; the folder is tried again on
                        // the next pass.
                        try {
                            Directory.Delete(dir, true);
                            ++delCount;
                        } catch { }
                    }
                }
                if (delCount > 0) {
                    string logLine = string.Format("Deleted {0} web viewer temp instance directories.", delCount);
                    logLines.AppendLine(logLine);
                }
            }
            if (logLines.Length > 0)
            {
                // Indents every line after the first by two spaces, so the multi-line summary
                // reads as one log entry, and Trim drops the final line break.
                string aggr = string.Format(logLines.ToString().Replace("\r\n", "\r\n  ").Trim());
                DataRetentionManager.logger.Info("[DataRetention] Summary: {0}", aggr);
            }
        }

        /// <summary>
        /// Returns the ids of uploads older than daysOld that no conversion log points to.
        /// </summary>
        private static string[] FindUploadedFileNonProc(int daysOld, bool dirExistOnly)
        {
            List<string> list = new List<string>();
            DateTime now = DateTime.Now;
            // The cutoff is strict: with daysOld 7, only uploads stamped more than seven days
            // before now qualify.
            DateTime nowMinusDays = now.AddDays(-daysOld);
            // Find Database Records that match the profile of a "Uploaded Not Processed" record.
            // Find them in the FileConversionLog table.
            using (var context = new ApplicationDbContext())
            {
                // Rows with no UploadDateTime never qualify.
                IQueryable<UploadedFile> nonProcdUploadFiles =    // uploaded files
                    context.UploadedFiles
                    .Where(uf => (uf.UploadDateTime.HasValue && uf.UploadDateTime < nowMinusDays)); // that are older than age threshold
                // A left join: an upload with no conversion log comes back with fcl null, while an
                // upload with logs comes back once per log, never with null, so it is never
                // listed.
                var nonProcFileConversionLogs =     // left join with conversion logs
                    from uf in nonProcdUploadFiles
                    join fcl in context.ConversionLogs
                        on uf.Id equals fcl.InputFileId into gFcls
                    from fcl in gFcls.DefaultIfEmpty()
                    select new { uf, fcl }; // If no processing log was found, it was never processed.
                foreach (var result in nonProcFileConversionLogs)
                {
                    if (result.fcl == null)
                    {
                        list.Add(result.uf.Id);
                    }
                }
            }
            if (dirExistOnly)
            {
                string uploadDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "InputData");
                // Iterates over a copy, because the list is changed inside the loop.
                foreach (string s in list.ToArray())
                {
                    if (!Directory.Exists(Path.Combine(uploadDir, s)))
                    {
                        list.Remove(s);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the ids of uploads older than daysOld that have a conversion log whose status
        /// matches procOk.
        /// </summary>
        private static string[] FindUploadedFileProc(int daysOld, bool procOk, bool dirExistOnly)
        {
            List<string> list = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            // Find Database Records that match the profile of a "Uploaded Successfully  Processed" record.
            // Find them in the FileConversionLog table.
            using (var context = new ApplicationDbContext())
            {
                IQueryable<UploadedFile> procdUploadFiles = context.UploadedFiles
                    .Where(uf => (uf.UploadDateTime.HasValue && uf.UploadDateTime < nowMinusDays)); // that are older than age threshold
                // An inner join that yields one row per conversion log status, so uploads without
                // logs drop out and an upload with several matching logs appears more than once.
                var procOkUploadedFileIds = procdUploadFiles.SelectMany(
                    uf => context.ConversionLogs.Where(fcl => fcl.InputFileId == uf.Id).Select(fcl => fcl.TpmStatus), 
                    (uf, fcl) => new { uf, fcl });
                foreach (var result in procOkUploadedFileIds)
                {
                    // The status must equal "Ok" exactly; null or any other value counts as not
                    // OK.
                    bool isOk = string.Compare(result.fcl, "Ok") == 0;
                    // procOk true keeps the OK rows and procOk false keeps all the others.
                    if (procOk == isOk)
                    {
                        list.Add(result.uf.Id);
                    }
                }
            }
            if (dirExistOnly)
            {
                string uploadDataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "InputData");
                foreach (string s in list.ToArray())
                {
                    if (!Directory.Exists(Path.Combine(uploadDataDir, s)))
                    {
                        list.Remove(s);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Lists model ids whose ModifiedDate is older than daysOld and, when asked, that still
        /// have a VRData folder.
        /// </summary>
        private static string[] FindModelFiles(int daysOld, bool dirExistOnly)
        {
            List<string> list = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                // Rows whose ModifiedDate is not before the cutoff are left out.
                IEnumerable<string> modelFileIds = context.ModelFiles
                    .Where(mf => mf.ModifiedDate < nowMinusDays)
                    .Select(mf => mf.Id)
                    .Select(mf => mf);
                foreach (string id in modelFileIds)
                {
                    list.Add(id);
                }
            }
            if (dirExistOnly)
            {
                string vrDataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
                foreach (string modelId in list.ToArray())
                {
                    if (!Directory.Exists(Path.Combine(vrDataDir, modelId)))
                    {
                        list.Remove(modelId);
                    }
                }
            }
            return list.ToArray();
        }

        private static string[] FindIntermediateFiles(int daysOld, bool dirExistOnly)
        {
            List<string> list = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                // Age is taken from the model's ModifiedDate, not from the .bellelin files themselves.
                IEnumerable<string> modelFileIds = context.ModelFiles
                    .Where(mf => mf.ModifiedDate < nowMinusDays)
                    .Select(mf => mf.Id)
                    .Select(mf => mf);
                foreach (string id in modelFileIds)
                {
                    list.Add(id);
                }
            }
            if (dirExistOnly)
            {
                // A model is kept only if its VRData folder exists and still holds .bellelin
                // files.
                string vrDataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
                foreach (string modelId in list.ToArray())
                {
                    string modelPath = Path.Combine(vrDataDir, modelId);
                    if (!Directory.Exists(modelPath))
                    {
                        list.Remove(modelId);
                        continue;
                    }
                    // Models whose .bellelin files are already gone are dropped so they are not counted
                    // as deletable again.
                    if (Directory.GetFiles(modelPath, "*.bellelin").Length == 0)
                    {
                        list.Remove(modelId);
                        continue;
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns OutputFileId values of conversion logs completed more than daysOld ago whose
        /// status matches procOk.
        /// </summary>
        private static string[] FindLogFiles(int daysOld, bool procOk, bool dirExistOnly)
        {
            List<string> list = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            // Find them in the FileConversionLog table.
            using (var context = new ApplicationDbContext())
            {
                // Logs with no TpmCompletedDateTime are not finished and are never selected.
                IEnumerable<FileConversionLog> procdConversionLogs = context.ConversionLogs
                    .Where(fcl => fcl.TpmCompletedDateTime.HasValue && fcl.TpmCompletedDateTime < nowMinusDays)
                    .Select(fcl => fcl);
                foreach (FileConversionLog fcl in procdConversionLogs)
                {
                    // The same exact "Ok" test as FindUploadedFileProc; a null status counts as
                    // failure.
                    bool isOk = string.Compare(fcl.TpmStatus, "Ok") == 0;
                    if (procOk == isOk)
                    {
                        // The output id doubles as the folder name under Logs/FileConversion that
                        // DeleteConversionLogFiles removes.
                        list.Add(fcl.OutputFileId);
                    }
                }
            }
            if (dirExistOnly)
            {
                string logFileDataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion");
                foreach (string id in list.ToArray())
                {
                    if (!Directory.Exists(Path.Combine(logFileDataDir, id)))
                    {
                        list.Remove(id);
                    }
                }
            }
            return list.ToArray();
        }

        private static string[] FindUploadedFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> guids = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            return guids.ToArray();
        }
        private static string[] FindModelFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> guids = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            return guids.ToArray();
        }

        /// <summary>
        /// Works from the file system alone, listing log folders whose creation time is before the
        /// cutoff and using the folder name as the id.
        /// </summary>
        private static string[] FindLogFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> guids = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);

            // Find Directories instead of found based on database entries.
            string logsDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion");
            // A missing logs folder yields an empty array, not an exception.
            if (Directory.Exists(logsDir))
            {
                string[] dirs = Directory.GetDirectories(logsDir);
                foreach (string dir in dirs)
                {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    if (di.CreationTime < nowMinusDays)
                    {
                        string guid = Path.GetFileName(dir);
                        // Skips names already in the list, so each folder name appears at most
                        // once.
                        if (!guids.Contains(guid))
                        {
                            guids.Add(Path.GetFileName(dir));
                        }
                    }
                }
            }

            return guids.ToArray();
        }

        /// <summary>
        /// Scans ExcelData folders by creation time; a missing ExcelData folder gives an empty
        /// array.
        /// </summary>
        private static string[] FindMetadataExcelFiles(int daysOld)
        {
            List<string> guids = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            // Find Directories instead of found based on database entries.
            string logsDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExcelData");
            if (Directory.Exists(logsDir))
            {
                string[] dirs = Directory.GetDirectories(logsDir);
                foreach (string dir in dirs)
                {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    if (di.CreationTime < nowMinusDays)
                    {
                        guids.Add(Path.GetFileName(dir));
                    }
                }
            }
            return guids.ToArray();
        }

        /// <summary>
        /// Returns true when the upload folder was removed or was already gone, and false for a
        /// null id or any exception while deleting.
        /// </summary>
        private static bool DeleteUploadedData(string uploadId)
        {
            bool deleteFile = true;
            if (uploadId != null)
            {
                string uploadDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "InputData"), uploadId);
                try
                {
                    // An absent folder counts as success, so calling again for the same id still
                    // returns true.
                    if (Directory.Exists(uploadDir))
                    {
                        Directory.Delete(uploadDir, true);
                        deleteFile = true;
                    }
                    else
                    {
                        deleteFile = true;
                    }
                }
                catch (Exception ex)
                {
                    string s = ex.Message;
                    deleteFile = false;
                }
            }
            else
            {
                deleteFile = false;
            }
            if (deleteFile)
            {
                // Check first if object exists.. It may have been deleted gracefully.
                using (var context = new ApplicationDbContext()) {
                    UploadedFile uploadedFile = context.UploadedFiles
                        .Where(a => a.Id == uploadId)
                        .FirstOrDefault();
                    if (uploadedFile != null) {
                        string name = uploadedFile.FileName;
                        DateTime? timestamp = uploadedFile.UploadDateTime;
                        string by = uploadedFile.UploadedBy;
                        string timestampString = (timestamp != null) ? timestamp.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") : string.Empty;
                    }
                }
            }
            return deleteFile;
        }

        /// <summary>
        /// Deletes only the .bellelin files in the model folder. It returns true if the folder is
        /// missing, and false for a null id or any exception.
        /// </summary>
        private static bool DeleteIntermediateData(string modelId)
        {
            bool deleteFile = true;
            if (modelId != null)
            {
                string modelDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData"), modelId);
                try
                {
                    if (Directory.Exists(modelDir))
                    {
                        // Only the .bellelin files are removed; the model folder and its other files
                        // stay.
                        foreach (string file in Directory.GetFiles(modelDir, "*.bellelin"))
                        {
                            // Files are deleted one by one, so an exception partway leaves the
                            // earlier ones deleted while the method returns false.
                            File.Delete(file);
                        }
                        deleteFile = true;
                    }
                    else
                    {
                        deleteFile = true;
                    }
                }
                catch (Exception ex) { 
                    string s = ex.Message;
                    deleteFile = false; 
                }
            }
            else
            {
                deleteFile = false;
            }
            return deleteFile;
        }

        /// <summary>
        /// The parameter is the log folder name; the timer pass supplies OutputFileId values and
        /// the On... handlers pass their modelId.
        /// </summary>
        private static bool DeleteConversionLogFiles(string modelId)
        {
            bool deleteFile = true;
            if (modelId != null)
            {
                string modelLogDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion"), modelId);
                try
                {
                    if (Directory.Exists(modelLogDir))
                    {
                        Directory.Delete(modelLogDir, true);
                        deleteFile = true;
                    }
                    else
                    {
                        deleteFile = true;
                    }
                }
                catch (IOException) { deleteFile = false; }
            }
            else
            {
                deleteFile = false;
            }
            return deleteFile;
        }

        /// <summary>
        /// Removes a whole ExcelData folder. It returns true when the folder is gone or was absent,
        /// and false for a null id or an IOException.
        /// </summary>
        private static bool DeleteMetadataExcelUpload(string metadataUploadId)
        {
            bool deleteFile = true;
            if (metadataUploadId != null)
            {
                string metadataUploadDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExcelData"), metadataUploadId);
                try
                {
                    if (Directory.Exists(metadataUploadDir))
                    {
                        Directory.Delete(metadataUploadDir, true);
                        deleteFile = true;
                    }
                    else
                    {
                        deleteFile = true;
                    }
                }
                catch (IOException) { deleteFile = false; }
            }
            else
            {
                deleteFile = false;
            }
            return deleteFile;
        }

        /// <summary>
        /// Returns the number of rows deleted, as reported by ExecuteSqlCommand;
        /// RunDataRetentionRules does not use it.
        /// </summary>
        private static int DeleteLoggedEvents(int daysOld)
        {
            int count = 0;
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                // If we didn't convert the timestamps on every table. DateTime < nowMinusDays.Value won't work.
                string sql = "DELETE FROM LoggedEvents WHERE DateTime < @date";
                // The fixed-width, zero-padded format makes text comparison follow time order,
                // provided stored values use the same layout.
                string formattedDate = nowMinusDays.ToString("yyyy-MM-dd HH:mm:ss");
                // The cutoff is passed as a parameter, not spliced into the SQL text.
                count = context.Database.ExecuteSqlCommand(sql, new SQLiteParameter("@date", formattedDate));
            }
            return count;
        }
    }
}
