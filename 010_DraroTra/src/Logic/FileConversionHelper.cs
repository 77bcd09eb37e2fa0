/*
 * Submits an uploaded file to TPM over a socket connection and looks up TPM process names in the
 * application database. SubmitFileToTpm opens a connection and, when Global.HealthAnalyser is set,
 * has it check that the master is reachable and the credentials work. It then chooses a submission
 * call from the TpmDirectSubmission app setting and logs every outcome through UsageLogHelper.
 * DecideTpmProcess and IsValidProcess each open their own short-lived ApplicationDbContext to read
 * the TpmProcesses table.
 */
namespace DraroTra.Logic {

   using System;
   using System.Configuration;
   using System.IO;
   using System.Linq;
   using DraroTra.EFContext.Application;
   using DraroTra.EFModels.TpmFileConversion;
   using DraroTra.Logic.TpmSocket;
   using DraroTra.TCPServerLib;

   /// <summary>
   /// Includes methods used in file conversion for different experiences
   /// </summary>
   public static partial class FileConversionHelper {

      /// <summary>
      /// Submits a file to TPM
      /// </summary>
      /// <param name="uploadedFilePath">File path on DMS</param>
      /// <param name="processName">Tpm process name</param>
      /// <param name="optionsString">Options string to be used in TPM job conversion</param>
      /// <param name="startTime">Specific start date and time for TPM to pick job</param>
      /// <param name="tpmJobId">Id of the submitted TPM job, -1 if none</param>
      /// <returns>File upload status</returns>
      public static bool SubmitFileToTpm(string uploadedFilePath, string processName, string optionsString, DateTime? startTime, out int tpmJobId) {
         bool hasUploadFileSucceeded = false;
         // The out value is set to -1 first, so any path that never reaches a submit call,
         // including an early exception, reports no job.
         tpmJobId = -1;
         string sourceFilePath = uploadedFilePath;
         string processToPerform = processName;
         string optionsToUse = optionsString;
         try {
            using (var newConnectionToTpm = new SocketConnectionToTpm()) {
               // Both flags start false, so when Global.HealthAnalyser is null nothing is
               // submitted and the "master service isn't running" message is logged.
               bool ableToConnectToMaster = false;
               bool tpmCredentialsAreOk = false;
               if (Global.HealthAnalyser != null) {
                  Global.HealthAnalyser.EnsureTpmConnectionOk(newConnectionToTpm, out ableToConnectToMaster, out tpmCredentialsAreOk);
               }
               if (ableToConnectToMaster && tpmCredentialsAreOk) {
                  bool submitJobUsingDmsFile = true;
                  bool tpmDirectSubmissionMode = false;
                  // Only a value that parses to false selects SubmitJob; a missing or unparseable
                  // value such as "yes" leaves submitJobUsingDmsFile true and selects
                  // SubmitJobDirect.
                  if (bool.TryParse(ConfigurationManager.AppSettings["TpmDirectSubmission"], out tpmDirectSubmissionMode) && (!tpmDirectSubmissionMode)) {
                     submitJobUsingDmsFile = false;
                  }
                  if (!submitJobUsingDmsFile) {
                     string zippedFilePath = $"{sourceFilePath}.zip";
                     if (File.Exists(zippedFilePath)) {
                        File.Delete(zippedFilePath);
                     }
                  }
                  if (!submitJobUsingDmsFile) {
                     tpmJobId = newConnectionToTpm.SubmitJob(processToPerform, sourceFilePath, optionsToUse, startTime);
                  } else {
                     tpmJobId = newConnectionToTpm.SubmitJobDirect(processToPerform, sourceFilePath, optionsToUse, startTime);
                  }
                  // Either submit call returning -1 counts as failure; any other id is logged and
                  // makes the method return true.
                  if (tpmJobId == -1) {
                     var errorMessage = $"Failed to submit Tpm job for process: {processToPerform} filename: {sourceFilePath} options: {optionsToUse}";
                     UsageLogHelper.AddUsageLogEntry("FileUpload", "TpmSubmitFail", false, (int)LogSeverity.Error, null, errorMessage);
                  } else {
                     var tpmStatusMessage = $"Submited file {Path.GetFileName(sourceFilePath)} to TPM as jobId: {tpmJobId} process: {processToPerform} filename: {sourceFilePath} options: {optionsToUse}";
                     UsageLogHelper.AddUsageLogEntry("FileUpload", "TpmSubmitOk", false, (int)LogSeverity.Info, null, tpmStatusMessage);
                     hasUploadFileSucceeded = true;
                  }
               }

               // Runs after the submit branch; when both checks passed, neither message below
               // applies and nothing more is logged.
               if (ableToConnectToMaster && (!tpmCredentialsAreOk)) {
                  var errorMessage = $"Couldn't submit file {sourceFilePath} to TPM because user credentials are invalid.";
                  UsageLogHelper.AddUsageLogEntry("FileUpload", "TpmSubmitFail", false, (int)LogSeverity.Info, null, errorMessage);
               } else if (!ableToConnectToMaster) {
                  var errorMessage = $"Couldn't submit file {sourceFilePath} to TPM because the master service isn't running.";
                  UsageLogHelper.AddUsageLogEntry("FileUpload", "TpmSubmitFail", false, (int)LogSeverity.Info, null, errorMessage);
               }
            }
         } catch (Exception ex) {
            // Any exception from connecting, the health check, the file delete or submission is
            // logged as an error, and the method returns false.
            var exceptionFormatted = ExceptionUtility.WriteExceptionToString(ex);
            var errorMessage = $"Failure during connection/submit to TPM. {exceptionFormatted}";
            UsageLogHelper.AddUsageLogEntry("FileUpload", "TpmSubmitFail", false, (int)LogSeverity.Error, null, errorMessage);
         }

         return hasUploadFileSucceeded;
      }

      /// <summary>
      /// Returns the name of whichever TpmProcesses row FirstOrDefault yields, with no ordering
      /// applied, or "DefaultExperience" when the table is empty.
      /// </summary>
      public static string DecideTpmProcess() {
         string defaultProcess = "DefaultExperience";
         using (var dbContext = new ApplicationDbContext()) {
            var processToPerform = dbContext.TpmProcesses.FirstOrDefault();
            if (processToPerform != null) {
               defaultProcess = processToPerform.Name;
            }
         }
         return defaultProcess;
      }

      public static bool IsValidProcess(string processName) {
         bool isProcessValid = false;
         using (var dbContext = new ApplicationDbContext()) {
            // True when at least one row has exactly this name, so duplicate names still give
            // true; a null name gives true only if the query matches a row.
            isProcessValid = dbContext.TpmProcesses.Where(a => a.Name == processName).Any();
         }
         return isProcessValid;
      }
   }
}
