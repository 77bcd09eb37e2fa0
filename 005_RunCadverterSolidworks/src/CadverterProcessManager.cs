using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;

namespace RunCadverterSolidworks
{
    /// <summary>
    /// Manages processes spawned by cadverter_saveToPDF.
    /// </summary>
    public class CadverterProcessManager
    {
        /// <summary>
        /// Fallback directory for screen files, used only when the requested screen file's
        /// directory is missing and the working directory is also missing or unset.
        /// </summary>
        private string _missingScreenFileDir;

        /// <summary>
        /// The count of running processes.
        /// </summary>
        private int _running;

        /// <summary>
        /// The maximum number of concurrent processes allowed.
        /// </summary>
        private int _maxRunning;

        /// <summary>
        /// The list lock
        /// </summary>
        private object _listLock;

        /// <summary>
        /// The run count lock
        /// </summary>
        private object _runCountLock;

        /// <summary>
        /// The write log lock
        /// </summary>
        private object _writeLogLock;

        /// <summary>
        /// The cadverter processes
        /// </summary>
        private List<CadverterProcess> _cadverterProcesses;

        /// <summary>
        /// The stream writter of a log file, if any.
        /// </summary>
        private StreamWriter _sw;

        /// <summary>
        /// Initializes a new instance of the <see cref="CadverterProcessManager"/> class.
        /// </summary>
        /// <param name="logFileStreamWritter">The log file stream writter.</param>
        /// <param name="missingScreenFileDir">The missing screen file dir.</param>
        /// <param name="maxRunning">The maximum running.</param>
        public CadverterProcessManager(StreamWriter logFileStreamWritter, string missingScreenFileDir, int maxRunning)
        {
            this._missingScreenFileDir = missingScreenFileDir;
            
            // Counts processes started by the polling loop that have not yet raised Exited. It
            // rises only in StartWorkingProcessList and falls only in the Exited handler.
            this._running = 0;
            this._maxRunning = maxRunning;

            this._listLock = new object();
            this._runCountLock = new object();
            this._writeLogLock = new object();
            this._cadverterProcesses = new List<CadverterProcess>();
            this._sw = logFileStreamWritter;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="CadverterProcessManager"/> class.
        /// </summary>
        ~CadverterProcessManager()
        {
            // When the finalizer runs, it closes the shared log writer and kills every process
            // still in the list, whether started or waiting.
            if (this._sw != null)
            {
                this._sw.Close();
            }

            if (this._cadverterProcesses != null)
            {
                foreach (CadverterProcess cp in this._cadverterProcesses)
                {
                    cp.Kill();
                }
            }
        }

        /// <summary>
        /// Loops continually checking if cadrun processes can be started, and starting them.
        /// Blocks main thread.
        /// </summary>
        public void StartWorkingProcessList()
        {
            // Never set to false, so the loop ends only through an exception, which Main2 catches
            // and logs.
            bool forever = true;

            while (forever)
            {
                // At most one process starts per one-second tick. For example, with a limit of 3
                // and 5 queued files, three start over the first three ticks and the other two
                // wait until an Exited handler frees a slot.
                if (this._running < this._maxRunning)
                {
                    // Started processes stay in the list until they exit, so the list holds both
                    // running and waiting entries. Only a not-yet-started one is picked here.
                    CadverterProcess tryProcess = GetCadverterProcessFromList();

                    if (tryProcess != null)
                    {
                        string message = string.Format("Running process described in '{0}'.", Path.GetFileName(tryProcess.TextFilepath));
                        Console.WriteLine(message);
                        this.WriteToLogFile(message);

                        // The running count rises only when Start returns true.
                        if (tryProcess.Start())
                        {
                            lock (this._runCountLock)
                            {
                                this._running++;
                            }
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Parses the text input in the specified text file, creates a process based on the contents, and adds it to the working list.
        /// </summary>
        /// <param name="txtFilepath">The text filepath.</param>
        /// <param name="message">The output message.</param>
        /// <returns>True if a CadverterProcess was created; false otherwise.</returns>
        public bool ReadTextFileAddCadverterProcessToList(string txtFilepath, ref string message)
        {
            CadverterProcess cp;
            bool retVal = false;
            StringBuilder sb = new StringBuilder();

            string exe = null;
            string args = null;
            StringDictionary envVars = new StringDictionary();
            string workingDir = null;
            string screenFile = null;

            string errorMsg = null;

            // Any false return from this method makes AddFile delete the input file. A true return
            // leaves the deletion to the Exited handler.
            bool parseOK = ParseTxtInput(txtFilepath, ref exe, ref args, ref envVars, ref workingDir, ref screenFile, ref errorMsg);

            if (!parseOK)
            {
                message = String.Format("Failed to parse file '{0}.", errorMsg);
                return retVal;
            }

            if (parseOK)
            {
                sb.AppendLine(string.Format("Parsed file '{0}'.", Path.GetFileName(txtFilepath)));

                if (string.IsNullOrWhiteSpace(exe))
                {
                    sb.AppendLine(String.Format("The executable read from file '{0}' is null or whitespace.", Path.GetFileName(txtFilepath)));
                    sb.AppendLine(String.Format("Invalid file '{0}' will be deleted and not processed.", Path.GetFileName(txtFilepath)));

                    message = sb.ToString();
                    return retVal;
                }

                // Only commands whose path ends in bin\cad_run.cmd or bin\cad_run_UI.cmd (with the
                // platform separator) are accepted. The comparison is case-sensitive.
                if (!(exe.EndsWith(Path.Combine("bin", "cad_run.cmd")) || exe.EndsWith(Path.Combine("bin", "cad_run_UI.cmd"))))
                {
                    sb.AppendLine(String.Format("The executable read from file '{0}': '{1}' is not cadrun.", Path.GetFileName(txtFilepath), exe));
                    sb.AppendLine(String.Format("Invalid file '{0}' will be deleted and not processed.", Path.GetFileName(txtFilepath)));

                    message = sb.ToString();
                    return retVal;
                }

                // A screen file in a missing directory is redirected: first to the working
                // directory, then to the fallback directory, else it is dropped. A bare file name
                // also counts as missing, because its directory name is empty.
                if (!String.IsNullOrWhiteSpace(screenFile) && !Directory.Exists(Path.GetDirectoryName(screenFile)))
                {
                    if (!String.IsNullOrWhiteSpace(workingDir) && Directory.Exists(workingDir))
                    {
                        // The GUID prefix keeps redirected files from different inputs apart in a
                        // shared directory. For example, C:\x\out.log with working directory D:\w
                        // becomes D:\w\<guid>out.log.
                        screenFile = Path.Combine(workingDir, Guid.NewGuid().ToString() + Path.GetFileName(screenFile));
                        sb.AppendLine(String.Format("Supplied screen file path is in a directory that doesn't exist. Saving to '{0}' instead.", screenFile));
                    }
                    else if (!String.IsNullOrWhiteSpace(this._missingScreenFileDir) && Directory.Exists(this._missingScreenFileDir))
                    {
                        screenFile = Path.Combine(this._missingScreenFileDir, Guid.NewGuid().ToString() + Path.GetFileName(screenFile));
                        sb.AppendLine(String.Format("Supplied screen file path is in a directory that doesn't exist. Saving to '{0}' instead.", screenFile));
                    }
                    else
                    {
                        screenFile = null;
                        sb.AppendLine(String.Format("Supplied screen file path is in a directory that doesn't exist. Process StdOut and StdErr won't be saved."));
                    }
                }

                // The output handlers always get a writer, even when there is no screen file or
                // opening it fails.
                StreamWriter stdOutFileStreamWriter = StreamWriter.Null; //represents a stream writer that writes nothing.
                if (screenFile != null)
                {
                    try
                    {
                        // CreateText overwrites an existing file of the same name.
                        stdOutFileStreamWriter = File.CreateText(screenFile);
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine(String.Format("Failed to open screen file path for writing. Error: {0}. Process StdOut and StdErr won't be saved.", e.Message));
                    }  
                }

                // The process is only configured here. The polling loop starts it later.
                Process p = CreateHiddenWindowProcessStdOutToFile(exe, args, envVars, workingDir, stdOutFileStreamWriter);
                cp = new CadverterProcess(txtFilepath, p, stdOutFileStreamWriter, screenFile);

                // The list is also read by the polling loop and changed by Exited handlers on
                // other threads, so it is only touched under this lock.
                lock (this._listLock)
                {
                    this._cadverterProcesses.Add(cp);
                    sb.AppendLine(String.Format("Added '{0}' to the list for processing.", Path.GetFileName(txtFilepath)));
                }

                // This handler fires only because EnableRaisingEvents is set when the process is
                // created. It frees a concurrency slot and deletes the input file, so the file is
                // removed only after its process finishes.
                p.Exited += (sender, e) =>
                {
                    string exitText = string.Format("Process for file '{0}' exited after {1} with return code {2}.{3}"
                                                    , Path.GetFileName(txtFilepath)
                                                    , DateTime.Now.Subtract(((Process)sender).StartTime)
                                                    , ((Process)sender).ExitCode.ToString()
                                                    , cp.ScreenFilepath != null ? string.Format("\r\nScreen file was saved to '{0}'.", cp.ScreenFilepath) : "");

                    Console.WriteLine(exitText);
                    this.WriteToLogFile(exitText);

                    lock (this._listLock)
                    {
                        this._cadverterProcesses.Remove(cp);
                    }
                    lock (this._runCountLock)
                    {
                        this._running--;
                    }

                    this.DeleteTxtInput(txtFilepath);
                };

                retVal = true;
            }


            message = sb.ToString();
            return retVal;
        }

        /// <summary>
        /// Attempts to get the first CadverterProcess in the working list that has not been started yet.
        /// </summary>
        /// <returns>The first CadverterProcess instance not yet started; otherwise null.</returns>
        private CadverterProcess GetCadverterProcessFromList()
        {
            CadverterProcess cp = null;

            lock (this._listLock)
            {
                if (this._cadverterProcesses.Count > 0)
                {
                    cp = this._cadverterProcesses.FirstOrDefault(p => !p.HasStarted);
                }
            }

            return cp;
        }

        /// <summary>
        /// Parses the text file contents filling in the parameters by reference; errors are returned in errorMsg.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        /// <param name="exe">The executable.</param>
        /// <param name="args">The arguments.</param>
        /// <param name="envVars">The dictionary of environment variables.</param>
        /// <param name="workingDir">The working directory.</param>
        /// <param name="screenFilepath">The filepath of the screen file.</param>
        /// <param name="errorMsg">The error message, if parsing failed.</param>
        /// <returns>True if the file parsed correctly; otherwise false..</returns>
        private bool ParseTxtInput(string filepath, ref string exe, ref string args, ref StringDictionary envVars, ref string workingDir, ref string screenFilepath, ref string errorMsg)
        {
            bool retVal = false;

            if (string.IsNullOrWhiteSpace(filepath) || !File.Exists(filepath))
            {
                return retVal; //should never happen, because the folder watcher only triggers on existing txt file
            }

            XmlDocument xdoc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched.
            xdoc.XmlResolver = null;
            try
            {
                // A load failure is turned into an exception so it is reported through the same
                // catch as parse errors.
                if (!LoadXml(filepath, xdoc))
                {
                    throw new IOException(String.Format("Could not open file '{0}' for reading; it may be in use.", Path.GetFileName(filepath)));
                }

                // Unlike the other queries, this one matches a Filepath element anywhere in the
                // document, not only directly under /Process.
                XmlNode exeNode = xdoc.SelectSingleNode("//Filepath");
                if (exeNode != null)
                {
                    exe = exeNode.InnerText;
                }

                XmlNode argNode = xdoc.SelectSingleNode("/Process/ArgumentString");
                if (argNode != null)
                {
                    args = argNode.InnerText;
                }

                XmlNode workingDirNode = xdoc.SelectSingleNode("/Process/WorkingDir");
                if (workingDirNode != null)
                {
                    workingDir = workingDirNode.InnerText;
                }

                XmlNode screenFileNode = xdoc.SelectSingleNode("/Process/ScreenFilepath");
                if (screenFileNode != null)
                {
                    screenFilepath = screenFileNode.InnerText;
                }

                //get environment variables
                XmlNode envVarNode = xdoc.SelectSingleNode("/Process/EnvironmentVariables");
                if (envVarNode != null && envVars != null)
                {
                    foreach (XmlNode cNode in envVarNode.ChildNodes)
                    {
                        // Every child node must carry a name attribute. A missing attribute or a
                        // non-element child throws, and so does a duplicate name. Any of these
                        // fails the whole parse.
                        envVars.Add(cNode.Attributes["name"].Value, cNode.InnerText);
                    }
                }

                retVal = true;
            }
            catch(Exception e)
            {
                // Flattens the exception and its inner chain into one message per line.
                StringBuilder sb = new StringBuilder();

                string typeName = e.GetType().ToString();
                sb.AppendLine(String.Format("{0} Message: {1}", typeName, e.Message));

                if (e.InnerException != null)
                {
                    for (Exception ie = e.InnerException; ie != null; ie = ie.InnerException)
                    {
                        string ieTypeName = ie.GetType().ToString();
                        sb.AppendLine(String.Format("Inner exception {0} Message: {1}", ieTypeName, ie.Message));
                    }
                }

                errorMsg = sb.ToString();
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Attempts to delete the file specified by filepath.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        /// <returns>True if the file was successfully deleted; false is an error occurred or the file did not exist.</returns>
        public bool DeleteTxtInput(string filepath)
        {
            bool attemptDelete = false;
            bool deleted = false;
            string error = null;

            try
            {
                // A null path or a missing file is not an error. Nothing is logged and false is
                // returned.
                if (filepath != null && File.Exists(filepath))
                {
                    attemptDelete = true;

                    File.Delete(filepath);
                    deleted = true;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            string deleteMsg = null;
            if (attemptDelete && deleted)
            {
                deleteMsg = string.Format("Deleted file '{0}'.", filepath);
            }
            else if (attemptDelete && !deleted)
            {
                deleteMsg = string.Format("Failed to delete file '{0}'. Error: {1}.", filepath, error);
            }

            if (deleteMsg != null)
            {
                Console.WriteLine(deleteMsg);
                this.WriteToLogFile(deleteMsg);
            }

            return deleted;
        }

        /// <summary>
        /// Creates a process that does not show a window and redirects stderr and stdout to a stream writer.
        /// After receiving data from stderr or stdout, flushes the buffer.
        /// </summary>
        /// <param name="exe">The process executable name or path.</param>
        /// <param name="args">The arguments.</param>
        /// <param name="workingDir">The working directory.</param>
        /// <param name="stdOutWriter">The stream writter for both stderr and stdout.</param>
        /// <returns>A process that will write to the stream specified.</returns>
        private Process CreateHiddenWindowProcessStdOutToFile(string exe, string args, StringDictionary envVars, string workingDir, StreamWriter stdOutWriter)
        {
            Process process = new Process();

            ProcessStartInfo processStartInfo = new ProcessStartInfo();

            processStartInfo.FileName = exe;
            processStartInfo.Arguments = args;
            processStartInfo.ErrorDialog = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.LoadUserProfile = true;

            if (workingDir != null && Directory.Exists(workingDir))
            {
                processStartInfo.WorkingDirectory = workingDir;
            }

            if (envVars != null)
            {
                // The current environment is copied first and the file's variables are applied
                // after it, so values from the file win. StringDictionary compares keys
                // case-insensitively.
                foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
                {
                    this.AddOrUpdateDictionaryEntry(processStartInfo.EnvironmentVariables, de.Key as string, de.Value as string);
                }

                foreach (DictionaryEntry de in envVars)
                {
                    this.AddOrUpdateDictionaryEntry(processStartInfo.EnvironmentVariables, de.Key as string, de.Value as string);
                }
            }

            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            process.StartInfo = processStartInfo;
            // Without this the Exited event never fires, and the slot and input file would never
            // be released.
            process.EnableRaisingEvents = true; // start checking if the process has an exited Event
            process.OutputDataReceived += new DataReceivedEventHandler
            (
                delegate (object sender, DataReceivedEventArgs e)
                {
                    // stdout and stderr arrive on two threads, so both share this lock. Flushing
                    // after every line makes the screen file show output while the process runs.
                    lock (stdOutWriter) //stdout and stderr arrive on two threads
                    {
                        stdOutWriter.WriteLine(e.Data);
                        stdOutWriter.Flush();
                    }
                }
            );
            process.ErrorDataReceived += new DataReceivedEventHandler
            (
                delegate (object sender, DataReceivedEventArgs e)
                {
                    lock (stdOutWriter) //stdout and stderr arrive on two threads
                    {
                        stdOutWriter.WriteLine(e.Data);
                        stdOutWriter.Flush();
                    }
                }
            );

            return process;
        }

        /// <summary>
        /// Writes to log file using the default timestamp format "yyyy-MM-ddTHH:mm:ss.fffffffzzz".
        /// </summary>
        /// <param name="text">The text to append to the message timestamp.</param>
        public void WriteToLogFile(string text)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");

            string timestampedMessage = null;

            // Later lines are indented to line up under the first line's text. The timestamp is 33
            // characters (for example with a +01:00 offset), so continuation lines get 35 spaces.
            if (text.Contains('\n'))
            {
                // A trailing newline gives an empty last element, which is written as an indented
                // blank line.
                string[] lines = Regex.Split(text, "\r\n|\n"); //split by new lines

                string emptySpacingForNewLine = new string(' ', timestamp.Length + 2);

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < lines.Length; i++)
                {
                    string preface = i == 0
                                    ? timestamp + "  "
                                    : emptySpacingForNewLine;

                    sb.Append(preface);
                    sb.Append(lines[i]);

                    if (i < lines.Length - 1)
                    {
                        sb.Append("\r\n");
                    }
                }

                timestampedMessage = sb.ToString();
            }
            else
            {
                timestampedMessage = string.Format("{0}  {1}", timestamp, text);
            }

            // Callers include the polling loop, the watcher thread and Exited handlers, so writes
            // are serialized.
            lock (this._writeLogLock)
            {
                this._sw.WriteLine(timestampedMessage);
            }
        }

        /// <summary>
        ///  Writes to log file using the default timestamp format "yyyy-MM-ddTHH:mm:ss.fffffffzzz".
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="obj">The object(s) to be placed in the format positions.</param>
        public void WriteToLogFile(string format, params object[] obj)
        {
            string message = string.Format(format, obj);            
            WriteToLogFile(message);
        }

        /// <summary>
        /// Loads the XML document, but will continually retry "maxAttempts" times, to open a file lock.
        /// NB: By default xdoc.Load(filename) will open the file with a read-only, exclusive file lock, so it can only be
        /// opened by one application.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        /// <param name="xDoc">The xDoc.</param>
        /// <returns>True if the file loaded; false otherwise.</returns>
        public static bool LoadXml(string filepath, XmlDocument xDoc)
        {
            bool completed = false;
            // Allows up to 10 attempts, sleeping 1 s only between failures, so the longest wait is
            // about 9 s. Only IOException is retried. Malformed XML throws straight to the caller.
            int maxAttempts = 10;
            int attempts = 0;


            while (!completed && attempts < maxAttempts)
            {
                try
                {
                    // FileShare.Read lets other readers open the file at the same time. Writers
                    // are still refused.
                    using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        xDoc.Load(fs);
                    }

                    completed = true;
                }
                catch (IOException) //file is probably in use.
                {
                    attempts++;

                    if (attempts < maxAttempts)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            return completed;
        }

        /// <summary>
        /// Adds the or updates dictionary entry.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        private void AddOrUpdateDictionaryEntry(StringDictionary dictionary, string key, string value)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] = value;
            }
            else
            {
                dictionary.Add(key, value);
            }
        }
    }
}
