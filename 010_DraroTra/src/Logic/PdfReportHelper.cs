/*
 * Gathers the comments of a multi-user session into a DataTable, writes that table and a one-row
 * field table out as CSV-style text, and starts production of a PDF report from them.
 * GetSessionCommentInfo fills the table that MakeTableCsvForSessionCommentReport and
 * MakeAttachFileForSessionCommentReport then write out, and each Filename it builds is listed
 * under a %TS_3DPDF_TEMPLATEDIR% path, the same name RunCadverterToCreatePdfReport sets as an
 * environment variable. The PDF is requested either as a TPM job that is also logged in the
 * database, or by starting the converter executable directly as a hidden process that keeps
 * running after the method returns. The class has no fields, and each database read opens and
 * disposes its own context.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic
{
    /// <summary>
    /// Static helpers that keep no state; callers pass in every table, stream and path.
    /// </summary>
    public static class PdfReportHelper
    {
        /// <summary>
        /// Returns a "Comments" table with one row per comment of the named session, numbered from
        /// 1 in order of last modification; a null or blank modelId takes comments of every model,
        /// otherwise only those whose ModelId matches.
        /// </summary>
        public static System.Data.DataTable GetSessionCommentInfo(string sessionName, string modelId)
        {
            DataTable dt = new DataTable("Comments");
            dt.Columns.Add("Index", typeof(int));
            dt.Columns.Add("Author", typeof(string));
            dt.Columns.Add("DateTime", typeof(DateTime));
            dt.Columns.Add("Notes", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Filename", typeof(string));

            // Putting the blank check inside the query keeps one query for both cases: when
            // anyModel is true the model clause is always satisfied.
            bool anyModel = String.IsNullOrWhiteSpace(modelId);

            int nComment = 1;
            using (var context = new ApplicationDbContext())
            {
                // The Users lookup with DefaultIfEmpty is a left join, so a comment whose author
                // has no user record still yields a row with u null; the projection below reads
                // nothing from u.
                var vcJoin = (from vc in context.MultiUserSessionComments
                              where vc.SessionName == sessionName
                                  && (anyModel || vc.ModelId == modelId)
                              from u in context.Users.Where(u => u.Id == vc.AuthorUserId).DefaultIfEmpty()
                              select new { vc = vc, u = u });
                // Rows are ordered by ModifiedDate, while the DateTime column receives
                // CreatedDate, so the dates shown need not be ascending.
                var vcJoinOrdered = vcJoin.OrderBy(h => h.vc.ModifiedDate);
                // Projecting to these six fields limits what the database returns; the query only
                // runs when the foreach enumerates it, which has to happen before the context is
                // disposed.
                var vcBrief = vcJoinOrdered.Select(h => new
                                                {
                                                    Id = h.vc.Id,
                                                    AuthorName = h.vc.AuthorName,
                                                    Type = h.vc.Type,
                                                    Text = h.vc.Text,
                                                    CreatedDate = h.vc.CreatedDate,
                                                    FileExtension = h.vc.FileExtension
                                                });

                foreach (var vc in vcBrief)
                {
                    var commentRow = dt.Rows.Add();
                    // Post-increment gives the first row Index 1, the second 2, and so on.
                    commentRow["Index"] = nComment++;
                    // The file name is the comment Id with its extension appended, e.g. Id "abc"
                    // and ".png" give "abc.png"; a null extension leaves just the Id, because
                    // string concatenation treats null as empty.
                    commentRow["Filename"] = vc.Id + vc.FileExtension;
                    commentRow["Author"] = vc.AuthorName;
                    commentRow["Type"]   = vc.Type;
                    commentRow["Notes"] = vc.Text;
                    commentRow["DateTime"] = vc.CreatedDate;
                    // Marks the new row Unchanged so the table carries no pending edits.
                    commentRow.AcceptChanges();
                }
            }

            return dt;
        }

        /// <summary>
        /// Writes the comment table as CSV with no header row, preceded by a line of six column
        /// widths, one per column of the GetSessionCommentInfo table in order, so Index and
        /// Filename get width 0; returns true whenever it completes, and disposing the writer also
        /// closes resultStream.
        /// </summary>
        public static bool MakeTableCsvForSessionCommentReport(System.Data.DataTable dt, System.IO.Stream resultStream)
        {
            bool fSucceeded = true;

            using (StreamWriter resultWriter = new StreamWriter(resultStream, UTF8Encoding.UTF8))
            {
                int nRow = dt.Rows.Count;
                int nCol = dt.Columns.Count;

                // Write the column widths
                resultWriter.WriteLine(@"0,20,25,50,10,0");

                // Write each data row
                for (int iRow = 0; iRow < nRow; ++iRow)
                {
                    for (int iCol = 0; iCol < nCol; ++iCol)
                    {
                        var value = dt.Rows[iRow][iCol];
                        // DBNull fields are written as a single space rather than left empty.
                        if (value != DBNull.Value)
                        {
                            string csvField = value.ToString();
                            // A field containing a quote has each quote doubled and is wrapped in
                            // quotes, e.g. He said "hi", ok becomes "He said ""hi"", ok"; a field
                            // with only a comma just gets wrapped, e.g. a,b becomes "a,b".
                            if (csvField.Contains('"'))
                            {
                                csvField = "\"" + csvField.Replace("\"", "\"\"") + "\"";
                            }
                            else if (csvField.Contains(','))
                            {
                                csvField = "\"" + csvField + "\"";
                            }
                            resultWriter.Write(csvField);
                        }
                        else
                        {
                            resultWriter.Write(" ");
                        }
                        // Every field except the last is followed by a comma, and the last by
                        // CRLF, so each row ends with CRLF.
                        if (iCol != nCol - 1)
                        {
                            resultWriter.Write(",");
                        }
                        else
                        {
                            resultWriter.Write("\r\n");
                        }
                    }
                }

                // Pushes buffered text into resultStream before the using block disposes the
                // writer and with it the stream.
                resultWriter.Flush();
            }

            return fSucceeded;
        }

        /// <summary>
        /// Writes the attachment list: for each comment row, its file path under
        /// %TS_3DPDF_TEMPLATEDIR% on one line and its Type on the next, then the CSV table path and
        /// the MetaData tag as the final two lines; returns true whenever it completes.
        /// </summary>
        public static bool MakeAttachFileForSessionCommentReport(System.Data.DataTable dt, System.IO.Stream resultStream)
        {
            bool fSucceeded = true;

            using (StreamWriter resultWriter = new StreamWriter(resultStream, UTF8Encoding.UTF8))
            {
                // Write each comment listing filename & mime type
                // The report files need to be created in a specific way:
                //   No extraneous blank lines
                //   The AttachFile file must end with the tableData file and MetaData tag
                for (int iRow = 0, nRows = dt.Rows.Count; iRow < nRows; ++iRow)
                {
                    // The %TS_3DPDF_TEMPLATEDIR% token is written literally, not expanded; the
                    // pairs follow the table's row order, which is the Index order.
                    resultWriter.WriteLine(@"%TS_3DPDF_TEMPLATEDIR%\" + dt.Rows[iRow]["Filename"]);
                    resultWriter.WriteLine(dt.Rows[iRow]["Type"]);
                }
                resultWriter.WriteLine(@"%TS_3DPDF_TEMPLATEDIR%\tableData.csv");
                resultWriter.WriteLine("MetaData");

                resultWriter.Flush();
            }

            return fSucceeded;
        }

        /// <summary>
        /// Returns a one-row "FieldInfo" table holding today's date, the session name and the
        /// creator of the session's most recently started instance; an unknown session still yields
        /// a row, with an empty Presenter.
        /// </summary>
        public static System.Data.DataTable GetRequiredFieldInfo(string sessionName)
        {
            DataTable dt = new DataTable("FieldInfo");
            dt.Columns.Add("Date", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Presenter", typeof(string));

            var creatorName = "";
            using (var context = new ApplicationDbContext())
            {
                // FirstOrDefault after the descending StartTime sort picks the latest instance, or
                // null when the session has none.
                creatorName = context.MultiUserSessionInstances
                    .Where(a => a.SessionName == sessionName)
                    .OrderByDescending(a => a.StartTime)
                    .Select(a => a.CreatorName)
                    .FirstOrDefault();
            }

            var dataRow = dt.Rows.Add();
            // DateTime.Now is the server's local time, and in a custom format "/" is replaced by
            // the current culture's date separator, so the separator can differ from a slash.
            dataRow["Date"] = DateTime.Now.ToString("dd/MM/yy"); // 21/02/18
            dataRow["Name"] = sessionName;
            dataRow["Presenter"] = creatorName ?? "";

            return dt;
        }

        /// <summary>
        /// Writes any DataTable as CSV: a header line of column names, then one CRLF-terminated
        /// line per row; DBNull fields are left empty, and the method returns true whenever it
        /// completes.
        /// </summary>
        public static bool WriteDataTableAsCsv(System.Data.DataTable dt, System.IO.Stream resultStream)
        {
            bool fSucceeded = true;

            using (StreamWriter resultWriter = new StreamWriter(resultStream, UTF8Encoding.UTF8))
            {
                // Write each header
                int nCol = dt.Columns.Count;
                for (int iCol = 0; iCol < nCol; ++iCol)
                {
                    // Column names are written without any quoting or escaping.
                    string csvField = dt.Columns[iCol].ColumnName;
                    resultWriter.Write(csvField);

                    if (iCol != nCol - 1)
                    {
                        resultWriter.Write(",");
                    }
                    else
                    {
                        resultWriter.Write("\r\n");
                    }
                }

                // Write each data row
                int nRow = dt.Rows.Count;
                for (int iRow = 0; iRow < nRow; ++iRow)
                {
                    for (int iCol = 0; iCol < nCol; ++iCol)
                    {
                        var value = dt.Rows[iRow][iCol];
                        if (value != DBNull.Value)
                        {
                            string csvField = value.ToString();
                            // A value that both starts and ends with a quote gains two more quotes
                            // on each side, e.g. "x" becomes """x""".
                            if (csvField.StartsWith("\"") && csvField.EndsWith("\""))
                            {
                                csvField = "\"\"" + csvField + "\"\"";
                            }
                            // This is a separate if, not else-if, so the comma check also applies
                            // to a value changed above; a plain a,b becomes "a,b".
                            if (csvField.Contains(','))
                            {
                                csvField = "\"" + csvField + "\"";
                            }
                            resultWriter.Write(csvField);
                        }
                        // Same separator rule as the header line: a comma between fields, CRLF
                        // after the last.
                        if (iCol != nCol - 1)
                        {
                            resultWriter.Write(",");
                        }
                        else
                        {
                            resultWriter.Write("\r\n");
                        }
                    }
                }

                resultWriter.Flush();
            }

            return fSucceeded;
        }

        /// <summary>
        /// Submits a SessionCommentsPdf job for the given file to TPM, logs the outcome, saves a
        /// TpmInputInfo row and a file-conversion log entry, and returns the job id; -1 is the
        /// value before SubmitFileToTpm sets it.
        /// </summary>
        public static int SendReportDataToTpm(string tesInstDir, string tesDataDir, string baseUrl, string fileGuid, string bellelinFilePath, string sessionName, string modelId)
        {
            // Send File
            int iJobId = -1;

            string tpmProcess = "SessionCommentsPdf";

            StringBuilder inputParameters = new StringBuilder();
            // The options form one string of name/value pairs such as ServerUrl "<url>" OutputId
            // <guid> TesInstDir "<dir>"; the URL, directories and session name are quoted,
            // OutputId and ModelId are not.
            inputParameters.AppendFormat(@"ServerUrl ""{0}""", baseUrl);
            inputParameters.AppendFormat(@" OutputId {0}", fileGuid);
            // Trailing backslashes are trimmed so none sits directly before the closing quote,
            // e.g. C:\Tes\ becomes C:\Tes; a null directory throws NullReferenceException here.
            tesInstDir = tesInstDir.TrimEnd('\\');
            tesDataDir = tesDataDir.TrimEnd('\\');
            inputParameters.AppendFormat(@" TesInstDir ""{0}""", tesInstDir);
            inputParameters.AppendFormat(@" TesDataDir ""{0}""", tesDataDir);
            inputParameters.AppendFormat(@" SessionName ""{0}""", sessionName);
            inputParameters.AppendFormat(@" ModelId {0}", modelId);
            string tpmOptions = inputParameters.ToString();

            // A failed submission does not stop the method: the database records below are written
            // either way, with whatever job id the call left.
            if (!FileConversionHelper.SubmitFileToTpm(bellelinFilePath, tpmProcess, tpmOptions, null, out iJobId))
            {
                // Both outcomes are logged at Info severity; only the success entry includes the
                // job id and the options.
                UsageLogHelper.AddUsageLogEntry(
                    "TpmJobSubmission",
                    "Error",
                    false,
                    (int)LogSeverity.Info,
                    null,
                    string.Format("File {0} (Id={1})", Path.GetFileName(bellelinFilePath), fileGuid)
                );
            }
            else
            {
                UsageLogHelper.AddUsageLogEntry(
                    "TpmJobSubmission",
                    "Success",
                    false,
                    (int)LogSeverity.Info,
                    null,
                    string.Format(
                        "File {0} (Id={1}) TPM JobId={2}, TPMProcess={3}, TPMOptions={4}",
                        Path.GetFileName(bellelinFilePath),
                        fileGuid,
                        iJobId,
                        tpmProcess,
                        tpmOptions
                    )
                );
            }

            // Add DB log item
            string databaseId = fileGuid;
            string errorMessage = null;
            string tpmInputInfoId = null;
            // Saves a TpmInputInfo with a new GUID in its own short-lived context so that its Id
            // can link the conversion log below.
            using (ApplicationDbContext context = (new ApplicationDbContext()))
            {
                var tpmInputInfo = new EFModels.FileConversion.TpmInputInfo
                {
                    Id = Guid.NewGuid().ToString(),
                    Description = string.Format(@"Session ""{0}"" with ModelId ""{1}""", sessionName, modelId),
                    RequestDateTime = DateTime.Now
                };
                context.TpmInputInfo.Add(tpmInputInfo);
                context.SaveChanges();
                tpmInputInfoId = tpmInputInfo.Id;
            }
            string notifyParameters = null;
            using (ApplicationDbContext context = (new ApplicationDbContext()))
            {
                StringBuilder emailNotifyLine = new StringBuilder();
                string tmp = null;
                // The notification setting is used only when the lookup succeeds and gives
                // non-null text; otherwise notifyParameters is an empty string, not null.
                if (TesSettingsHelper.GetValueByName(context, @"EmailNotification_SessionReportPdf", ref tmp))
                {
                    if (tmp != null)
                        emailNotifyLine.Append(tmp);
                }
                notifyParameters = emailNotifyLine.ToString();
            }
            // errorMessage is still null on both paths, and databaseId is the fileGuid passed in.
            FileConversionHelper.CreateFileConversionLog(
                DateTime.Now,
                tpmInputInfoId,
                databaseId,
                iJobId,
                tpmProcess,
                tpmOptions,
                errorMessage,
                null,
                notifyParameters
            );

            return iJobId;
        }

        // No Architectural configurations are being used here - Direct call to cadverter
        public static void RunCadverterToCreatePdfReport(string sessionName, string modelId, string bellelinFilePath)
        {
            // Define input & output file paths

            string pdfFileName = string.Format(
                    "{0}_{1}_{2}_{3}.pdf",
                    ToFileNamePart(sessionName),
                    ToFileNamePart(modelId),
                    "Comments",
                    System.DateTime.Now.ToString("yyyyMMddTHmmss")
            );
            // The PDF goes beside the input file, named from the sanitized session name and model
            // id, "Comments" and the current time as yyyyMMddTHmmss, where H has no leading zero
            // before 10 o'clock, so names can vary in length.
            string outFile = Path.Combine(Path.GetDirectoryName(bellelinFilePath), pdfFileName);

            // Define cadverter environment

            string InstDir = ConfigurationManager.AppSettings["InstDir"];
            // A missing InstDir app setting reads as null, and Path.Combine then throws
            // ArgumentNullException before any process starts.
            var CadverterProcessInstDir = Path.Combine(
                InstDir,
                @"TPM", "Utilities", "PDF", "PDF_2018_STAGE" // run.bat targets this dir b/c it is a "stage" (ADT not used)
            );
            var CadverterPdfProgramDir = Path.Combine( // this is where publish.xml lives, which run.bat references
                InstDir,
                @"TPM", "Utilities", "PDF", "SessionReport_Dana"
            );

            // The converter runs from the stage directory, while publish.xml comes from the
            // separate SessionReport_Dana program directory.
            var cadverterExe = Path.Combine(CadverterProcessInstDir, "bin", "bellelin_3dpdf.exe"); // file

            var cadverterProgressFile = Path.Combine(Path.GetDirectoryName(bellelinFilePath), "pdfprog.txt"); // this is an arg sent to the converter exe
            // Gives the command line PUBLISH "<publish.xml>" "<input>" "<output pdf>"
            // progress_file "<progress file>".
            string cadverterArgs = String.Format("PUBLISH \"{0}\" \"{1}\" \"{2}\" progress_file \"{3}\""
                    , Path.Combine(CadverterPdfProgramDir, "publish.xml") // this file defines the overall export dataflow/pipeline
                    , bellelinFilePath                 // source view
                    , outFile                     // destination Pdf
                    , cadverterProgressFile       // progress file written by the converter exe
            );

            // CreateHiddenProcess merges these into the child's copy of the environment;
            // TS_3DPDF_TEMPLATEDIR has the same name as the token that
            // MakeAttachFileForSessionCommentReport writes.
            var cadverterEnvParams = new Dictionary<string, string>(); // NOTE publish.xml expects this env config during bellelin_3dpdf.exe call
            // A missing TheoremLicenceFile setting reads as null, and CreateHiddenProcess calls
            // ToString on each value, so it would throw there.
            cadverterEnvParams.Add("THEOREM_LICENSE_FILE",  ConfigurationManager.AppSettings["TheoremLicenceFile"]);
            cadverterEnvParams.Add("TS_INST", CadverterProcessInstDir);
            cadverterEnvParams.Add("TSC_LOAD_LIB", Path.Combine(CadverterProcessInstDir, "bin"));
            cadverterEnvParams.Add("TS_3DPDF_RES", Path.Combine(CadverterProcessInstDir, "saveas_pdf", "resource"));
            cadverterEnvParams.Add("TS_3DPDF_LIB", Path.Combine(CadverterProcessInstDir, "saveas_pdf", "win64"));
            // TS_TOP_DIR is the bin path with a literal "\.." appended, not a resolved parent
            // path.
            cadverterEnvParams.Add("TS_TOP_DIR", Path.Combine(CadverterProcessInstDir, "bin") + @"\..");
            cadverterEnvParams.Add("TS_3DPDF_TEMPLATEDIR", CadverterPdfProgramDir);

            // Create Process
            var cadverterProcess = CreateHiddenProcess(cadverterExe, cadverterArgs, cadverterEnvParams, CadverterProcessInstDir);

            // Run Process
            bool hasLibraryDir = System.IO.Directory.Exists(Path.Combine(CadverterProcessInstDir, "saveas_pdf", "win64"));
            // Both output logs go in the same directory as the input file and the PDF.
            var logDir = Path.GetDirectoryName(bellelinFilePath);
            var outputFile = Path.Combine(logDir, "vwrpdf_StdOut.txt");
            var errFile = Path.Combine(logDir, "vwrpdf_StdErr.txt");
            // Each output line reopens the file in append mode and closes it again, so the log
            // keeps growing across runs and FileShare.Read lets it be read while the converter
            // runs.
            cadverterProcess.OutputDataReceived += (sender, args1) => {
                // Write the StdOut to file in case anyone cares..
                using (var outputStream = new FileStream(outputFile, FileMode.Append, FileAccess.Write, FileShare.Read)) using (var outputWriter = new StreamWriter(outputStream))
                {
                    outputWriter.WriteLine(args1.Data);
                    outputWriter.Flush();
                }
            };
            cadverterProcess.ErrorDataReceived += (sender, args1) => {
                // Write the StdErr to file in case anyone cares..
                using (var outputStream = new FileStream(errFile, FileMode.Append, FileAccess.Write, FileShare.Read)) using (var outputWriter = new StreamWriter(outputStream))
                {
                    outputWriter.WriteLine(args1.Data);
                    outputWriter.Flush();
                }
            };
            // Stops asynchronous reading of both streams once the process exits; the event fires
            // only because CreateHiddenProcess sets EnableRaisingEvents.
            cadverterProcess.Exited += (sender, args1) => {
                cadverterProcess.CancelOutputRead();
                cadverterProcess.CancelErrorRead();
            };
            // The asynchronous reads can only begin after Start, and the handlers are attached
            // before then. The method does not wait: it returns while the converter may still be
            // running, and reports no exit code.
            cadverterProcess.Start();
            cadverterProcess.BeginOutputReadLine();
            cadverterProcess.BeginErrorReadLine();
        }

        /// <summary>
        /// Replaces each character listed by Path.GetInvalidFileNameChars with an underscore, e.g.
        /// a/b:c becomes a_b_c on Windows; null becomes an empty string.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value ?? "");
            for (int i = 0; i < builder.Length; ++i)
            {
                if (Array.IndexOf(invalidChars, builder[i]) >= 0)
                {
                    builder[i] = '_';
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Configures but does not start a process with no window, no error dialog, redirected
        /// stdout and stderr, and the given environment additions and working directory; the caller
        /// attaches handlers and calls Start.
        /// </summary>
        public static Process CreateHiddenProcess(string fileName, string args, Dictionary<string,string> envVars, string workingDir)
        {
            Process cadverterProcess = new System.Diagnostics.Process();
            ProcessStartInfo cadverterProcessInfo = new System.Diagnostics.ProcessStartInfo();
            cadverterProcessInfo.FileName = fileName;
            cadverterProcessInfo.Arguments = args;
            cadverterProcessInfo.ErrorDialog = false;
            cadverterProcessInfo.CreateNoWindow = true;
            cadverterProcessInfo.RedirectStandardOutput = true; // required if you want to read the output via StandardOutput stream
            cadverterProcessInfo.RedirectStandardError = true;  // optional..probably a good idea anyway
            cadverterProcessInfo.UseShellExecute = false; // This is required for stdout/stderr redirect
            // A null workingDir leaves the default working directory.
            if (workingDir != null) { cadverterProcessInfo.WorkingDirectory = workingDir; };
            if (envVars != null)
            {
                // Add, or replace any existing EnvironmentVariable values (if they already exist inside .EnvironmentVariables)
                foreach (var envPair in envVars)
                {
                    // EnvironmentVariables starts as a copy of the current process's variables; a
                    // matching key is overwritten and a new one added, so envVars entries take
                    // precedence, and a null value throws NullReferenceException at ToString.
                    if (cadverterProcessInfo.EnvironmentVariables.ContainsKey(envPair.Key.ToString()))
                    {
                        cadverterProcessInfo.EnvironmentVariables[envPair.Key.ToString()] = envPair.Value.ToString();
                    }
                    else
                    {
                        cadverterProcessInfo.EnvironmentVariables.Add(envPair.Key.ToString(), envPair.Value.ToString());
                    }
                }
            }
            cadverterProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cadverterProcess.StartInfo = cadverterProcessInfo;
            cadverterProcess.EnableRaisingEvents = true; // needed to get Exited event to fire

            return cadverterProcess;
        }

    }
}
