using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;

namespace RunCadverterSolidworks
{
    class Program
    {
        static void Main(string[] args)
        {
            // The wait for the single-instance mutex is one second before giving up.
            int millisecondsTimeout = 1000;

            try
            {
                // A TimeoutException here means another instance holds the mutex.
                SetupMutexAroundMain2(millisecondsTimeout, args);
            }
            catch(TimeoutException)
            {
                Console.WriteLine("Another instance of this application is already running");
                Console.WriteLine("Exiting", millisecondsTimeout);
               
            }
        }

        static void Main2(string[] args)
        {
            //read app.config for
            // LogDir - directory in which to write the application log file
            // MissingScreenFileDir - fallback directory for screen files
            // WatchDir - where to look for cadverter text input files
            // Concurrency - max concurrency rule
            string logDir = ConfigurationManager.AppSettings["LogDir"];
            string missingScreenFileDir = ConfigurationManager.AppSettings["MissingScreenFileDir"]; //where to save screen capture if client gets it wrong
            string watchDir = ConfigurationManager.AppSettings["WatchDir"];
            string maxRunAppSetting = ConfigurationManager.AppSettings["Concurrency"];
            int maxRunning = 1;

            // A missing or non-numeric Concurrency value gives 1. Zero or a negative value means
            // no process is ever started.
            if (!Int32.TryParse(maxRunAppSetting, out maxRunning))
            {
                maxRunning = 1;
            }

            if(string.IsNullOrWhiteSpace(logDir))
            {
                Console.WriteLine("LogDir value missing from app config, exiting");
                return;
            }

            //make sure direcotry exists, otherwise creat it
            if (!Directory.Exists(logDir))
            {
                try
                {
                    Directory.CreateDirectory(logDir);
                }
                catch(Exception)
                {
                    Console.WriteLine(string.Format("Failed to create LogDir '{0}', exiting", logDir));
                    return;
                }
            }

            //open a log file with the current timestamp and the username, i think this is a more sensible approach
            //than picking a random file from the log dir and appending to that
            string logFilename = string.Format("{0:yyyyMMdd_HHmmss}", DateTime.Now) + "_" + Environment.UserName + "_SolidworksHelper.txt";
            string logFilepath = Path.Combine(logDir, logFilename);

            StreamWriter sw = null;
            try
            {
                sw = File.AppendText(logFilepath);
                // Each log line reaches disk immediately, so the log stays current while the main
                // thread blocks forever.
                sw.AutoFlush = true;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine(string.Format("Failed to append to log file '{0}'. {1}: {2}", logFilepath, e.GetType().Name, e.Message));
                return;
            }

            CadverterProcessManager cpm = new CadverterProcessManager(sw, missingScreenFileDir, maxRunning);
            string message = null;
            
            //print some info
            message = "####  QUARITO SolidWorks Helper  ####";
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            if (string.IsNullOrWhiteSpace(watchDir))
            {
                message = "WatchDir is not specified in app config";
                Console.WriteLine(message);
                cpm.WriteToLogFile(message);

                return;
            }

            //make sure crawlDir exists
            if (!Directory.Exists(watchDir))
            {
                Directory.CreateDirectory(watchDir);

                message = "Watch directory did not exist, created";
                Console.WriteLine(message);
                cpm.WriteToLogFile(message);
            }

            message = "# Log file:        " + logFilepath;
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            message = "# Watch directory: " + watchDir;
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            message = "###########################";
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            //setup watching the crawlDir for txt files within seconds of this application starting
            FileSystemWatcher crawler = new FileSystemWatcher();
            crawler.Path = watchDir;
            // Only the Created event is handled. These filters do not affect that event.
            crawler.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName;
            crawler.Filter = "*.txt";
            crawler.Created += (sender, e) =>
            {
                //if the file is still being written it will fail to read, so sleep for a second first               
                Thread.Sleep(1000);

                //add the file to the queue
                AddFile(cpm, Path.Combine(watchDir, Path.GetFileName(e.Name)));
            };

            //need to get all existing files in there, can't wait for someone to create a new file in the watched dir
            string[] fileList = Directory.GetFiles(crawler.Path);
            message = string.Format("Found {0} existing files in '{1}'", fileList.Count(), watchDir);
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            foreach (string filepath in fileList)
            {
                AddFile(cpm, filepath);
            }

            message = string.Format("Watching '{0}' for new files.", watchDir);
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            crawler.EnableRaisingEvents = true; // start checking if the file watcher is triggered               

            //block main thread; need to keep the application open until tasks complete.
            try
            {
                // Blocks for the life of the application. It returns only through an exception.
                cpm.StartWorkingProcessList();
            }
            catch(Exception e)
            {
                StringBuilder sb = new StringBuilder();

                string typeName = e.GetType().ToString();
                sb.AppendLine(String.Format("{0} Message: {1}", typeName, e.Message));

                if(e.InnerException != null)
                {
                    for (Exception ie = e.InnerException; ie != null; ie = ie.InnerException)
                    {
                        string ieTypeName = ie.GetType().ToString();
                        sb.AppendLine(String.Format("Inner exception {0} Message: {1}", ieTypeName, ie.Message));
                    }
                }

                sb.AppendLine("Exiting aplication");

                cpm.WriteToLogFile(sb.ToString());
            }
        }

        /// <summary>
        /// Code that uses a global mutex to ensure that only one application is running.
        /// </summary>
        /// <param name="millisecondsTimeout">The timeout in milliseconds.</param>
        /// <param name="argsForMainMethod">The arguments for main method.</param>
        static void SetupMutexAroundMain2(int millisecondsTimeout, string[] argsForMainMethod)
        {
            //the mutex is named after the guid of the executing assembly
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // Requires the assembly to carry a GuidAttribute. Without one, GetValue(0) throws.
            string guid = ((GuidAttribute)executingAssembly.GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();

            // The Global\ prefix makes the mutex visible across sessions. Doubled braces emit
            // literal braces, giving Global\{guid}.
            var mutexId = string.Format("Global\\{{{0}}}", guid);
            bool createdNew;

            // Granting everyone full control lets an instance in another user's session open the
            // existing mutex instead of failing with access denied.
            var allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);
            
            using (var mutex = new Mutex(false, mutexId, out createdNew, securitySettings))
            {
                var hasHandle = false;
                try
                {
                    try
                    {
                        //If acquires an exclusive lock on the current Mutex, or timeout; these two settings are important
                        // IF this is true then we get the exclusive lock
                        hasHandle = mutex.WaitOne(millisecondsTimeout, false);

                        if (hasHandle == false)
                            throw new TimeoutException("Timeout waiting for exclusive access");
                    }
                    catch (AbandonedMutexException)
                    {                        
                        // An abandoned mutex means the previous owner exited without releasing it.
                        // Ownership still passes to this thread, so this instance proceeds.
                        hasHandle = true;
                    }

                    //main application code
                    Main2(argsForMainMethod);
                }
                finally
                {
                    // Releasing is allowed only by the owner. ReleaseMutex would throw if the
                    // handle was never acquired.
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Adds the file to the cadverter process manager queue.
        /// </summary>
        /// <param name="cpm">The cadverter process manager.</param>
        /// <param name="filepath">The filepath.</param>
        public static void AddFile(CadverterProcessManager cpm, string filepath)
        {
            string processMessage = null;
            // A false result means the file was rejected and is deleted below. A true result
            // leaves deletion to the process's Exited handler.
            bool addedToQueue = cpm.ReadTextFileAddCadverterProcessToList(filepath, ref processMessage);

            if(processMessage != null)
            {
                processMessage = processMessage.Trim();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("Found '{0}'.", Path.GetFileName(filepath)));
            // A null message appends only an empty line, which TrimEnd then removes.
            sb.AppendLine(processMessage);

            string message = sb.ToString().TrimEnd();
            Console.WriteLine(message);
            cpm.WriteToLogFile(message);

            if (!addedToQueue)
            {
                cpm.DeleteTxtInput(filepath);
            }
        }
    }
}
