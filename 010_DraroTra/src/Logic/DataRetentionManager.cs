/*
 * Applies data-retention rules to uploaded input folders, intermediate .bellelin files, conversion
 * log folders, Excel metadata folders and logged events. Each rule is stored as a settings row
 * named "DataRetention_" plus the rule's enum name. Its value is "Delete", a day count, or
 * anything else, which is written as "Keep". The On* hooks run at pipeline events and delete at
 * once only for rules set to "Delete". RunDataRetentionRules, shaped as a thread callback, handles
 * day-count rules by finding items older than the cutoff from database dates or folder creation
 * times. The Delete* helpers remove data under the DataDir app setting and record outcomes in
 * LoggedEvents through LogAnEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Configuration;
using System.IO;
using System.Data.Entity;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.UsageLogging;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no state: each method opens and disposes its own ApplicationDbContext. Calls share
    /// nothing except the database and the folders under DataDir.
    /// </summary>
    public static class DataRetentionManager
    {
        /// <summary>
        /// Builds one DataRetentionSetting per stored row whose suffix is an exact enum name and
        /// skips rows with unknown suffixes. A row whose value is neither "Delete" nor an integer
        /// still yields a setting with both flags false, and RunDataRetentionRules then passes over
        /// it.
        /// </summary>
        public static List<DataRetentionSetting> ReadAllDataRetentionSettings()
        {
            List<DataRetentionSetting> drss = new List<DataRetentionSetting>();
            // The enum names are read up front so that each suffix can be matched exactly against
            // them.
            string[] drrNames = Enum.GetNames(typeof(DataRetentionRule));
            // The query is enumerated inside the using block, so it runs before the context is
            // disposed.
            using (var context = new ApplicationDbContext())
            {
                // Searching all the settings for ones that have a relevant prefix
                foreach (var ts in context.TesSettings.Where(a => a.Name.StartsWith("DataRetention_")).
                            Select(ts => ts))
                {
                    // System type DataRetentionRule is stored after the prefix in the setting name
                    string ruleName = ts.Name.Substring("DataRetention_".Length);
                    DataRetentionRule drr;
                    // The Contains check is needed because Enum.TryParse alone also accepts
                    // numeric strings and comma-separated names, so a row like "DataRetention_3"
                    // would otherwise map to whichever rule has that value. Both checks are
                    // case-sensitive.
                    if (drrNames.Contains(ruleName) && Enum.TryParse<DataRetentionRule>(ruleName, out drr))
                    {
                        // Setting refers to a System type here
                        DataRetentionSetting drs = new DataRetentionSetting();
                        drs.Rule = drr;
                        // The match is exact and case-sensitive, so "delete" falls through to the
                        // integer parse, fails, and leaves both flags false with Days set to 0.
                        // For example, value "30" sets Days to 30 and DeleteAfterDays to true.
                        if (string.Compare(ts.Value, "Delete") == 0)
                        { drs.DeleteNow = true; }
                        else if (int.TryParse(ts.Value, out drs.Days))
                        {
                            drs.DeleteAfterDays = true;
                        }
                        drss.Add(drs);
                    }
                }
            }
            // The list is empty when no row carries the prefix.
            return drss;
        }

        /// <summary>
        /// Returns null when no setting is stored for the rule. The On* callers then treat the
        /// rule as not set to "Delete".
        /// </summary>
        public static DataRetentionSetting ReadDataRetentionSetting(DataRetentionRule drr)
        {
            // The stored name comes from the enum member's name, so renaming a member leaves its
            // existing row unmatched.
            string ruleName = Enum.GetName(typeof(DataRetentionRule), drr);
            DataRetentionSetting drs = null;
            using (var context = new ApplicationDbContext())
            {
                // Searching all the settings for ones that have a relevant prefix
                string fn = "DataRetention_" + ruleName;
                string val = null;

                // val starts as null, and the null check below relies on it staying null when the
                // helper finds no row.
                TesSettingsHelper.GetValueByName(context, fn, ref val);
                if (val != null)
                {
                    // Setting refers to a System type here
                    drs = new DataRetentionSetting();
                    drs.Rule = drr;
                    // The value rules match ReadAllDataRetentionSettings. "Delete" wins and
                    // returns at once, and an integer sets Days. Anything else returns a setting
                    // with both flags false rather than null.
                    if (string.Compare(val, "Delete") == 0)
                    { drs.DeleteNow = true; return drs; }
                    else if (int.TryParse(val, out drs.Days))
                    {
                        drs.DeleteAfterDays = true;
                    }
                }
            }

            return drs;
        }

        /// <summary>
        /// Writes the inverse of the readers. DeleteNow is stored as "Delete"; otherwise
        /// DeleteAfterDays stores Days as a number; otherwise "Keep" is stored. DeleteNow takes
        /// precedence when both flags are set, so Days is not kept. A null argument is ignored.
        /// </summary>
        public static void WriteDataRetentionSetting(DataRetentionSetting drs)
        {
            if (drs == null)
            { return; }

            string ruleName = Enum.GetName(typeof(DataRetentionRule), drs.Rule);

            string val = "Keep";
            if (drs.DeleteNow)
            {
                val = "Delete";
            }
            else if (drs.DeleteAfterDays)
            {
                // For example, Days=14 is stored as "14" and read back as DeleteAfterDays with
                // Days 14.
                val = drs.Days.ToString();
            }
            using (var context = new ApplicationDbContext())
            {
                string fn = "DataRetention_" + ruleName;

                TesSettingsHelper.UpdateValueByName(context, fn, val);
            }
        }


        /// <summary>
        /// Runs when an upload will not be processed. It deletes the upload's InputData folder at
        /// once only when UploadedFileOnNonProc is stored as "Delete". A day-count setting for the
        /// rule is handled by RunDataRetentionRules instead.
        /// </summary>
        public static bool OnUploadedNotProcessed(string uploadId)
        {
            bool deleted = true;
            DataRetentionSetting drs = ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnNonProc);
            // A null setting means no row is stored, so nothing is deleted.
            if (drs != null && drs.DeleteNow)
            {
                DeleteUploadedData(uploadId);
            }
            return deleted;
        }

        /// <summary>
        /// Each rule is read with its own context; a rule without a stored row deletes nothing, and
        /// the later rules are still checked. modelId is used both as the viewer-data folder name
        /// and as the log folder name.
        /// </summary>
        public static bool OnDataProcessedSuccess(string uploadId, string modelId, int tpmJobId)
        {
            bool deleted = true;
            // ?.DeleteNow == true turns a missing row, which reads as null, into false without a
            // separate null check.
            if (ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcOk)?.DeleteNow == true)
            {
                DeleteUploadedData(uploadId);
            }
            if (ReadDataRetentionSetting(DataRetentionRule.BellelinFile)?.DeleteNow == true)
            {
                // The model id names the VRData folder whose .bellelin files are removed.
                DeleteIntermediateData(modelId);
            }
            if (ReadDataRetentionSetting(DataRetentionRule.LogsOnProcOk)?.DeleteNow == true)
            {
                DeleteConversionLogFiles(modelId);
            }
            return deleted;
        }

        /// <summary>
        /// Follows the same pattern as OnDataProcessedSuccess with the failure-specific upload and
        /// log rules. Intermediate .bellelin files are not touched on this path.
        /// </summary>
        public static bool OnDataProcessedFail(string uploadId, string modelId, int tpmJobId)
        {
            bool deleted = true;
            if (ReadDataRetentionSetting(DataRetentionRule.UploadedFileOnProcFail)?.DeleteNow == true)
            {
                DeleteUploadedData(uploadId);
            }
            if (ReadDataRetentionSetting(DataRetentionRule.LogsOnProcFail)?.DeleteNow == true)
            {
                DeleteConversionLogFiles(modelId);
            }

            return deleted;
        }

        /// <summary>
        /// Deletes the ExcelData folder for the id at once only under a "Delete" setting.
        /// </summary>
        public static bool OnMetadataExcelUpload(string metadataUploadId)
        {
            bool deleted = true;
            if (ReadDataRetentionSetting(DataRetentionRule.ExcelMetadata)?.DeleteNow == true)
            {
                DeleteMetadataExcelUpload(metadataUploadId);
            }

            return deleted;
        }


        // thread callback which checks for things that need to be deleted.
        public static void RunDataRetentionRules(Object state)
        {
            // Settings are reread on every run, so values written by WriteDataRetentionSetting
            // take effect on the next pass.
            List<DataRetentionSetting> drss = ReadAllDataRetentionSettings();
            foreach (DataRetentionSetting drs in drss)
            {
                // Rules set to "Delete" or to anything else are skipped here; immediate deletion
                // happens only in the On* hooks.
                if (drs.DeleteAfterDays == false)
                { continue; }
                // Each case finds candidates dated before the current local time minus drs.Days
                // and deletes them one by one. For example, Days=7 targets items older than seven
                // days. A rule with no case is ignored.
                switch (drs.Rule) {
                    case DataRetentionRule.UploadedFileOnNonProc:
                        {
                            // The candidates are uploads that have no ConversionLogs row at all.
                            string[] uploadIds = FindUploadedFileNonProc(drs.Days);
                            foreach (string uploadId in uploadIds)
                            {
                                DeleteUploadedData(uploadId);
                            }
                        }
                        break;
                    case DataRetentionRule.UploadedFileOnProcFail:
                        {
                            // The candidates are uploads whose conversion log status is anything
                            // other than "Ok".
                            string[] uploadIds = FindUploadedFileProc(drs.Days, false);
                            foreach (string uploadId in uploadIds)
                            {
                                DeleteUploadedData(uploadId);
                            }
                        }
                        break;
                    case DataRetentionRule.UploadedFileOnProcOk:
                        {
                            string[] uploadIds = FindUploadedFileProc(drs.Days, true);
                            foreach (string uploadId in uploadIds)
                            {
                                DeleteUploadedData(uploadId);
                            }
                        }
                        break;
                    case DataRetentionRule.BellelinFile:
                        {
                            // Model ids come from ModelFiles by ModifiedDate. Only their .bellelin
                            // files are deleted; the folder and the row stay.
                            string[] modelIds = FindModelFiles(drs.Days);
                            foreach (string modelId in modelIds)
                            {
                                DeleteIntermediateData(modelId);
                            }
                        }
                        break;
                    case DataRetentionRule.LogsOnProcFail:
                        {
                            // Log folders are picked by the conversion log's completion time, not
                            // by the folder's own date.
                            string[] modelIds = FindLogFiles(drs.Days, false);
                            foreach (string modelId in modelIds)
                            {
                                DeleteConversionLogFiles(modelId);
                            }
                        }
                        break;
                    case DataRetentionRule.LogsOnProcOk:
                        {
                            string[] modelIds = FindLogFiles(drs.Days, true);
                            foreach (string modelId in modelIds)
                            {
                                DeleteConversionLogFiles(modelId);
                            }
                        }
                        break;
                    case DataRetentionRule.ExcelMetadata:
                        {
                            // These ids come from ExcelData folder names and creation times, not
                            // from the database.
                            string[] metadataUploadIds = FindMetadataExcelFiles(drs.Days);
                            foreach (string metadataUploadId in metadataUploadIds)
                            {
                                // Metadata uploads use DeleteMetadataExcelUpload and the ExcelData
                                // folder. The immediate hook OnMetadataExcelUpload calls
                                // DeleteMetadataExcelUpload as well.
                                DeleteMetadataExcelUpload(metadataUploadId);
                            }
                        }
                        break;
                    case DataRetentionRule.EventLog:
                        {
                            // Event pruning works on the rows directly, so no id list is gathered.
                            DeleteLoggedEvents(drs.Days);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Left-joins old uploads to ConversionLogs on InputFileId and keeps the rows with no
        /// matching log. An upload with several logs yields several non-null rows and is skipped.
        /// Uploads with a null UploadDateTime are never returned.
        /// </summary>
        private static string[] FindUploadedFileNonProc(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            // The cutoff uses local time, and the comparison is strictly less than, so an item
            // dated exactly at the cutoff is kept.
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                // break down the complex linq query
                var step1 = context.UploadedFiles.Where(uf => uf.UploadDateTime.HasValue && uf.UploadDateTime < nowMinusDays).Select(uf => uf.Id);
                var step2 = from uf in step1 // Select returns a string IEnumerable
                            join fcl in context.ConversionLogs on uf equals fcl.InputFileId into logs
                            from fcl in logs.DefaultIfEmpty()
                            select new
                            {
                                uf,
                                fcl
                            };
                // strip out those that had processing records
                foreach (var joined in step2)
                {
                    // DefaultIfEmpty turns a missing log into null, which marks the upload as
                    // never processed.
                    if (joined.fcl == null)
                    {
                        resultIds.Add(joined.uf);
                    }
                }
            }

            return resultIds.ToArray();
        }

        /// <summary>
        /// Joins old uploads to the TpmStatus of each of their logs. Uploads without logs and logs
        /// with a null status are dropped. An id is added once per matching log, so it can appear
        /// more than once. DeleteUploadedData accepts a folder that is already gone.
        /// </summary>
        private static string[] FindUploadedFileProc(int daysOld, bool procOk)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                var step1 = context.UploadedFiles.Where(uf => uf.UploadDateTime.HasValue && uf.UploadDateTime < nowMinusDays).
                    Select(uf => uf.Id);
                var step2 = from uf in step1 // Select returns a string IEnumerable
                            join fcl in context.ConversionLogs on uf equals fcl.InputFileId into logs
                            from fcl in logs.Select(fcl => fcl.TpmStatus).DefaultIfEmpty()
                            where fcl != null
                            select new
                            {
                                uf,
                                fcl
                            };
                // keep those whose processing result matches
                foreach (var joined in step2)
                {
                    // Only the exact, case-sensitive status "Ok" counts as success, and any other
                    // status counts as failed. For example, with procOk=false an upload whose
                    // status is "Error" is kept.
                    bool succeeded = string.Compare(joined.fcl, "Ok") == 0;
                    if (procOk == succeeded)
                    {
                        resultIds.Add(joined.uf);
                    }
                }
            }

            return resultIds.ToArray();
        }

        /// <summary>
        /// Collects the ids of ModelFiles rows last modified before the cutoff and leaves the rows
        /// in the database.
        /// </summary>
        private static string[] FindModelFiles(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                var modelFiles = context.ModelFiles.Where(mf => mf.ModifiedDate < nowMinusDays).Select(mf => mf.Id).Select(mf => mf);
                foreach (var modelFile in modelFiles)
                {
                    resultIds.Add(modelFile);
                }
            }

            return resultIds.ToArray();
        }

        /// <summary>
        /// Selects conversion logs completed before the cutoff whose status matches procOk and
        /// returns their OutputFileId. The caller uses that id as the model id naming the log
        /// folder. Logs with no completion time are never returned.
        /// </summary>
        private static string[] FindLogFiles(int daysOld, bool procOk)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                var fileLogs = context.ConversionLogs.Where(fcl => fcl.TpmCompletedDateTime.HasValue && fcl.TpmCompletedDateTime < nowMinusDays).Select(fcl => fcl);
                foreach (var fileLog in fileLogs)
                {
                    bool succeeded = string.Compare(fileLog.TpmStatus, "Ok") == 0;
                    if (procOk == succeeded)
                    {
                        resultIds.Add(fileLog.OutputFileId);
                    }
                }
            }

            return resultIds.ToArray();
        }

        private static string[] FindUploadedFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            return resultIds.ToArray();
        }

        private static string[] FindModelFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);

            return resultIds.ToArray();
        }

        private static string[] FindLogFilesNotMentionedInDatabase(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            // Lists subfolders of DataDir/Logs/FileConversion created before the cutoff, by folder
            // name, without consulting the database. The Contains check keeps each name once.
            string logPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion");
            if (Directory.Exists(logPath))
            {
                string[] modelDirs = Directory.GetDirectories(logPath);
                foreach (string modelDir in modelDirs)
                {
                    DirectoryInfo di = new DirectoryInfo(modelDir);
                    if (di.CreationTime < nowMinusDays)
                    {
                        string modelId = Path.GetFileName(modelDir);
                        if (!resultIds.Contains(modelId))
                        {
                            resultIds.Add(Path.GetFileName(modelDir));
                        }
                    }
                }
            }
            return resultIds.ToArray();
        }

        /// <summary>
        /// Returns ExcelData subfolder names whose creation time is before the cutoff. A missing
        /// ExcelData folder yields an empty array.
        /// </summary>
        private static string[] FindMetadataExcelFiles(int daysOld)
        {
            List<string> resultIds = new List<string>();
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            string excelDataPath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExcelData");
            if (Directory.Exists(excelDataPath))
            {
                string[] excelDirs = Directory.GetDirectories(excelDataPath);
                foreach (string excelDir in excelDirs)
                {
                    DirectoryInfo di = new DirectoryInfo(excelDir);
                    if (di.CreationTime < nowMinusDays)
                    {
                        resultIds.Add(Path.GetFileName(excelDir));
                    }
                }
            }
            return resultIds.ToArray();
        }

        // delete everything with the appropriate upload id
        private static bool DeleteUploadedData(string uploadId)
        {
            // Removes DataDir/InputData/<uploadId> recursively and records DeleteUpload or
            // DeleteUploadFailed in LoggedEvents. A folder that does not exist counts as success,
            // while a null id counts as failure. The UploadedFiles row is only read for the log
            // text and is not removed.
            bool deleted = true;
            string failureString = null;
            if (uploadId != null)
            {
                string uploadDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "InputData"), uploadId);
                try
                {
                    if (Directory.Exists(uploadDir))
                    { Directory.Delete(uploadDir, true); }
                }
                catch (Exception ex)
                {
                    // Any exception during the delete is caught and turned into text, so it goes
                    // into the failure event instead of propagating.
                    failureString = ExceptionUtility.WriteExceptionToString(ex);
                    deleted = false;
                }
            }
            else
            {
                deleted = false;
            }
            if (deleted)
            {
                using (var context = new ApplicationDbContext())
                {
                    string fileName = null;
                    string uploadDateTime = null;
                    string uploadedBy = null;
                    // The row is looked up after the folder is gone. If the row is missing, the
                    // log text has an empty name, user and time.
                    var upInfo = context.UploadedFiles.FirstOrDefault(a => a.Id == uploadId);
                    if (upInfo != null)
                    {
                        fileName = upInfo.FileName;
                        if (upInfo.UploadDateTime.HasValue)
                        {
                            uploadDateTime = upInfo.UploadDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        }
                        uploadedBy = upInfo.UploadedBy;
                    }
                    // For example, file "a.txt" uploaded by "u1" gives "a.txt uploadedby u1 on "
                    // followed by the formatted upload time.
                    string suppliedData = string.Format("{0} uploadedby {1} on {2}", fileName, uploadedBy, uploadDateTime);
                    LogAnEvent(context, "DataRetention", "DeleteUpload", false, 1, null, suppliedData);
                }
            }
            else
            {
                using (var context = new ApplicationDbContext())
                {
                    string suppliedData = string.Format("id={0} {1}", uploadId, failureString);
                    LogAnEvent(context, "DataRetention", "DeleteUploadFailed", false, 1, null, suppliedData);
                }
            }

            return deleted;
        }

        // delete everything with the appropriate model id
        private static bool DeleteIntermediateData(string modelId)
        {
            // Deletes only the top-level *.bellelin files inside DataDir/VRData/<modelId>;
            // subfolders are not searched. An absent folder counts as success, and any exception
            // is caught and logged as DeleteBellelinFailed.
            bool deleted = true;
            string failureString = null;

            if (modelId != null)
            {
                string vrDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData"), modelId);
                try
                {
                    if (Directory.Exists(vrDir))
                    {
                        // Directory.GetFiles with "*.bellelin" matches every file ending in .bellelin.
                        // The folder itself is kept.
                        string[] bellelinFiles = Directory.GetFiles(vrDir, "*.bellelin");
                        foreach (string bellelinPath in bellelinFiles)
                        {
                            File.Delete(bellelinPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failureString = ExceptionUtility.WriteExceptionToString(ex);
                    deleted = false;
                }
            }
            else
            {
                deleted = false;
            }

            if (deleted)
            {
                using (var context = new ApplicationDbContext())
                {
                    string suppliedData = string.Format("{0}", modelId);
                    LogAnEvent(context, "DataRetention", "DeleteBellelin", false, 1, null, suppliedData);
                }
            }
            else
            {
                using (var context = new ApplicationDbContext())
                {
                    string suppliedData = string.Format("id={0} {1}", modelId, failureString);
                    LogAnEvent(context, "DataRetention", "DeleteBellelinFailed", false, 1, null, suppliedData);
                }
            }
            return deleted;
        }

        // delete everything with the appropriate model id
        private static bool DeleteConversionLogFiles(string modelId)
        {
            // Removes DataDir/Logs/FileConversion/<modelId> recursively. Only IOException is
            // caught, so other exceptions such as UnauthorizedAccessException reach the caller. A
            // caught failure writes no event and just returns false.
            bool deleted = true;

            if (modelId != null)
            {
                string clDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Logs", "FileConversion"), modelId);
                try
                {
                    if (Directory.Exists(clDir))
                    { Directory.Delete(clDir, true); }
                }
                catch (IOException)
                {
                    deleted = false;
                }
            }
            else
            {
                deleted = false;
            }

            if (deleted)
            {
                using (var context = new ApplicationDbContext())
                {
                    string suppliedData = string.Format("{0}", modelId);
                    LogAnEvent(context, "DataRetention", "DeleteLogFiles", false, 1, null, suppliedData);
                }
            }
            return deleted;
        }

        // delete everything with the appropriate metadataUploadId id
        private static bool DeleteMetadataExcelUpload(string metadataUploadId)
        {
            // Uses the same pattern as DeleteConversionLogFiles for
            // DataDir/ExcelData/<metadataUploadId>, including catching only IOException and
            // logging only success.
            bool deleted = true;
            if (metadataUploadId != null)
            {
                string excelDataDir = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExcelData"), metadataUploadId);
                try
                {
                    if (Directory.Exists(excelDataDir))
                    {
                        Directory.Delete(excelDataDir, true);
                    }
                }
                catch (IOException)
                {
                    deleted = false;
                }
            }
            else
            {
                deleted = false;
            }

            if (deleted)
            {
                using (var context = new ApplicationDbContext())
                {
                    string suppliedData = string.Format("{0}", metadataUploadId);
                    LogAnEvent(context, "DataRetention", "DeleteMetadataExcel", false, 1, null, suppliedData);
                }
            }
            return deleted;
        }

        // delete any logged events older than a certain amount
        private static void DeleteLoggedEvents(int daysOld)
        {
            // Removes every LoggedEvents row dated before the cutoff and saves, and only then logs
            // DeleteEventLogs. The new record is therefore written after the removal and is not
            // pruned with the old ones.
            DateTime now = DateTime.Now;
            DateTime nowMinusDays = now.AddDays(-daysOld);
            using (var context = new ApplicationDbContext())
            {
                // The query is not run until RemoveRange enumerates it, which loads the matching
                // rows into the context before marking them deleted.
                IEnumerable<LoggedEvent> les =
                    context.LoggedEvents
                        .Where(b => b.DateTime < nowMinusDays);

                context.LoggedEvents.RemoveRange(les);
                context.SaveChanges();

                // nowMinusDays is formatted with the current culture's default date and time
                // format.
                string suppliedData = string.Format("Deleted all logged events older than {0}", nowMinusDays);
                LogAnEvent(context, "DataRetention", "DeleteEventLogs", false, 1, null, suppliedData);
            }
        }


        // Logs an event to the data log.  
        private static void LogAnEvent(ApplicationDbContext context, string category,  string name, bool isUserAction, int importance, 
                    string userId, string suppliedData)
        {
            // Each event is saved at once with its own SaveChanges, which also commits any other
            // pending changes on the passed context. The timestamp uses local time, matching the
            // local cutoffs used for pruning.
            LoggedEvent le = new LoggedEvent { DateTime = DateTime.Now, Category = category, Name = name, IsUserAction = isUserAction, Importance = importance,
                UserId = userId, SuppliedData = suppliedData };
            context.LoggedEvents.Add(le);
            context.SaveChanges();
        }
    }
}
