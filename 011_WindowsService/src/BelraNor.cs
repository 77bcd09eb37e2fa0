/*
 * Runs as a Windows service that checks the configured data directory on start, launches optional
 * helper processes and arms System.Threading timers for data retention, Teamcenter updates,
 * scheduled file reprocessing and TPM job status work. The timer work is handed to manager classes
 * that receive this instance. The helper processes are a Node script, a STUN executable, an FBX
 * generator and a Java web service. They are kept in processList with a parallel processStartedOk
 * flag list, and OnProcessExited restarts any that exit unless the shared stopping flag is set;
 * OnStop sets that flag first, then stops the timers and kills, waits for and disposes the
 * processes. Pause and continue only disable and re-arm the timers. A shared HttpClient serves
 * SendRequestToApi, which waits synchronously, turns timeouts and exceptions into synthesized
 * status codes and can log headers and bodies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.UsageLogging;
using WindowsService.DataRetention;
using WindowsService.FileReprocessingSchedules;
using WindowsService.Teamcenter;
using WindowsService.Tpm;

namespace WindowsService
{
    public partial class BelraNor : ServiceBase
    {
        /// <summary>
        /// Bit flags for the AccessMask value that CheckMappedDrives reads from
        /// Win32_NetworkConnection. When a drive's mask is decoded, each named member here is
        /// tested with HasFlag and printed as true or false. Mask bits that have no member in this
        /// enum are not reported at all. The trailing comments say whether a right applies to
        /// directories or to both files and directories.
        /// </summary>
        [Flags]
        public enum Win32NetworkConnectionDriveAccess : int
        {
            FILE_LIST_DIRECTORY = 0x0001,       // directory         
            FILE_ADD_FILE = 0x0002,             // directory
            FILE_ADD_SUBDIRECTORY = 0x0004,     // directory
            FILE_READ_EA = 0x0008,              // both
            FILE_WRITE_EA = 0x0010,             // both
            FILE_TRAVERSE = 0x0020,             // directory
            FILE_DELETE_CHILD = 0x0040,         // directory
            FILE_READ_ATTRIBUTES = 0x0080,      // both
            FILE_WRITE_ATTRIBUTES = 0x0100,     // both
            DELETE = 0x00010000,                // both
            READ_CONTROL = 0x00020000,          // both             
            WRITE_DAC = 0x00040000,             // both            
            WRITE_OWNER = 0x00080000,           // both
            SYNCHRONIZE = 0x00100000,           // both
        }

        /// <summary>
        /// Created in OnStart only when DefaultConnection uses the SQLite provider, so it can stay
        /// null. OnPause, OnContinue and OnStop each check it for null before calling Change.
        /// </summary>
        private Timer checkDatabaseTimer;
        /// <summary>
        /// Delay before the first data retention run: 1 minute 30 seconds after OnStart arms the
        /// timer. The repeat interval, checkDbInterval, is set to one hour in the constructor.
        /// </summary>
        private TimeSpan checkDbStartAfter = new TimeSpan(0, 1, 30);
        private TimeSpan checkDbInterval;
        /// <summary>
        /// Entry i says whether processList[i] started, or restarted, successfully. OnProcessExited
        /// sets the entry back to false, and OnStop kills or waits only for processes whose entry
        /// is true. Both lists must keep the same order and length.
        /// </summary>
        private List<bool> processStartedOk;
        /// <summary>
        /// Pairs of display name and Process, built by StartRequiredProcesses before any process is
        /// started. The field is null until that method runs, and OnStop clears it after disposing
        /// each Process.
        /// </summary>
        private List<KeyValuePair<string, System.Diagnostics.Process>> processList;
        /// <summary>
        /// Set to DataDir\Logs in the constructor and replaced with DataDir\Logs\WindowsService in
        /// OnStart. StartRequiredProcesses hands it to RunProcess.SetProcessSaveStd, so the
        /// processes' output files go under it.
        /// </summary>
        private string logDir;
        private string logFilePath;
        private bool writeToWindowsEventLog = true;
        /// <summary>
        /// Read and written only under isStopping_LockObject, because process Exited handlers and
        /// timer callbacks run on thread-pool threads while the service control thread changes it.
        /// </summary>
        private bool isStopping;
        private object isStopping_LockObject;
        /// <summary>
        /// Its token is passed to every HttpClient.SendAsync call. SetStopping(true) cancels it,
        /// and a CancellationTokenSource can't be reset, so a later SetStopping(false) clears the
        /// flag but leaves this token cancelled for the rest of this instance's life.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private object logWriteLock;

        /// <summary>
        /// Seconds that OnProcessExited sleeps before restarting a process. A missing or
        /// non-numeric setting leaves 0, which means the restart happens at once.
        /// </summary>
        private int restartDelaySec;

        /// <summary>
        /// A single client created in the constructor, with its timeout taken from
        /// HttpTimeoutSeconds. SendRequestToApi uses it, and the HttpClient property exposes it to
        /// code that holds this instance.
        /// </summary>
        private HttpClient _httpClient;
        public HttpClient HttpClient
        {
            get
            {
                return _httpClient;
            }
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Teamcenter feature switches. Both default to off and are turned on only by a
        /// configuration value that parses as a bool.
        /// </summary>
        private bool tc_StartWebService = false;
        private bool tc_RunSubscribedNodeUpdateChecks = false;
        /// <summary>
        /// Used both as the Teamcenter timer interval and to align the timer's first run. The
        /// alignment lands on quarter-hours of the clock only because 15 divides 60; a period such
        /// as 7 would drift from hour to hour.
        /// </summary>
        private int checkTeamcenterPeriodMinutes = 15;
        private Timer checkTeamcenterTimer;

        /// <summary>
        /// File reprocessing checks default to on; only a parsable "false" in
        /// ScheduledFileReprocessing_RunChecks turns them off.
        /// </summary>
        private bool sfp_RunScheduledChecks = true;
        private int checkFileReprocessingPeriodMinutes = 15;
        private Timer checkFileReprocessingSchedulesTimer;

        /// <summary>
        /// TPM job list checks default to on; only a parsable "false" in TpmJobList_RunChecks turns
        /// them off.
        /// </summary>
        private bool tpm_RunPeriodicJobListChecks = true;
        private int checkTpmJobListPeriodMinutes = 15;
        private Timer checkTpmJobListTimer;

        /// <summary>
        /// Builds the service object: it declares the supported control events, registers the event
        /// log source and reads the settings that OnStart and the timers rely on. Nothing is
        /// started here.
        /// </summary>
        public BelraNor()
        {
            // These flags tell the service control manager which notifications to deliver. Without
            // them, the power, session, pause/continue, shutdown and stop overrides further down
            // would never be called.
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;

            InitializeComponent();

            try
            {
                // Replaces the name that InitializeComponent set. The event log source is then
                // created under this name in the Application log if it doesn't exist yet. Creating
                // a source needs administrative rights, and any failure is swallowed by the empty
                // catch, in which case the later EventLog.WriteEntry calls in OnStart fail and are
                // swallowed in the same way.
                ServiceName = "Solrelia Visualization Pipeline Service";
                ((ISupportInitialize)EventLog).BeginInit();
                if (!System.Diagnostics.EventLog.SourceExists(ServiceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(ServiceName, "Application");
                }
                ((ISupportInitialize)EventLog).EndInit();
                EventLog.Source = ServiceName;
                EventLog.Log = "Application";
             
            }
            catch (Exception)
            {
            }


            // DataDir must be configured. A missing setting gives null here, Path.Combine then
            // throws, and the service object can't be constructed.
            string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            checkDbInterval = new TimeSpan(1, 0, 0);
            logDir = Path.Combine(dataDir, "Logs");
            logFilePath = Path.Combine(logDir, "WindowsServicelog.txt");
            
            logWriteLock = new Object();
            isStopping_LockObject = new Object();
            cancellationTokenSource = new CancellationTokenSource();

            restartDelaySec = 0;
            // int.TryParse writes 0 on failure, so a missing or invalid RestartProcessDelaySec
            // means an immediate restart.
            int.TryParse(System.Configuration.ConfigurationManager.AppSettings["RestartProcessDelaySec"], out restartDelaySec);

            string httpTimeoutSecondsStr = System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeoutSeconds = 300;
            // TryParse sets the out value to 0 when it fails, which overwrites the 300 assigned
            // just above. The branch therefore puts the 300-second default back. For example,
            // "abc" gives 0 and then 300.
            if (!int.TryParse(httpTimeoutSecondsStr, out httpTimeoutSeconds))
            {
                httpTimeoutSeconds = 300;
            }
            _httpClient = new HttpClient();
            _httpClient.Timeout = new TimeSpan(0, 0, httpTimeoutSeconds);

            // Installs the application's Entity Framework configuration before any
            // ApplicationDbContext is created by the timers or by WriteToDatabaseEventLog.
            // DbConfiguration.SetConfiguration can take effect only once, before the configuration
            // is first used.
            DbConfiguration ctxConfig = new ApplicationDbConfiguration();
            DbConfiguration.SetConfiguration(ctxConfig);

            // One out variable is reused for all four switches. Each field changes only when its
            // value parses, so "yes" or an empty value keeps the field's default; for example,
            // sfp_RunScheduledChecks stays true.
            bool enabled = false;
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Lanromex_TeamcenterStartWebService"], out enabled))
            {
                tc_StartWebService = enabled;
            }
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Lanromex_TeamcenterRunSubscribedNodeUpdateChecks"], out enabled))
            {
                tc_RunSubscribedNodeUpdateChecks = enabled;
            }
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ScheduledFileReprocessing_RunChecks"], out enabled))
            {
                sfp_RunScheduledChecks = enabled;
            }
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["TpmJobList_RunChecks"], out enabled))
            {
                tpm_RunPeriodicJobListChecks = enabled;
            }
        }

        /// <summary>
        /// Queries WMI for mapped network disks and returns a text report. The report has a count
        /// line followed, for each drive, by its name, local name, remote path, status,
        /// persistence, raw access mask and one true/false line per
        /// Win32NetworkConnectionDriveAccess flag. OnStart calls this when ListDrivesOnStart is
        /// true.
        /// </summary>
        public string CheckMappedDrives()
        {
            int numDrives = 0;
            StringBuilder details = new StringBuilder();
            // The WQL filter ResourceType = 'Disk' keeps only disk connections, leaving out
            // printer and other network resources. The searcher and the result collection are both
            // disposed by the using blocks.
            using (System.Management.ManagementObjectSearcher mapped_drives_searcher = new System.Management.ManagementObjectSearcher("SELECT Name, LocalName, RemoteName, RemotePath, Status, AccessMask, Persistent, ProviderName, UserName FROM Win32_NetworkConnection WHERE ResourceType = 'Disk'"))
            using (System.Management.ManagementObjectCollection drives = mapped_drives_searcher.Get())
                foreach (System.Management.ManagementObject mapped_drive in drives.Cast<System.Management.ManagementObject>())
                {
                    if (mapped_drive != null)
                    {
                        string name = (string)mapped_drive["Name"];
                        string localName = (string)mapped_drive["LocalName"];
                        string remoteName = (string)mapped_drive["RemoteName"];
                        string remotePath = (string)mapped_drive["RemotePath"];
                        string status = (string)mapped_drive["Status"];
                        // The WMI value is boxed, so this cast unboxes it directly. A null
                        // AccessMask would throw here and end the whole report.
                        UInt32 accessMask = (UInt32)mapped_drive["AccessMask"];
                        string providerName = (string)mapped_drive["ProviderName"];
                        string userName = (string)mapped_drive["UserName"];
                        bool isPersistent = false;
                        // Persistent may arrive as a real bool or as some other object. The
                        // fallback parses its string form, for example "True", and a null value or
                        // an unparsable one leaves isPersistent false.
                        if (mapped_drive["Persistent"] != null)
                        {
                            if (mapped_drive["Persistent"].GetType() == typeof(bool))
                            {
                                isPersistent = (bool)mapped_drive["Persistent"];
                            }
                            else
                            {
                                Boolean.TryParse(mapped_drive["Persistent"].ToString(), out isPersistent);
                            }
                        }

                        details.AppendLine(name);
                        details.AppendFormat("  {0}: {1}\r\n", "LocalName", localName);
                        details.AppendFormat("  {0}: {1}\r\n", "RemotePath", remotePath);
                        details.AppendFormat("  {0}: {1}\r\n", "Status", status);
                        details.AppendFormat("  {0}: {1}\r\n", "Persistent", isPersistent);
                        details.AppendFormat("  {0}: {1}\r\n", "AccessMask", accessMask);

                        // The raw mask is reinterpreted as the flags enum and every enum name is
                        // tested in turn. For example, a mask of 3 prints FILE_LIST_DIRECTORY:
                        // True and FILE_ADD_FILE: True, and False for the other twelve names.
                        Win32NetworkConnectionDriveAccess accessMaskEnum = (Win32NetworkConnectionDriveAccess)accessMask;
                        details.AppendLine("  Access mask decodes to:");
                        foreach (string accessMaskName in Enum.GetNames(typeof(Win32NetworkConnectionDriveAccess)))
                        {
                            Win32NetworkConnectionDriveAccess amVal = (Win32NetworkConnectionDriveAccess)(Enum.Parse(typeof(Win32NetworkConnectionDriveAccess), accessMaskName));
                            details.AppendFormat("    {0}: {1}\r\n", accessMaskName, accessMaskEnum.HasFlag(amVal));
                        }

                        numDrives++;
                    }
                }
            // The count is known only after the loop, so the header is written into a second
            // builder and the per-drive details are appended after it.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Found {0} mapped drives:\r\n", numDrives);
            sb.Append(details.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Queries WMI Win32_LogicalDisk and returns a report like CheckMappedDrives: a count line,
        /// then the name, provider, volume name, description, file system and a drive type label
        /// for each disk.
        /// </summary>
        public string CheckLogicalDrives()
        {
            int numDrives = 0;
            StringBuilder details = new StringBuilder();
            using (System.Management.ManagementObjectSearcher logical_drives_searcher = new System.Management.ManagementObjectSearcher("SELECT Name, ProviderName, VolumeName, Description, FileSystem, DriveType FROM Win32_LogicalDisk"))
            using (System.Management.ManagementObjectCollection drives = logical_drives_searcher.Get())
                foreach (System.Management.ManagementObject logical_drive in drives.Cast<System.Management.ManagementObject>())
                {
                    if (logical_drive != null)
                    {
                        string name = (string)logical_drive["Name"];
                        string providerName = (string)logical_drive["ProviderName"];
                        string volumeName = (string)logical_drive["VolumeName"];
                        string description = (string)logical_drive["Description"];
                        string fileSystem = (string)logical_drive["FileSystem"];
                        UInt32 driveType = (UInt32)logical_drive["DriveType"];

                        details.AppendLine(name);
                        details.AppendFormat("  {0}: {1}\r\n", "Name", name);
                        details.AppendFormat("  {0}: {1}\r\n", "ProviderName", providerName);
                        details.AppendFormat("  {0}: {1}\r\n", "VolumeName", volumeName);
                        details.AppendFormat("  {0}: {1}\r\n", "Description", description);
                        details.AppendFormat("  {0}: {1}\r\n", "FileSystem", fileSystem);
                        // DriveType values 0, 11 and 12 each get their own label. Every other
                        // value falls through to the default label.
                        switch (driveType)
                        {
                            case 0: details.AppendFormat("  {0}: {1}\r\n", "DriveType", "Format is unknown"); break;
                            case 11: details.AppendFormat("  {0}: {1}\r\n", "DriveType", "Removable media other than floppy"); break;
                            case 12: details.AppendFormat("  {0}: {1}\r\n", "DriveType", "Fixed hard disk media"); break;
                            default: details.AppendFormat("  {0}: {1}\r\n", "DriveType", "Floppy disk"); break;
                        }



                        numDrives++;
                    }
                }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Found {0} logical drives:\r\n", numDrives);
            sb.Append(details.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Run data retention rules.
        /// </summary>
        public void RunDataRetentionRules(Object state)
        {
            // This method is a System.Threading.Timer callback running on a thread-pool thread. An
            // exception escaping it would end the process, so everything is caught and written to
            // NLog.
            try
            {
                DataRetentionManager.RunDataRetentionRules(this);
            }
            catch (AggregateException ae)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Error during data retention checks. [Aggregate Exception]:");
                // Flatten unwraps nested AggregateExceptions, and each inner exception then
                // contributes its whole InnerException chain with stack traces.
                foreach (Exception innerException in ae.Flatten().InnerExceptions)
                {
                    string exMsg = ReadAllInnerExceptionMessages(innerException, true);
                    msg.AppendLine(exMsg);
                }
                logger.Error(msg.ToString());
            }
            catch (Exception ex)
            {
                string message = ReadAllInnerExceptionMessages(ex, true);
                logger.Error(message);
            }
        }

        /// <summary>
        /// Check any 3rd party devices with licenses that may have expired.
        /// </summary>
        public void RunExpiredDeviceLicenseChecks(Object state)
        {
        }

        /// <summary>
        /// Run Lanromex Teamcenter data update checks.
        /// </summary>
        public void RunTeamcenterDataUpdates(Object state)
        {
            try
            {
                // The same catch pattern as RunDataRetentionRules is used here, but both log
                // messages name the Teamcenter checks so that failures can be told apart in the
                // log.
                TeamcenterManager.RunTeamcenterDataUpdates(this);
            }
            catch (AggregateException ae)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Error during scheduled Teamcenter data checks. [Aggregate Exception]:");
                foreach (Exception innerException in ae.Flatten().InnerExceptions)
                {
                    string exMsg = ReadAllInnerExceptionMessages(innerException, true);
                    msg.AppendLine(exMsg);
                }
                logger.Error(msg.ToString());
            }
            catch (Exception ex)
            {
                string message = "Error during scheduled Teamcenter data checks\r\n:" + ReadAllInnerExceptionMessages(ex, true);
                logger.Error(message);
            }
        }

        /// <summary>
        /// Timer callback for checkFileReprocessingSchedulesTimer. It hands the work to
        /// FileReprocessingSchedulesManager.RunScheduled with this instance and logs every
        /// exception rather than letting one escape the timer thread.
        /// </summary>
        public void RunScheduledFileReprocessing(Object state)
        {
            try
            {
                FileReprocessingSchedulesManager.RunScheduled(this);
            }
            catch (AggregateException ae)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Error during scheduled file reprocessing. [Aggregate Exception]:");
                foreach (Exception innerException in ae.Flatten().InnerExceptions)
                {
                    string exMsg = ReadAllInnerExceptionMessages(innerException, true);
                    msg.AppendLine(exMsg);
                }
                logger.Error(msg.ToString());
            }
            catch (Exception ex)
            {
                string message = "Error during scheduled file reprocessing:\r\n" + ReadAllInnerExceptionMessages(ex, true);
                logger.Error(message);
            }
        }

        /// <summary>
        /// Timer callback for checkTpmJobListTimer. It runs TpmJobStatusManager.RunScheduled with
        /// this instance and logs all failures, with stack traces, through NLog.
        /// </summary>
        public void RunTpmJobStatusToTvpDatabaseUpdates(Object state)
        {
            try
            {
                TpmJobStatusManager.RunScheduled(this);
            }
            catch (AggregateException ae)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Error during TPM job status checks. [Aggregate Exception]:");
                foreach (Exception innerException in ae.Flatten().InnerExceptions)
                {
                    string exMsg = ReadAllInnerExceptionMessages(innerException, true);
                    msg.AppendLine(exMsg);
                }
                logger.Error(msg.ToString());
            }
            catch (Exception ex)
            {
                string message = ReadAllInnerExceptionMessages(ex, true);
                logger.Error(message);
            }
        }

        /// <summary>
        /// Walks from ex down the InnerException chain and writes one line per exception: its type
        /// and message, and its stack trace if includeStackTrace is true. A null ex returns an
        /// empty string.
        /// </summary>
        private string ReadAllInnerExceptionMessages(Exception ex, bool includeStackTrace)
        {
            StringBuilder sb = new StringBuilder();
            Exception currEx = ex;
            while (currEx != null)
            {
                // The size check runs before each append, so the text can pass 1 MiB by one entry.
                // For example, at 1,000,000 characters a 100,000-character stack trace is still
                // added, and the next exception in the chain is replaced by the limit note.
                if (sb.Length > 1048576)    // Don't allow any message to exceed 1Mb
                {
                    sb.AppendLine("Limited to 1Mb");
                    break;
                }

                if (includeStackTrace)
                {
                    sb.AppendLine(string.Format("{0}: Message={1}, Stack={2}", currEx.GetType().ToString(), currEx.Message, currEx.StackTrace));
                }
                else
                {
                    sb.AppendLine(string.Format("{0}: {1}", currEx.GetType().ToString(), currEx.Message));
                }
                currEx = currEx.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the list of helper processes from configuration and starts each one unless a
        /// matching process is already running. dateTimeString, made in OnStart, stamps the FBX
        /// generator's log file name and is passed on for the output files. It also decides which
        /// processes get the Exited restart handler. OnStop depends on processList and
        /// processStartedOk, which this method fills.
        /// </summary>
        public void StartRequiredProcesses(string dateTimeString)
        {
            string instDir = System.Configuration.ConfigurationManager.AppSettings["InstDir"];
            string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            string nodeExePath = System.Configuration.ConfigurationManager.AppSettings["NodeExePath"];

            this.processList = new List<KeyValuePair<string, System.Diagnostics.Process>>();

            // WebRTC Signalling Server Process
            bool startSignallingServer = false;
            // The process is considered only when the setting parses and is true; a missing or
            // invalid value leaves it off.
            if(bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["StartWebRtcSignallingServer"], out startSignallingServer) && startSignallingServer)
            {
                string signallingServerDir = Path.Combine(instDir, "SignallingServer");
                string signallingServerJsFilePath = Path.Combine(signallingServerDir, "server.js");
                // The script path is wrapped in double quotes so that spaces in the installation
                // directory keep it a single argument to the Node executable.
                string signallingServerJsArgs = string.Format("\"{0}\"", signallingServerJsFilePath);
                string signallingServerWorkingDir = signallingServerDir;
                string signallingServerProcessName = "WebRTC Signalling Server";
                // Checks the interpreter first and then the script. If either is missing, an error
                // is logged and nothing is added, so processList and processStartedOk stay aligned
                // with only the processes that can run.
                if (string.IsNullOrWhiteSpace(nodeExePath) || !System.IO.File.Exists(nodeExePath))
                {
                    logger.Error("Couldn't find Node exe '{0}'. Will be unable to start {1}.",
                        nodeExePath, signallingServerProcessName);
                }
                else if (string.IsNullOrWhiteSpace(signallingServerJsFilePath) || !System.IO.File.Exists(signallingServerJsFilePath))
                {
                    logger.Error("Couldn't find signalling server script '{0}'. Will be unable to start {1}.",
                        signallingServerJsFilePath, signallingServerProcessName);
                }
                else
                {
                    this.processList.Add(new KeyValuePair<string, System.Diagnostics.Process>(
                        signallingServerProcessName,
                        RunProcess.CreateProcess(nodeExePath, signallingServerJsArgs, null, signallingServerWorkingDir)));
                }
            }

            // WebRTC STUN Process
            bool startStunServer = false;
            if(bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["StartStunServer"], out startStunServer) && startStunServer)
            {
                string stunServerDir = Path.Combine(instDir, "StunServer");
                string stunServerExeFilePath = Path.Combine(stunServerDir, "stunserver.exe");
                string stunServerExeArgs = null;
                string stunServerWorkingDir = stunServerDir;
                string stunServerProcessName = "STUN Server";
                if (string.IsNullOrWhiteSpace(stunServerExeFilePath) || !System.IO.File.Exists(stunServerExeFilePath))
                {
                    logger.Error("Couldn't find stun server executable '{0}'. Will be unable to start {1}.",
                        stunServerExeFilePath, stunServerProcessName);
                }
                else
                {
                    this.processList.Add(new KeyValuePair<string, System.Diagnostics.Process>(
                        stunServerProcessName,
                        RunProcess.CreateProcess(stunServerExeFilePath, stunServerExeArgs, null, stunServerWorkingDir)));
                }
            }

            // FBX Generator Process
            if(bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["StartFbxGenerator"], out bool startFbxGenerator) && startFbxGenerator)
            {
                // The FBX generator lives under the installation's TPM\Utilities\FBX folder. Its
                // Unity-style log goes under DataDir\Logs\FbxGenerator rather than under the
                // service's own log folder.
                string fbxGeneratorDir = Path.Combine(instDir, "TPM", "Utilities", "FBX");
                string fbxGeneratorExeFilePath = Path.Combine(fbxGeneratorDir, "FBXGenerator.exe");
                string fbxGeneratorLogFilesDir = Path.Combine(dataDir, "Logs", "FbxGenerator");
                
                if (!Directory.Exists(fbxGeneratorLogFilesDir))
                {
                    // Directory.CreateDirectory also creates any missing parent folders, and it
                    // does nothing if the folder already exists.
                    Directory.CreateDirectory(fbxGeneratorLogFilesDir);   // Make sure any potentially missing parent dirs are also made
                }
                string fbxGeneratorLogFilePath = Path.Combine(fbxGeneratorLogFilesDir, dateTimeString + "_FBXGeneratorUnity_Log.txt");
                // Runs headless with no graphics device, in batch mode, and writes the log file to
                // the quoted, timestamped path built just above.
                string fbxGeneratorExeArgs = string.Format("-nographics -batchmode -logFile \"{0}\"", fbxGeneratorLogFilePath);
                string fbxGeneratorWorkingDir = fbxGeneratorDir;
                string fbxGeneratorProcessName = "FBX Generator";
                if (string.IsNullOrWhiteSpace(fbxGeneratorExeFilePath) || !File.Exists(fbxGeneratorExeFilePath))
                {
                    logger.Error("Couldn't find FBX generator executable '{0}'. Will be unable to start {1}.",
                        fbxGeneratorExeFilePath, fbxGeneratorProcessName);
                }
                else
                {
                    this.processList.Add(new KeyValuePair<string, System.Diagnostics.Process>(
                        fbxGeneratorProcessName,
                        RunProcess.CreateProcess(fbxGeneratorExeFilePath, fbxGeneratorExeArgs, null, fbxGeneratorWorkingDir)));
                }
            }

            // The Java web service needs a free port, a Java executable and the TcApiServer.jar
            // file. Each missing piece is logged, and the process is added only when all three are
            // present.
            if (this.tc_StartWebService)
            {
                int tcWebServicePort = 8083;
                // A missing setting becomes "" through the null-coalescing operator. A failed
                // parse sets the port to 0, so the range check below restores 8083. For example,
                // "abc" gives 0 and then 8083, and "70000" also gives 8083.
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["Lanromex_TeamcenterWebServicePort"] ?? "", out tcWebServicePort);
                if (tcWebServicePort <= 0 || tcWebServicePort > 65535)
                {
                    tcWebServicePort = 8083;
                }
                bool isTcWebServicePortAvailable = true;
                // Check port isn't already in use
                System.Net.NetworkInformation.IPGlobalProperties ipGlobalProps = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                // Looks for any active TCP connection whose local port equals the requested one.
                // If the query itself fails, the port is assumed to be available and the request
                // goes ahead unchanged.
                try
                {
                    foreach (System.Net.NetworkInformation.TcpConnectionInformation tcpConnInfo in ipGlobalProps.GetActiveTcpConnections())
                    {
                        if (tcpConnInfo.LocalEndPoint.Port == tcWebServicePort)
                        {
                            isTcWebServicePortAvailable = false;
                            break;
                        }
                    }
                }
                catch (System.Net.NetworkInformation.NetworkInformationException networkEx)
                {
                    logger.Error("Failed to check if port {0} is available. Assuming that it is. {1}", tcWebServicePort, networkEx.Message);
                }

                if (!isTcWebServicePortAvailable)
                {
                    logger.Warn("Lanromex Teamcenter web service is to listen on port {0} but this is already in use!", tcWebServicePort);

                    int availablePort = -1;
                    try
                    {
                        // Binding to port 0 on loopback lets the operating system choose a free
                        // port. The port is read from the endpoint and the listener is stopped at
                        // once, which frees that port for the Java process to claim.
                        System.Net.Sockets.TcpListener tempTcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                        tempTcpListener.Start();
                        availablePort = ((System.Net.IPEndPoint)tempTcpListener.LocalEndpoint).Port;
                        tempTcpListener.Stop();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to find an available port. {0}", ex.Message);
                    }

                    // -1 means that finding a free port failed. In that case the busy port that
                    // was configured is still passed to the web service.
                    if (availablePort != -1)
                    {
                        logger.Info("Will use port {0} instead for Lanromex Teamcenter web service.", availablePort);
                        tcWebServicePort = availablePort;
                    }
                }
                else
                {
                    logger.Info("Lanromex Teamcenter web service is to listen on port {0} as requested.", tcWebServicePort);
                }

                string tcWebServiceDir = Path.Combine(instDir, "Teamcenter");
                string tcWebServiceJarFilePath = Path.Combine(tcWebServiceDir, "TcApiServer.jar");
                // Example result: -jar "<InstDir>\Teamcenter\TcApiServer.jar" -p 8083, or the
                // replacement port if the configured one was in use.
                string tcWebServiceJarArgs = string.Format("-jar \"{0}\" -p {1}", tcWebServiceJarFilePath, tcWebServicePort);
                string tcWebServiceWorkingDir = tcWebServiceDir;
                // The JavaExe setting takes priority. Otherwise the path is built as
                // JAVA_HOME\bin\java.exe, and if neither is set the path stays empty and the check
                // below logs an error.
                string javaExePath = System.Configuration.ConfigurationManager.AppSettings["JavaExe"];
                if (string.IsNullOrWhiteSpace(javaExePath))
                {
                    string javaHomeDir = Environment.GetEnvironmentVariable("JAVA_HOME");
                    if (!string.IsNullOrWhiteSpace(javaHomeDir))
                    {
                        javaExePath = Path.Combine(javaHomeDir, "bin", "java.exe");
                    }
                }
                string tcWebServiceProcessName = "Teamcenter API Web Service";
                if (string.IsNullOrWhiteSpace(javaExePath) || !File.Exists(javaExePath))
                {
                    logger.Error("Couldn't find Java exe '{0}'. Will be unable to start {1}.",
                        javaExePath, tcWebServiceProcessName);
                }
                else if (string.IsNullOrWhiteSpace(tcWebServiceJarFilePath) || !File.Exists(tcWebServiceJarFilePath))
                {
                    logger.Error("Couldn't find Teamcenter API server library '{0}'. Will be unable to start {1}.",
                        tcWebServiceJarFilePath, tcWebServiceProcessName);
                }
                else
                {
                    this.processList.Add(new KeyValuePair<string, System.Diagnostics.Process>(
                        tcWebServiceProcessName,
                        RunProcess.CreateProcess(javaExePath, tcWebServiceJarArgs, null, tcWebServiceWorkingDir)));
                }
            }

            // One false flag is added for each queued process, so flag index i always belongs to
            // processList[i] before any start is attempted.
            this.processStartedOk = new List<bool>();
            foreach (var process in this.processList)
            {
                processStartedOk.Add(false);
            }

            logger.Info("Starting server processes ...");

            // cnt counts successful starts for the summary line at the end. procIdx moves in step
            // with processList so that each result lands in the matching processStartedOk entry.
            int cnt = 0;
            int procIdx = -1;
            foreach (var kvp in this.processList)
            {
                procIdx++;
                string processName = kvp.Key;
                Process process = kvp.Value;
                StringBuilder msg = new StringBuilder();
                msg.AppendLine(processName);
                // StartInfo.FileName is checked again, because the file can disappear between
                // queuing the process and starting it. The process is skipped and its flag stays
                // false.
                if (!File.Exists(process.StartInfo.FileName))
                {
                    msg.Append(string.Format("  Couldn't find exe '{0}', not started.", process.StartInfo.FileName));
                    logger.Error(msg.ToString().Trim());
                }
                else
                {
                    // Check that the same sub-process isn't already running
                    bool alreadyRunning = false;
                    // The path is inserted inside a single-quoted WQL string, so backslashes are
                    // doubled and quotes escaped. For example, C:\x\it's.exe becomes
                    // C:\\x\\it\'s.exe.
                    string exeFilePath = process.StartInfo.FileName.Replace("\\", "\\\\").Replace("'", "\\'");  // Make sure any backslash or quote in the query is escaped
                    using (System.Management.ManagementObjectSearcher checkSearcher = new System.Management.ManagementObjectSearcher(
                        $"SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process WHERE ExecutablePath = '{exeFilePath}'"))
                    using (System.Management.ManagementObjectCollection processes = checkSearcher.Get())
                    {
                        foreach (System.Management.ManagementObject proc in processes.Cast<System.Management.ManagementObject>())
                        {
                            if (proc != null)
                            {
                                int processId = Convert.ToInt32((UInt32)proc["ProcessId"]);
                                string name = (string)proc["Name"];
                                string exePath = (string)proc["ExecutablePath"];
                                string commandLine = (string)proc["CommandLine"]; // This should be the same as the exe file path, possibly wrapped in double quotes
                                msg.AppendLine(string.Format("  Found existing process with matching executable path. ExePath=\"{0}\", Cmd=\"{1}\".", exePath, commandLine));
                                // A running copy counts only when its command line matches
                                // exactly. With exePath C:\n\node.exe and arguments
                                // "C:\s\server.js", the accepted forms are "C:\n\node.exe" and
                                // "C:\n\node.exe" "C:\s\server.js". Any other form, such as an
                                // unquoted path, is treated as a different process.
                                string expectedCmd1 = "\"" + exePath + "\"";
                                string expectedCmd2 = "\"" + exePath + "\" " + process.StartInfo.Arguments;
                                if (commandLine == expectedCmd1 || commandLine == expectedCmd2)
                                {
                                    alreadyRunning = true;
                                }
                            }
                        }
                    }
                    // If a copy is already running, nothing is started and the flag stays false.
                    // OnStop therefore neither kills nor waits for a process it didn't start.
                    if (alreadyRunning)
                    {
                        msg.AppendLine("  Didn't start. An existing process is already running.");
                    }
                    else
                    {
                        msg.AppendLine("  Didn't find existing processes.");

                        msg.AppendLine("  Starting process:");
                        // The returned path is used only in the startup message, where it is shown
                        // as the StdOut destination.
                        string logFilePath = RunProcess.SetProcessSaveStd(processName, process, this.logDir, dateTimeString);

                        // Only hookup exited handler if stream reading has been hooked up, not if we should start/stop service.
                        if (!this.IsStopping())
                        {
                            // Without this handler a crashed helper would stay down.
                            // OnProcessExited restarts the process, and OnStop removes the handler
                            // before killing anything.
                            process.Exited += new EventHandler(this.OnProcessExited);
                        }

                        msg.AppendLine("    Exe:        " + process.StartInfo.FileName);
                        msg.AppendLine("    Args:       " + process.StartInfo.Arguments);
                        msg.AppendLine("    WorkingDir: " + process.StartInfo.WorkingDirectory);
                        msg.AppendLine("    StdOut:     " + logFilePath);

                        // RunProcess.StartProcess fills these through ref parameters. The message
                        // is added to the startup log, and the code is not used further here.
                        string outputMessage = null;
                        int processInfoCode = -1;

                        // Finally start the process
                        processStartedOk[procIdx] = RunProcess.StartProcess(process, processName, ref outputMessage, ref processInfoCode);
                        msg.AppendLine("  " + outputMessage);
                        if (this.processStartedOk[procIdx])
                        {
                            cnt++;
                        }
                        logger.Info(msg.ToString().Trim());
                    }
                }
            }
            // The count includes only starts that StartProcess reported as successful; skipped,
            // missing and already-running processes are not counted.
            logger.Info(string.Format("Started {0} server processes.", cnt));
        }

        /// <summary>
        /// The flag is set under the lock, and stopping also cancels the shared token, so HTTP
        /// requests that are still waiting in SendRequestToApi end with an exception and a
        /// synthesized 503 response.
        /// </summary>
        public void SetStopping(bool stopping)
        {
            lock (isStopping_LockObject)
            {
                this.isStopping = stopping;
            }

            if (stopping)
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Returns the flag under the same lock used by SetStopping. Exited handlers,
        /// WaitForStartup and StartRequiredProcesses call it from different threads.
        /// </summary>
        public bool IsStopping()
        {
            lock (isStopping_LockObject)
            {
                return this.isStopping;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when a started helper exits. It logs how long the process
        /// ran, marks its flag false and restarts the same Process object after restartDelaySec,
        /// unless the service is stopping before or after the delay.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs args)
        {
            Process process = (Process)sender;
            string processName = null;
            // The exited process is matched by Id against the list. If nothing matches, the index
            // is -1, the name stays null in the log messages and no flag is updated.
            int processIndex = Array.FindIndex(this.processList.ToArray(), (a) => a.Value.Id == process.Id);
            if (processIndex != -1)
            {
                // Get process name
                processName = this.processList[processIndex].Key;
                // Mark it as not having started
                this.processStartedOk[processIndex] = false;
            }
            // Stops the asynchronous stdout and stderr reads on the old run before the same
            // Process object is started again.
            process.CancelOutputRead();
            process.CancelErrorRead();
            // Example: a process that started at 10:00:00 and exited at 10:05:30 is logged as
            // having run for 00:05:30.
            TimeSpan runtime = process.ExitTime - process.StartTime;
            logger.Warn(string.Format("The process '{0}' exited after running for {1}", processName, runtime));

            if (!this.IsStopping())
            {
                if (restartDelaySec > 0)
                {
                    logger.Info(string.Format("Waiting {0}sec to restart process '{1}'", restartDelaySec, processName));
                    Thread.Sleep(restartDelaySec * 1000);
                }
                // The flag is checked again after the sleep. If OnStop ran during the delay, the
                // killed process is not brought back to life.
                if (this.IsStopping())
                    return;

                logger.Info(string.Format("Restarting process '{0}' ...", processName));
                try
                {
                    string outputMessage = null;
                    int processInfoCode = -1;
                    // The same Process instance and StartInfo are reused, so the restarted process
                    // has the same executable, arguments and working directory. Its result
                    // replaces the flag that was set to false above.
                    bool restarted = RunProcess.StartProcess(process, processName, ref outputMessage, ref processInfoCode);
                    logger.Info(outputMessage);
                    if (processIndex != -1)
                    {
                        this.processStartedOk[processIndex] = restarted;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to start process '{0}'", processName);
                }
            }
        }

        /// <summary>
        /// Validates the data directory and, optionally, lists the drives. It then opens the log
        /// folder, starts the helper processes and arms the enabled timers. On the early-return
        /// paths OnStart still returns normally, so the service shows as running with nothing
        /// started.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Begins checking for service to be stopping:
            this.SetStopping(false);

            // Ensure logging isn't suspended when stopping and restarting service
            NLog.LogManager.ResumeLogging();

            // Only the Windows event log can report this, since the log folder itself lives under
            // DataDir.
            string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            if (!System.IO.Directory.Exists(dataDir))
            {
                string msg = string.Format("Data directory \"{0}\" doesn't exist!", dataDir);
                try
                {
                    EventLog.WriteEntry(msg);
                }
                catch(Exception)
                {
                    // Windows event log fails to write sometimes!
                }
                return;
            }

            // Writes a real file to confirm access. If that fails, startup stops here after an
            // event log entry, and no processes or timers are started.
            if(!this.TestWriteAccessToDataDir())
            {
                string msg = string.Format("Can't write to data directory \"{0}\" as current user \"{1}\"!", dataDir, Environment.UserName);
                try
                {
                    EventLog.WriteEntry(msg);
                }
                catch (Exception)
                {
                    // Windows event log fails to write sometimes!
                }
                return;
            }
            else
            {
                string msg = string.Format("Able to write to data directory \"{0}\" as current user \"{1}\".", dataDir, Environment.UserName);
                try
                {
                    EventLog.WriteEntry(msg);
                }
                catch (Exception)
                {
                    // Windows event log fails to write sometimes!
                }
            }

            // IsReadable and IsWriteable run a second permission check. Its result only adds an
            // event log entry naming the missing rights, and startup continues either way.
            DirectoryInfo dataDirInfo = new DirectoryInfo(dataDir);
            bool isReadable = dataDirInfo.IsReadable();
            bool isWriteable = dataDirInfo.IsWriteable();
            if (!isReadable || !isWriteable)
            {
                string notStr = null;
                if (!isReadable && !isWriteable)
                {
                    notStr = " not readable or writable";
                }
                else if (!isReadable)
                {
                    notStr = " not readable";
                }
                else if (!isWriteable)
                {
                    notStr = " not writable";
                }
                string msg = string.Format("Permission check states that data dir \"{0}\" is{1} for current user \"{2}\".", dataDir, notStr, Environment.UserName);

                try
                {
                    EventLog.WriteEntry(msg);
                }
                catch (Exception)
                {
                    // Windows event log fails to write sometimes!
                }
            }

            bool listDrives = false;
            string logicalDrives = null;
            string mappedDrives = null;
            // A missing or unparsable ListDrivesOnStart leaves listDrives false, so the WMI drive
            // queries are skipped.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ListDrivesOnStart"], out listDrives);
            if (listDrives)
            {
                // The reports are made before NLog output begins, are written to the Windows event
                // log, and are written again to NLog at Debug level further down.
                logicalDrives = CheckLogicalDrives();
                mappedDrives = CheckMappedDrives();

                if (writeToWindowsEventLog)
                {
                    try
                    {
                        EventLog.WriteEntry(logicalDrives);
                        EventLog.WriteEntry(mappedDrives);
                    }
                    catch (Exception)
                    {
                        // Windows event log fails to write sometimes!
                    }
                }
            }

            try
            {

                // Replaces the constructor's DataDir\Logs value. Processes started from here on
                // use the WindowsService subfolder for their output.
                logDir = Path.Combine(dataDir, "Logs", "WindowsService");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                // A yyyyMMdd_HHmmss stamp taken once and shared by the service log path and the
                // FBX generator log name, so the files from one start sort together.
                string dateTimeString = string.Format("{0:yyyyMMdd_HHmmss}", DateTime.Now);
                logFilePath = Path.Combine(logDir, dateTimeString + "_WindowsService_Log.txt");

                // TesServerUrl takes priority and TvpServerUrl is the fallback. The value is only
                // written to the log here.
                string tvpUrl = System.Configuration.ConfigurationManager.AppSettings["TesServerUrl"];
                if(string.IsNullOrWhiteSpace(tvpUrl))
                {
                    tvpUrl = System.Configuration.ConfigurationManager.AppSettings["TvpServerUrl"];
                }

                logger.Info("##### Starting \"Solrelia Visualization Pipeline\" Windows service. #####");
                // GetLinkerTimeUtc reads the executable from disk. If it throws, the catch at the
                // end of OnStart skips the processes and all of the timers.
                logger.Info(string.Format("Build date:     {0}", GetLinkerTimeUtc()));
                logger.Info(string.Format("TVP server URL: {0}", tvpUrl));

                if (listDrives)
                {
                    if (!string.IsNullOrWhiteSpace(logicalDrives))
                    {
                        logger.Debug(logicalDrives);
                    } 
                    if (!string.IsNullOrWhiteSpace(mappedDrives))
                    {
                        logger.Debug(mappedDrives);
                    }
                }

                // Helper processes are started before any timer is armed, so timer callbacks never
                // run before the processes have been launched.
                StartRequiredProcesses(dateTimeString);
                
                try
                {
                    // A missing DefaultConnection entry gives null from the indexer. The resulting
                    // NullReferenceException is not a ConfigurationErrorsException, so it is
                    // handled by the outer catch, which skips every later step.
                    if (ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName == "System.Data.SQLite")
                    {
                        var data = logFilePath;
                        // The log file path is passed as the timer state. The first run comes
                        // after checkDbStartAfter, and later runs follow every checkDbInterval.
                        checkDatabaseTimer = new Timer(this.RunDataRetentionRules, data, checkDbStartAfter, checkDbInterval);
                        logger.Info("Will run scheduled data retention rules every {0}hrs {1}min {2}sec. After initial delay of {3}hrs {4}min {5}sec.",
                            checkDbInterval.Hours, checkDbInterval.Minutes, checkDbInterval.Seconds, checkDbStartAfter.Hours, checkDbStartAfter.Minutes, checkDbStartAfter.Seconds);
                    }
                } catch (System.Configuration.ConfigurationErrorsException connStrExcep)
                {
                    logger.Error(connStrExcep, "Failed to parse connection string for 'DefaultConnection'");
                }

                if (this.tc_RunSubscribedNodeUpdateChecks)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan checkPeriod = new TimeSpan(0, this.checkTeamcenterPeriodMinutes, 0);
                    // Seconds are ignored, so a start at 12:34:50 gives an 11-minute wait and a
                    // first run at about 12:46:05 once the 15 seconds below are added. At exactly
                    // 12:45 the remainder is 0, so the wait is a full 15 minutes, not zero.
                    TimeSpan initialWait = new TimeSpan(0, this.checkTeamcenterPeriodMinutes - now.Minute % this.checkTeamcenterPeriodMinutes, 0);  // Make up time until a multiple of the period. E.g. if current time is 12:34, wait 11mins to 12:45 (where checkPeriod = 15mins and is a factor of 60mins)
                    initialWait = initialWait.Add(new TimeSpan(0, 0, 15));   // Add a few seconds so it occurs safely after :00, :15, :30, :45

                    // Check if Teamcenter changes
                    var data = logFilePath;
                    checkTeamcenterTimer = new Timer(this.RunTeamcenterDataUpdates, data, initialWait, checkPeriod);
                    logger.Info("Will run scheduled Teamcenter data checks every {0}hrs {1}min {2}sec. Starting at {3}.", 
                        checkPeriod.Hours, checkPeriod.Minutes, checkPeriod.Seconds, now.Add(initialWait));
                }

                if (this.sfp_RunScheduledChecks)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan checkPeriod = new TimeSpan(0, this.checkFileReprocessingPeriodMinutes, 0);
                    // Same alignment as the Teamcenter timer but without the extra 15 seconds.
                    // Starting at 12:34, the first run is at 12:45 plus the seconds already past
                    // the minute.
                    TimeSpan initialWait = new TimeSpan(0, this.checkFileReprocessingPeriodMinutes - now.Minute % this.checkFileReprocessingPeriodMinutes, 0);  // Make up time until a multiple of the period. E.g. if current time is 12:34, wait 11mins to 12:45 (where checkPeriod = 15mins and is a factor of 60mins)

                    var data = logFilePath;
                    checkFileReprocessingSchedulesTimer = new Timer(this.RunScheduledFileReprocessing, data, initialWait, checkPeriod);
                    logger.Info("Will run scheduled file reprocessing checks every {0}hrs {1}min {2}sec. Starting at {3}.", 
                        checkPeriod.Hours,checkPeriod.Minutes, checkPeriod.Seconds, now.Add(initialWait));
                }

                if (this.tpm_RunPeriodicJobListChecks)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan checkPeriod = new TimeSpan(0, this.checkTpmJobListPeriodMinutes, 0);
                    TimeSpan initialWait = new TimeSpan(0, this.checkTpmJobListPeriodMinutes - now.Minute % this.checkTpmJobListPeriodMinutes, 0);  // Make up time until a multiple of the period. E.g. if current time is 12:34, wait 11mins to 12:45 (where checkPeriod = 15mins and is a factor of 60mins)

                    var data = logFilePath;
                    checkTpmJobListTimer = new Timer(this.RunTpmJobStatusToTvpDatabaseUpdates, data, initialWait, checkPeriod);
                    logger.Info("Will run TPM Job list checks every {0}hrs {1}min {2}sec. Starting at {3}.", 
                        checkPeriod.Hours, checkPeriod.Minutes, checkPeriod.Seconds, now.Add(initialWait));
                }

                logger.Info("##### Startup of \"Solrelia Visualization Pipeline\" Windows service complete. #####");
            }
            catch (Exception ex)
            {
                string msg = string.Format("Exception during OnStart.\r\n[{0}]: {1}",
                    ex.GetType().Name, ex.Message);
                try
                {
                    EventLog.WriteEntry(msg);
                }
                catch (Exception)
                {
                    // Windows event log fails to write sometimes!
                }
            }
        }

        /// <summary>
        /// Disables all four timers with infinite due time and period instead of disposing them, so
        /// OnContinue can re-arm them. Helper processes keep running, and any callback already
        /// running finishes.
        /// </summary>
        protected override void OnPause()
        {
            if (checkDatabaseTimer != null)
            {
                checkDatabaseTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            if (checkTeamcenterTimer != null)
            {
                checkTeamcenterTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            if (checkFileReprocessingSchedulesTimer != null)
            {
                checkFileReprocessingSchedulesTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            if (checkTpmJobListTimer != null)
            {
                checkTpmJobListTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            logger.Info("Paused Service.");

            base.OnPause();
        }

        /// <summary>
        /// Re-arms the timers that OnPause disabled. Data retention runs at once, and the other
        /// timers realign to the next period boundary. Null timers, for features that were switched
        /// off, are left alone.
        /// </summary>
        protected override void OnContinue()
        {
            if (checkDatabaseTimer != null)
            {
                // A due time of zero makes the data retention rules run straight away on resume,
                // then hourly.
                checkDatabaseTimer.Change(new TimeSpan(0, 0, 0), this.checkDbInterval);
            }
            if (checkTeamcenterTimer != null)
            {
                DateTime now = DateTime.Now;
                TimeSpan checkPeriod = new TimeSpan(0, checkTeamcenterPeriodMinutes, 0);
                // No 15-second offset is added here. Resuming at 12:45 gives 15 - 0 = 15 minutes,
                // so the first check is at 13:00; resuming at 12:50 gives 10 minutes.
                TimeSpan firstCheckAfter = new TimeSpan(0, checkTeamcenterPeriodMinutes - now.Minute % checkTeamcenterPeriodMinutes, 0);
                checkTeamcenterTimer.Change(firstCheckAfter, checkPeriod);
                logger.Info("Teamcenter checks will resume at {0}.", now.Add(firstCheckAfter));
            }
            if (checkFileReprocessingSchedulesTimer != null)
            {
                DateTime now = DateTime.Now;
                TimeSpan checkPeriod = new TimeSpan(0, checkFileReprocessingPeriodMinutes, 0);
                TimeSpan firstCheckAfter = new TimeSpan(0, checkFileReprocessingPeriodMinutes - now.Minute % checkFileReprocessingPeriodMinutes, 0);
                checkFileReprocessingSchedulesTimer.Change(firstCheckAfter, checkPeriod);
                logger.Info("File reprocessing checks will resume at {0}.", now.Add(firstCheckAfter));
            }
            if (checkTpmJobListTimer != null)
            {
                DateTime now = DateTime.Now;
                TimeSpan checkPeriod = new TimeSpan(0, checkTpmJobListPeriodMinutes, 0);
                TimeSpan firstCheckAfter = new TimeSpan(0, checkTpmJobListPeriodMinutes - now.Minute % checkTpmJobListPeriodMinutes, 0);
                checkTpmJobListTimer.Change(firstCheckAfter, checkPeriod);
                logger.Info("TPM Job list checks will resume at {0}.", now.Add(firstCheckAfter));
            }
            // Clears the stopping flag in case pause followed a stop request. This doesn't reset
            // the cancellation token if it was already cancelled.
            this.SetStopping(false);
            logger.Info("Continuing Service.");

            base.OnContinue();
        }

        /// <summary>
        /// Also called directly by OnPowerEvent and OnShutdown, so it can run more than once.
        /// Because processList is cleared at the end, a repeat call finds no processes to kill.
        /// Logging is suspended last.
        /// </summary>
        protected override void OnStop()
        {
            // The flag must be set before anything is killed. Otherwise an Exited handler already
            // running could restart a process that is being stopped.
            SetStopping(true);
            logger.Info("Stopping Service.");

            try
            {
                // Stop timers
                Timer[] timers = new Timer[]
                {
                    checkDatabaseTimer,
                    checkTeamcenterTimer,
                    checkFileReprocessingSchedulesTimer,
                    checkTpmJobListTimer,
                };
                // timerNum only labels which array slot failed in the error message. It is
                // advanced in both branches, so the numbering stays in step.
                int timerNum = 0;
                foreach (Timer timer in timers)
                {
                    try
                    {
                        if (timer != null)
                        {
                            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                        }
                        timerNum++;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Exception editing timer {0}.\r\n  [{1}]: {2}", timerNum++, ex.GetType().Name, ex.Message);
                    }
                }

                // Each remaining process gets at most this long to exit after being killed. The
                // worst case is therefore about one second per started process, on top of the kill
                // calls.
                int maxWaitTimeoutMs = 1000;

                logger.Debug("{0} processes need to exit", this.processList.Count);
                foreach (var kvp in this.processList)
                {
                    Process process = kvp.Value;
                    if (process != null)
                    {
                        // Removing a fresh delegate works because delegates compare equal by
                        // target and method. With the handler gone, kills below no longer trigger
                        // restarts.
                        process.Exited -= new EventHandler(this.OnProcessExited);
                    }
                }

                int procIndex = 0;
                foreach (var kvp in this.processList)
                {
                    string processName = kvp.Key;
                    Process process = kvp.Value;
                    // Only processes flagged as started are killed, so a copy that was already
                    // running before the service, and was therefore skipped, is left alone.
                    if (process != null && this.processStartedOk[procIndex])
                    {
                        if (process.HasExited)
                        {
                            logger.Debug("Process '{0}' has exited", processName);
                        }
                        else
                        {
                            try
                            {
                                process.Kill();
                                logger.Debug("Sent kill command to process '{0}'", processName);
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Exception killing the process '{0}'.\r\n  [{1}]: {2}", processName, ex.GetType().Name, ex.Message);
                            }
                        }
                    }
                    procIndex++;
                }

                procIndex = 0;
                foreach (var kvp in this.processList)
                {
                    string processName = kvp.Key;
                    Process process = kvp.Value;
                    // A second pass so that all kill calls are sent before any waiting starts; the
                    // processes then shut down in parallel rather than one at a time.
                    if (process != null && this.processStartedOk[procIndex] && !process.HasExited)
                    {
                        try
                        {
                            if (process.WaitForExit(maxWaitTimeoutMs))
                            {
                                logger.Debug("Process '{0}' has exited", processName);
                            }
                            else
                            {
                                logger.Debug("Sent kill command to process '{0}', but hadn't exited after {1} ms", processName, maxWaitTimeoutMs);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Exception waiting for exit for process '{0}'.\r\n  [{1}]: {2}", processName, ex.GetType().Name, ex.Message);
                        }
                    }
                    if (process != null)
                    {
                        // Every Process is disposed, including those that never started or had
                        // already exited, before the list is cleared.
                        process.Dispose();	// Free resources held by the Process component.
                    }
                    procIndex++;
                }
                // processList is cleared but not nulled, so a later OnStop just logs zero
                // processes. processStartedOk is kept until StartRequiredProcesses replaces it.
                this.processList.Clear();
            }
            catch (Exception ex)
            {
                logger.Error("Exception during OnStop.\r\n  [{0}]: {1}", ex.GetType().Name, ex.Message);
            }

            logger.Info("Stopped Service.");
            // Balanced by ResumeLogging at the top of OnStart. Without that call, a stopped and
            // restarted service would produce no NLog output.
            NLog.LogManager.SuspendLogging();

            base.OnStop();
        }


        /// <summary>
        /// Only a suspend request takes action, by running the full OnStop. Every other power
        /// status is just logged, and resuming from suspend does not restart processes or timers.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.QuerySuspend)
            {
                logger.Info("The system has requested permission to suspend the computer.");
                // Called directly rather than through ServiceBase.Stop, so the service control
                // manager still sees the service as running while its processes and timers are
                // stopped.
                OnStop();
            }
            else if (powerStatus == PowerBroadcastStatus.QuerySuspendFailed)
            {
                logger.Debug("The system was denied permission to suspend the computer.");
            }
            else if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                logger.Debug("The computer is about to enter a suspended state.");
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeCritical)
            {
                logger.Debug("The system has resumed operation after a critical suspension caused by a failing battery.");
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                logger.Debug("The system has resumed operation after being suspended.");
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
            {
                logger.Debug("The computer has woken up automatically to handle an event.");
            }
            else if (powerStatus == PowerBroadcastStatus.BatteryLow)
            {
                logger.Debug("Battery power is low.");
            }
            else if (powerStatus == PowerBroadcastStatus.PowerStatusChange)
            {
                logger.Debug("A change in the power status of the computer is detected, such as a switch from battery power to A/C.");
            }
            else if (powerStatus == PowerBroadcastStatus.OemEvent)
            {
                logger.Debug("An Advanced Power Management (APM) BIOS signaled an APM OEM event.");
            }
            // Returns the base result as the answer to the power query.
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Session changes are logged at Debug level only. They have no effect on processes or
            // timers.
            logger.Debug("SessionChangeEvent: Reason={0}, SessionId={1}", changeDescription.Reason.ToString(), changeDescription.SessionId.ToString());
            base.OnSessionChange(changeDescription);
        }

        protected override void OnShutdown()
        {
            logger.Info("System is shutting down");
            // Shutdown reuses the normal stop sequence, so processes are killed and logging is
            // suspended before the base handler runs.
            OnStop();

            base.OnShutdown();
        }

        /// <summary>
        /// Saves one LoggedEvent row through a new ApplicationDbContext on each call. It is
        /// recorded as a non-user event with no user id, and the name is prefixed with "[Service]
        /// ". Any database failure is logged to NLog together with all the arguments and never
        /// thrown to the caller.
        /// </summary>
        public void WriteToDatabaseEventLog(string category, string name, int importance, string message)
        {
            try
            {
                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    LoggedEvent logEvent = new LoggedEvent()
                    {
                        DateTime = DateTime.Now,
                        Category = category,
                        Name = "[Service] " + name,
                        IsUserAction = false,
                        Importance = importance,
                        UserId = null,
                        SuppliedData = message
                    };

                    db.LoggedEvents.Add(logEvent);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to write to event log.\r\n[{0}]: {1}.\r\nCategory={2}, name={3}, importance={4}, message={5}", 
                    ex.GetType().Name, ex.Message,
                    category, name, importance, message);
            }
        }

        /// <summary>
        /// StringDictionary.Add throws for a key that already exists, so existing entries are
        /// overwritten through the indexer instead. StringDictionary keys are case-insensitive, so
        /// "Path" and "PATH" refer to the same entry.
        /// </summary>
        protected void AddOrEditEnvVar(System.Collections.Specialized.StringDictionary envVars, string name, string value)
        {
            if (envVars.ContainsKey(name))
            {
                envVars[name] = value;
            }
            else
            {
                envVars.Add(name, value);
            }
        }

        /// <summary>
        /// Check the Windows account has permission to write to the data directory.
        /// </summary>
        public bool TestWriteAccessToDataDir()
        {
            // Opens or creates a file named testwriteaccess in DataDir and writes a single byte.
            // The file is left in place afterwards. Any exception, including a missing DataDir
            // setting, makes the method return false.
            bool success = false;
            try
            {
                string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

                // Write to file to check permissions
                using (FileStream fileStream = new FileStream(System.IO.Path.Combine(dataDir, "testwriteaccess"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                {
                    // Writing at offset 0 keeps the test file one byte long, however many times
                    // the service starts.
                    fileStream.Seek(0, System.IO.SeekOrigin.Begin);
                    fileStream.Write(new byte[1], 0, 1);
                    fileStream.Flush();
                }
                success = true;
            }
            catch
            {
                // Ignore this test.
            }
            return success;
        }

        /// <summary>
        /// Polls IsReady every 5 seconds until the server answers or the service begins stopping.
        /// Each poll can itself block for up to the HTTP timeout. The progress lines go to the
        /// console, so they are only visible when the code runs interactively.
        /// </summary>
        public void WaitForStartup(string serverUrl)
        {
            Console.WriteLine("Checking server status");
            bool isReady = false;
            while (!isReady)
            {
                if (this.IsStopping())
                    return;

                isReady = this.IsReady(serverUrl);
                Console.WriteLine(" ({0}) {1}", DateTime.Now.ToString(), isReady ? "Ok" : "Starting up");
                if (!isReady)
                {
                    Thread.Sleep(new TimeSpan(0, 0, 5));
                }
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Sends a HEAD request to serverUrl and reports readiness only for a 200 response whose
        /// final URI path doesn't start with /Error/. An invalid serverUrl makes the Uri
        /// constructor throw before any request is sent.
        /// </summary>
        public bool IsReady(string serverUrl)
        {
            string httpTimeoutSecondsStr = System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            // As in the constructor, TryParse writes 0 on failure, so the 100-second default is
            // restored here. The shared HttpClient.Timeout, 300 seconds by default, also applies,
            // and whichever limit is shorter ends the wait.
            int httpTimeoutSeconds = 100;
            if (!int.TryParse(httpTimeoutSecondsStr, out httpTimeoutSeconds))
            {
                httpTimeoutSeconds = 100;
            }

            bool retVal = false;

            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Head;
            request.RequestUri = new Uri(serverUrl);
            request.Content = null;
            HttpResponseMessage response = SendRequestToApi(request, httpTimeoutSeconds);
            // Other 2xx codes, such as 204, also fall through with false. A request that was
            // redirected to a path under /Error/ counts as not ready, because
            // RequestMessage.RequestUri holds the final address after redirects.
            if (response == null || !response.IsSuccessStatusCode)
            {
                // Failed to even request url, server probably err'd
                retVal = false;
            }
            else if(response.StatusCode == System.Net.HttpStatusCode.OK && !response.RequestMessage.RequestUri.LocalPath.StartsWith("/Error/", StringComparison.InvariantCultureIgnoreCase))
            {
                // Server did return a response
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends the request with the shared client and blocks for up to waitSec seconds. It never
        /// returns null: a timeout gives a synthesized 408 response and an exception gives 503.
        /// When logging is switched on, or the status is 400 or higher, it builds a log entry from
        /// the request and response headers and bodies according to the BackendApi_* settings.
        /// </summary>
        public HttpResponseMessage SendRequestToApi(HttpRequestMessage request, int waitSec)
        {
            string logAllRequestsStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_LogAllRequests"];
            bool logAllRequests = false;
            // All logging switches are read from configuration on every call, so changes to the
            // settings take effect without restarting. Each one defaults to false when missing or
            // invalid.
            bool.TryParse(logAllRequestsStr, out logAllRequests);

            string logIncludesReqHeadersStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_LogIncludesRequestHeaders"];
            bool logIncludesReqHeaders = false;
            bool.TryParse(logIncludesReqHeadersStr, out logIncludesReqHeaders);

            string logIncludesReqBodyStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_LogIncludesRequestBody"];
            bool logIncludesReqBody = false;
            bool.TryParse(logIncludesReqBodyStr, out logIncludesReqBody);

            string logIncludesRespHeadersStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_LogIncludesResponseHeaders"];
            bool logIncludesRespHeaders = false;
            bool.TryParse(logIncludesRespHeadersStr, out logIncludesRespHeaders);

            string logIncludesRespBodyStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_LogIncludesResponseBody"];
            // The response body is logged by default. TryParse sets false on failure, so the true
            // default has to be put back.
            bool logIncludesRespBody = true;
            if (!bool.TryParse(logIncludesRespBodyStr, out logIncludesRespBody))
            {
                logIncludesRespBody = true;
            }

            string dontLogBodyByContentTypeStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_DontLogBodyByContentType"];
            string[] dontLogContentTypes = null;
            if (!string.IsNullOrWhiteSpace(dontLogBodyByContentTypeStr))
            {
                // A list such as "image/png,application/zip" becomes two entries. Entries are not
                // trimmed, so "image/png, application/zip" would hold " application/zip", which
                // never matches.
                dontLogContentTypes = dontLogBodyByContentTypeStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            string dontLogPngRequestsStr = System.Configuration.ConfigurationManager.AppSettings["BackendApi_DontLogPngRequests"];
            bool dontLogPngRequests = false;
            bool.TryParse(dontLogPngRequestsStr, out dontLogPngRequests);

            HttpResponseMessage response = null;
            try
            {
                // ResponseContentRead buffers the whole body before the task completes, which lets
                // the body be read for the log and later by the caller.
                Task<HttpResponseMessage> responseTask = _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationTokenSource.Token);
                // If the wait runs out, the request is not cancelled; the task keeps running and
                // its result is dropped. If the task fails or is cancelled, Wait throws
                // AggregateException, which is handled below.
                if (responseTask.Wait(waitSec * 1000))
                {
                    // Every error status is logged even when BackendApi_LogAllRequests is off.
                    // Successful responses are logged only when that switch is on.
                    if (logAllRequests || (int)responseTask.Result.StatusCode >= 400)
                    {
                        // This changes the response object the caller receives as well as the log
                        // entry. A 401 is returned as 403 whenever it is logged, which is always,
                        // since 401 is at least 400.
                        if(responseTask.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            // Hack to display as forbidden instead of unauthorized, since the API can redirect from Forbidden to Unauthorized.
                            responseTask.Result.StatusCode = System.Net.HttpStatusCode.Forbidden;
                        }
                        StringBuilder logMsg = new StringBuilder();
                        logMsg.AppendFormat("HTTP [{0}] request to \"{1}\" returned status code {2}, reason phrase: {3}.",
                            responseTask.Result.RequestMessage.Method, responseTask.Result.RequestMessage.RequestUri, (int)responseTask.Result.StatusCode, responseTask.Result.ReasonPhrase);

                        if (logIncludesReqHeaders)
                        {
                            string requestHeaderMsg = null;
                            ReadRequestHeadersForLog(responseTask.Result.RequestMessage, ref requestHeaderMsg);
                            if (!string.IsNullOrWhiteSpace(requestHeaderMsg))
                            {
                                logMsg.Append($"\r\n{requestHeaderMsg}");
                            }
                        }

                        // GET requests are left out because they carry no body to log.
                        if (logIncludesReqBody && request.Method != HttpMethod.Get)
                        {
                            // Makes sure each section starts on its own line. The request header
                            // text adds its own leading line break, so it is appended without this
                            // check.
                            if (logMsg.ToString(logMsg.Length - 1, 1) != "\n")
                            {
                                logMsg.Append("\r\n");
                            }

                            string requestBodyMsg = null;
                            string error = null;
                            if (ReadRequestBodyForLog(responseTask.Result.RequestMessage, waitSec, dontLogContentTypes, ref requestBodyMsg, ref error))
                            {
                                logMsg.Append($"Request Body:\r\n{(requestBodyMsg ?? "").Trim()}");
                            }
                            else
                            {
                                logMsg.Append($"Request Body (error):\r\n{(error ?? "").Trim()}");
                            }
                        }

                        if (logIncludesRespHeaders)
                        {
                            if (logMsg.ToString(logMsg.Length - 1, 1) != "\n")
                            {
                                logMsg.Append("\r\n");
                            }
                            string responseHeaderMsg = null;
                            ReadResponseHeadersForLog(responseTask.Result, ref responseHeaderMsg);
                            if (!string.IsNullOrWhiteSpace(responseHeaderMsg))
                            {
                                logMsg.Append($"\r\n{responseHeaderMsg}");
                            }
                        }

                        if (logIncludesRespBody)
                        {
                            if (logMsg.ToString(logMsg.Length - 1, 1) != "\n")
                            {
                                logMsg.Append("\r\n");
                            }

                            string responseBodyMsg = null;
                            string error = null;
                            if (ReadResponseBodyForLog(responseTask.Result, waitSec, dontLogContentTypes, ref responseBodyMsg, ref error))
                            {
                                logMsg.Append($"Response Body:\r\n{(responseBodyMsg ?? "").Trim()}");
                            }
                            else
                            {
                                logMsg.Append($"Response Body (error):\r\n{(error ?? "").Trim()}");
                            }
                        }
                        // When BackendApi_DontLogPngRequests is true, the entry is dropped for
                        // URIs ending in /png_file or /files/png. The response body has already
                        // been read for the log by then.
                        if (!dontLogPngRequests || (!request.RequestUri.ToString().EndsWith("/png_file") && !request.RequestUri.ToString().EndsWith("/files/png")))
                        {
                            logger.Info(logMsg.ToString());
                        }
                    }
                    // The response is returned whether or not it was logged. Logging can therefore
                    // change only the status code, for a 401, and the stream position, which is
                    // reset where possible.
                    response = responseTask.Result;
                }
                else
                {
                    logger.Error("HTTP [{0}] request to \"{1}\" did not return within timeout.",
                        request.Method, request.RequestUri);
                    // The 408 response has no content and no RequestMessage. IsReady treats it as
                    // not ready because it isn't a success code.
                    response = new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout);
                }
            }
            catch(AggregateException aggEx)
            {
                StringBuilder exMsg = new StringBuilder();
                // Flatten returns an AggregateException, and the loop then follows InnerException,
                // which for an AggregateException is its first inner exception. Other sibling
                // exceptions are not listed.
                for(Exception ex = aggEx.Flatten(); ex != null; ex = ex.InnerException)
                {
                    exMsg.AppendFormat("\r\n  [{0}] {1}", ex.GetType().Name, ex.Message);
                }
                logger.Error("HTTP [{0}] request to \"{1}\" raised exception(s).{2}", 
                    request.Method, request.RequestUri, exMsg.ToString());
                // 503 stands for any failed send, including cancellation after SetStopping(true).
                response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
            }
            catch(Exception ex)
            {
                logger.Error("HTTP [{0}] request to \"{1}\" raised an exception. {2}",
                    request.Method, request.RequestUri, string.Format("[{0}] {1}", ex.GetType().Name, ex.Message));
                response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
            }

            return response;
        }

        /// <summary>
        /// Reads the request content as a string for the log entry. Returns true with the text in
        /// requestBodyMsg, or false with a reason in error when the content is absent, empty,
        /// excluded by content type, times out or throws.
        /// </summary>
        private bool ReadRequestBodyForLog(HttpRequestMessage request, int waitSec, string[] dontLogContentTypes, ref string requestBodyMsg, ref string error)
        {
            bool success = false;
            // Content-Length 0 or below is treated as empty. An unknown length is null, and a
            // lifted comparison with null is false, so content of unknown length is still read.
            if (request != null && request.Content != null && !(request.Content.Headers != null && request.Content.Headers.ContentLength <= 0))
            {
                try
                {
                    if (dontLogContentTypes != null)
                    {
                        // If a request has content but no Content-Type header, ContentType is
                        // null. That access then ends in the general catch, which puts the
                        // exception text into error instead of a body.
                        string requestContentType = request.Content.Headers.ContentType.MediaType;
                        // string.Compare with ignoreCase true, so "Image/PNG" in the settings
                        // matches image/png.
                        if (dontLogContentTypes.Where(a => string.Compare(a, requestContentType, true) == 0).Any())
                        {
                            error = string.Format("Isn't logged for content-type '{0}'", requestContentType);
                            return false;
                        }
                    }

                    Task<string> reqBodyTask = request.Content.ReadAsStringAsync();
                    if (reqBodyTask.Wait(waitSec * 1000))
                    {
                        requestBodyMsg = reqBodyTask.Result;
                        success = true;
                    }
                    else
                    {
                        // Shouldn't happen, since already called Wait from HttpClient.SendAsync
                        error = "Timeout during request body read";
                    }
                }
                catch (AggregateException aggEx)
                {
                    StringBuilder exMsg = new StringBuilder();
                    for (Exception ex = aggEx.Flatten(); ex != null; ex = ex.InnerException)
                    {
                        if (exMsg.Length > 0)
                            exMsg.Append(". ");
                        exMsg.AppendFormat("[{0}] {1}", ex.GetType().Name, ex.Message);
                    }
                    error = $"Exception(s) during request body read\r\n{exMsg.ToString()}";
                }
                catch (Exception ex)
                {
                    error = $"Exception during request body read\r\n{string.Format("[{0}] {1}", ex.GetType().Name, ex.Message)}";
                }
            }
            else
            {
                error = "Null or zero length";
            }
            return success;
        }

        /// <summary>
        /// Reads the response content as a stream, decodes it with the declared charset or UTF-8,
        /// and returns the text for logging. Where the stream can seek, it rewinds it so the caller
        /// can still read the body.
        /// </summary>
        private bool ReadResponseBodyForLog(HttpResponseMessage response, int waitSec, string[] dontLogContentTypes, ref string responseBodyMsg, ref string error)
        {
            bool success = false;
            if (response != null && response.Content != null && !(response.Content.Headers != null && response.Content.Headers.ContentLength <= 0))
            {
                try
                {
                    // Unlike the request version, a missing Content-Type here skips the exclusion
                    // test, and the body is then logged.
                    if (dontLogContentTypes != null && response.Content.Headers.ContentType != null)
                    {
                        string responseContentType = response.Content.Headers.ContentType.MediaType;
                        if (dontLogContentTypes.Where(a => string.Compare(a, responseContentType, true) == 0).Any())
                        {
                            error = $"Isn't logged for content-type '{responseContentType}'";
                            return false;
                        }
                    }

                    Task<Stream> respBodyTask = response.Content.ReadAsStreamAsync();
                    if (respBodyTask.Wait(waitSec * 1000))
                    {
                        string charSet = null;
                        if (response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.CharSet != null)
                        {
                            charSet = response.Content.Headers.ContentType.CharSet;
                        }
                        System.Text.Encoding encoding = Encoding.UTF8;
                        if (charSet != null)
                        {
                            // Strips quotes and spaces, so a header value like charset="utf-8"
                            // resolves. An unknown name falls back to UTF-8 through the catch
                            // below.
                            charSet = charSet.Trim(new char[] { '\'', '"', ' ' });
                            try
                            {
                                encoding = System.Text.Encoding.GetEncoding(charSet);
                            }
                            catch
                            {
                                encoding = System.Text.Encoding.UTF8;
                            }
                        }
                        // The last argument, true, keeps the stream open after the reader is
                        // disposed. Closing it would stop the caller from reading the body after
                        // the rewind that follows.
                        using (StreamReader sr = new StreamReader(respBodyTask.Result, encoding, false, 2048, true))
                        {
                            responseBodyMsg = sr.ReadToEnd();
                            success = true;
                        }

                        // Rewind stream ready for use in API controller
                        if (respBodyTask.Result.CanSeek && respBodyTask.Result.Position > 0)
                            respBodyTask.Result.Position = 0;
                    }
                    else
                    {
                        // Shouldn't happen, since already called Wait from HttpClient.SendAsync
                        error = "Timeout during response body read";
                    }
                }
                catch (AggregateException aggEx)
                {
                    StringBuilder exMsg = new StringBuilder();
                    for (Exception ex = aggEx.Flatten(); ex != null; ex = ex.InnerException)
                    {
                        if (exMsg.Length > 0)
                            exMsg.Append(". ");
                        exMsg.AppendFormat("[{0}] {1}\r\n", ex.GetType().Name, ex.Message);
                    }
                    error = $"Exception(s) during response body read\r\n{exMsg.ToString()}";
                }
                catch (Exception ex)
                {
                    error = $"Exception during response body read>\r\n{string.Format("[{0}] {1}", ex.GetType().Name, ex.Message)}";
                }
            }
            else
            {
                error = "Null or zero length";
            }
            return success;
        }

        /// <summary>
        /// Writes a "Request Headers:" block listing the request headers sorted by name, then the
        /// content headers under their own heading. A header with several values has them joined by
        /// "; ".
        /// </summary>
        private void ReadRequestHeadersForLog(HttpRequestMessage request, ref string requestHeaderMsg)
        {
            StringBuilder requestHeaderMsgBuilder = new StringBuilder();
            requestHeaderMsgBuilder.Append($"Request Headers:\r\n");
            if (request != null && request.Headers != null)
            {
                foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> match in request.Headers.OrderBy(a => a.Key).ToList())
                {
                    requestHeaderMsgBuilder.AppendFormat("{0}: {1}\r\n", match.Key, string.Join("; ", match.Value));
                }
                if (request.Content != null && request.Content.Headers != null)
                {
                    requestHeaderMsgBuilder.Append($"\r\nRequest Content Headers:\r\n");
                    foreach (KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> match in request.Content.Headers.OrderBy(a => a.Key).ToList())
                    {
                        requestHeaderMsgBuilder.AppendFormat("{0}: {1}\r\n", match.Key, string.Join("; ", match.Value));
                    }
                }
            }
            requestHeaderMsg = requestHeaderMsgBuilder.ToString();
        }

        /// <summary>
        /// Builds the same two-part header listing as ReadRequestHeadersForLog, this time for the
        /// response and its content. The heading is written even when response is null.
        /// </summary>
        private void ReadResponseHeadersForLog(HttpResponseMessage response, ref string responseHeaderMsg)
        {
            StringBuilder responseHeaderMsgBuilder = new StringBuilder();
            responseHeaderMsgBuilder.Append($"Response Headers:\r\n");
            if (response != null && response.Headers != null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> match in response.Headers.OrderBy(a => a.Key).ToList())
                {
                    responseHeaderMsgBuilder.AppendFormat("{0}: {1}\r\n", match.Key, string.Join("; ", match.Value));
                }
                if (response.Content != null && response.Content.Headers != null)
                {
                    responseHeaderMsgBuilder.Append($"\r\nResponse Content Headers:\r\n");
                    foreach (KeyValuePair<string, IEnumerable<string>> match in response.Content.Headers.OrderBy(a => a.Key).ToList())
                    {
                        responseHeaderMsgBuilder.AppendFormat("{0}: {1}\r\n", match.Key, string.Join("; ", match.Value));
                    }
                }
            }
            responseHeaderMsg = responseHeaderMsgBuilder.ToString();
        }

        /// <summary>
        /// Reads a timestamp stored in the executing assembly's file and returns it as UTC. OnStart
        /// logs it as the build date.
        /// </summary>
        public static DateTime GetLinkerTimeUtc()
        {
            string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            byte[] data = new byte[2048];
            using (System.IO.FileStream stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // Only the first 2048 bytes are loaded. The field read below must therefore lie
                // inside this block, or BitConverter throws.
                stream.Read(data, 0, 2048);
            }

            // Takes the 32-bit integer at byte offset 60 as a position within the file. It then
            // reads the 32-bit integer 8 bytes past that position as a count of seconds.
            int headerPos = BitConverter.ToInt32(data, 60);
            int secondsIntoEpoch = BitConverter.ToInt32(data, headerPos + 8);

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The seconds are added to 1970-01-01 UTC. For example, a value of 86400 gives one day
            // after the epoch.
            return epoch.AddSeconds(secondsIntoEpoch);
        }
    }
}
