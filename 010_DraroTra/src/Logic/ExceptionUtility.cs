using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;

namespace DraroTra.Logic
{
    public sealed class ExceptionUtility
    {
        // All methods are static, so this can be private
        private ExceptionUtility()
        { }

        public static bool LogExceptionToFile(Exception exc, string source)
        {
            bool success = false;
            // Get the absolute path to the log file
            if (!Global.HasCompletedStep(Global.StartupSteps.AccessDataDir)) {
                return success; // data directory couldnt be accessed, we cant log this. return.
            }

            try
            {
                var dataDir = ConfigurationManager.AppSettings["DataDir"];
                // A missing or blank DataDir setting also yields false rather than throwing.
                if (string.IsNullOrWhiteSpace(dataDir))
                {
                    return false;
                }
                var logDirectory = Path.Combine(dataDir, "Logs");
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                var logFile = Path.Combine(logDirectory, "ErrorLog.txt");
                var logText = new StringBuilder();
                // Open the log file for append and write the log
                using (var fs = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs))
                {
                    logText.AppendFormat("********** {0} **********\r\n", DateTime.Now);
                    logText.AppendFormat("Info Passed To Exception Utility: {0}\r\n", source ?? "(source=null)");
                    // With a null exception only the header, the source line and the closing stars
                    // are written.
                    if (exc != null)
                    {
                        logText.AppendLine(" *** Exception ***");
                        logText.AppendLine(" " + ExceptionToString(exc));
                        var innerEx = exc.InnerException;
                        // Each nested inner exception gets its own block, from the outermost down,
                        // so the full chain is kept.
                        while(innerEx != null)
                        {
                            logText.AppendLine("  *** Inner Exception ***");
                            logText.AppendLine("  " + ExceptionToString(innerEx));
                            innerEx = innerEx.InnerException;
                        }
                        logText.AppendLine(" *** Exception End ***");
                    }
                    logText.AppendLine("*********************************************");
                    sw.Write(logText.ToString());
                    sw.Flush();
                    success = true; //logged successfully
                }
            }
            catch (IOException ioex)
            {
                var svex = WriteExceptionToString(ioex);
                // The silent-fail variant is used so a second failure while reporting this one is
                // not thrown from here.
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Error", "AppendLogFail",false, (int)LogSeverity.Error, null, svex);
            }
            catch (UnauthorizedAccessException uaex)
            {
                var svex = WriteExceptionToString(uaex);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("Error", "AppendLogFail", false, (int)LogSeverity.Error, null, svex);
            }
            return success;
        }

        public static string ExceptionToString(Exception ex)
        {
            var result = new StringBuilder();
            // Lines here end in a bare "\n" while the surrounding log uses "\r\n".
            result.AppendFormat("Type: {0}\n", ex.GetType());
            result.AppendFormat("Message: {0}\n", ex.Message);
            result.AppendFormat("HelpLink: {0}\n", ex.HelpLink);
            result.AppendFormat("TargetSite: {0}\n", ex.TargetSite);
            result.AppendFormat("Source: {0}\n", ex.Source);
            result.AppendFormat("StackTrace: {0}\n", ex.StackTrace);
            return result.ToString();
        }

        /// <summary>
        /// Traverses an AggregateException to write the exception type, message and optionally, the stack trace.. Also includes any Inner Exceptions.
        /// </summary>
        /// <param name="aex">Exception object to flatten and write to a string.</param>
        /// <returns>String containing the flattened view of the AggregateException</returns>
        public static string WriteAggregateExceptionsToString(AggregateException aex)
        {
            return WriteAggregateExceptionsToString(aex, false);
        }

        /// <summary>
        /// Traverses an AggregateException to write the exception type, message and optionally, the stack trace.. Also includes any Inner Exceptions.
        /// </summary>
        /// <param name="aex">Exception object to flatten and write to a string.</param>
        /// <param name="includeStackTrace">If true, include the Exception StackTraces for each Exception in the output string.</param>
        /// <returns>String containing the flattened view of the AggregateException</returns>
        public static string WriteAggregateExceptionsToString(AggregateException aex, bool includeStackTrace)
        {
            var sb = new StringBuilder();
            // Flatten merges nested AggregateExceptions so each leaf exception is written once at
            // the same level.
            var flatException = aex.Flatten().InnerExceptions;
            foreach (var exc in flatException)
            {
                // A line break goes before every entry, including the first, whenever more than
                // one exception is present; a single exception gets none.
                if (flatException.Count > 1)
                {
                    sb.Append("\r\n");
                }
                sb.Append(WriteExceptionToString(exc, includeStackTrace));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Traverses an Exception to write the exception type, message and optionally, the stack trace.. Also includes any Inner Exceptions.
        /// </summary>
        /// <param name="ex">Exception object to flatten and write to a string.</param>
        /// <returns>String containing the flattened view of the Exception</returns>
        public static string WriteExceptionToString(Exception ex)
        {
            return WriteExceptionToString(ex, false);
        }
        /// <summary>
        /// Traverses an Exception to write the exception type, message and optionally, the stack trace.. Also includes any Inner Exceptions.
        /// </summary>
        /// <param name="ex">Exception object to flatten and write to a string.</param>
        /// <param name="includeStackTrace">If true, include the Exception StackTraces for each Exception in the output string.</param>
        /// <returns>String containing the flattened view of the Exception</returns>
        public static string WriteExceptionToString(Exception ex, bool includeStackTrace)
        {
            var sb = new StringBuilder();
            var currentExceptionLevel = ex;
            while (currentExceptionLevel != null)
            {
                // Inner exceptions start on a new indented line; the outermost one does not.
                // Example: "[A] x\r\n  [B] y".
                if (currentExceptionLevel != ex)
                {
                    sb.Append("\r\n  ");
                }
                sb.AppendFormat("[{0}] {1}", currentExceptionLevel.GetType().Name, currentExceptionLevel.Message);
                // StackTrace is null for exceptions that were never thrown, so it is checked
                // before Trim.
                if (includeStackTrace && currentExceptionLevel.StackTrace != null)
                {
                    sb.AppendFormat(" StackTrace: {0}", currentExceptionLevel.StackTrace.Trim());
                }
                currentExceptionLevel = currentExceptionLevel.InnerException;
            }
            return sb.ToString();
        }

    }
}
