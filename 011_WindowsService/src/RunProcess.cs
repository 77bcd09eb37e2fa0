/*
 * Creates and starts hidden child processes whose standard output and error are redirected, and
 * appends what they print to per-process log files. CreateProcess configures the Process, and
 * SetProcessSaveStd attaches line handlers that write to two files. StartProcess then launches the
 * process, begins the asynchronous line reads and registers it with ChildProcessTracker. The
 * handlers should be attached before StartProcess, since lines raised with no handler are not
 * written anywhere.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WindowsService {
    public static class RunProcess {
        public static Process CreateProcess(String fileName, String args, StringDictionary envVars, String workingDir) {
            Process process = new Process();
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = fileName;
            processInfo.Arguments = args;
            processInfo.ErrorDialog = false;
            processInfo.CreateNoWindow = true;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            // UseShellExecute must be false for stream redirection to work and for
            // EnvironmentVariables to take effect.
            processInfo.UseShellExecute = false;
            if (workingDir != null) {
                processInfo.WorkingDirectory = workingDir;
            }

            //환경변수 설정
            if (envVars != null) {
                // When envVars is given, the inherited environment is cleared first, so the child
                // sees only these variables; PATH and any others it needs must be included.
                processInfo.EnvironmentVariables.Clear();
                foreach (DictionaryEntry pair in envVars) {
                    processInfo.EnvironmentVariables.Add(pair.Key.ToString(), pair.Value.ToString());
                }
            }

            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo = processInfo;
            // Lets the Exited event fire for any handler the caller attaches.
            process.EnableRaisingEvents = true;
            return process;
        }

        public static bool StartProcess(Process process, String name, ref String message, ref int pid) {
            //실행
            bool isRunSuccess = process.Start();
            if (isRunSuccess) {
                // Asynchronous reads start only after a successful Start, and they raise
                // OutputDataReceived and ErrorDataReceived once per line.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                ChildProcessTracker.AddProcess(process);

                Thread.Sleep(10);
                pid = process.Id;
                message = String.Format("Started \"{0}\" (PID {1}).", name, pid);
            } else {
                // Start returned false, meaning no new process was started; the message tells a
                // still-running process apart from a failure.
                process.Refresh();
                if (process.HasExited == false) {
                    message = String.Format("Didn't start \"{0}\". This process is already running.", name);
                } else {
                    message = String.Format("Couldn't start \"{0}\".", name);
                }
            }

            return isRunSuccess;
        }

        public static String SetProcessSaveStd(String name, Process process, String logDir, String dateTimeString) {
            //stand Log에 출력
            if (dateTimeString == null) dateTimeString = String.Format("{0:yyyyMMdd_HHmmss}", DateTime.Now);
            // For the name "Web Server", the file is <timestamp>_WebServer_StdOut.txt under
            // logDir; only spaces are removed from the name.
            String stdOut = Path.Combine(logDir, dateTimeString + "_" + name.Replace(" ", "") + "_StdOut.txt");
            String stdErr = Path.Combine(logDir, dateTimeString + "_" + name.Replace(" ", "") + "_StdErr.txt");
            process.OutputDataReceived += (object sender, DataReceivedEventArgs e) => {
                // Each line reopens the file in append mode and closes it again, so nothing stays
                // open between lines and other readers can view the file meanwhile. The null Data
                // raised when the stream closes writes an empty line.
                using (var outputFile = new FileStream(stdOut, FileMode.Append, FileAccess.Write, FileShare.Read)) {
                    using (var outputWriter = new StreamWriter(outputFile)) {
                        outputWriter.WriteLine(e.Data);
                        outputWriter.Flush();
                    }
                }
            };
            process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) => {
                using (var outputFile = new FileStream(stdErr, FileMode.Append, FileAccess.Write, FileShare.Read)) {
                    using (var outputWriter = new StreamWriter(outputFile)) {
                        outputWriter.WriteLine(e.Data);
                        outputWriter.Flush();
                    }
                }
            };

            // Only the stdout path is returned; the stderr path follows the same pattern, ending
            // in _StdErr.txt.
            return stdOut;
        }
    }
}
