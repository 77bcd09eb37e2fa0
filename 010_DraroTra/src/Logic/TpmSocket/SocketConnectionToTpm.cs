using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DraroTra.Logic.TpmSocket.Models;

namespace DraroTra.Logic.TpmSocket
{
    /// <summary>
    /// This is an older implementation using sockets, so less efficient and does not support the trusted certificate on the web site.
    /// But has the advantage of being able to be compiled for older Windows systems prior to 10.
    /// </summary>
    public class SocketConnectionToTpm : IDisposable
    {
        private Settings _settings;
        private UserSocketToMaster _usm;
        private bool _connectOk;
        private string _user;
        private string _loginUser;
        private string _loginPass;

        /// <summary>
        /// Reads the login from appSettings, with "Admin" and an empty password when the keys are
        /// missing. The connect result is kept for WasSocketConnectSuccessfull instead of being
        /// thrown.
        /// </summary>
        public SocketConnectionToTpm()
        {
            string tpmUserAccount = ConfigurationManager.AppSettings["TpmUser"] ?? "Admin";
            string tpmUserAccountPass = ConfigurationManager.AppSettings["TpmPass"] ?? "";

            string portNumber = ConfigurationManager.AppSettings["TpmPortServer"];
            if (!string.IsNullOrWhiteSpace(portNumber))
                Environment.SetEnvironmentVariable("TPM_PORT_SERVER", portNumber, EnvironmentVariableTarget.Process); // type int for KeyValue

            _settings = new Settings();
            _usm = new UserSocketToMaster(_settings);
            _connectOk = _usm.Connect(tpmUserAccount, tpmUserAccountPass);
            _user = tpmUserAccount;
            _loginUser = tpmUserAccount;
            _loginPass = tpmUserAccountPass;
        }

        /// <summary>
        /// Unlike the default constructor, this one leaves _user null, so jobs submitted through
        /// this instance carry no UserName.
        /// </summary>
        public SocketConnectionToTpm(string user, string pass)
        {
            string portNumber = ConfigurationManager.AppSettings["TpmPortServer"];
            if (!string.IsNullOrWhiteSpace(portNumber))
                Environment.SetEnvironmentVariable("TPM_PORT_SERVER", portNumber, EnvironmentVariableTarget.Process); // type int for KeyValue

            _settings = new Settings();
            _usm = new UserSocketToMaster(_settings);
            _connectOk = _usm.Connect(user, pass);
            _loginUser = user;
            _loginPass = pass;
        }

        /// <summary>
        /// After the call, sc says whether the socket is up and co whether the credentials are
        /// valid, both read again after a reconnect. Each failure is written to the usage log, and
        /// the method never throws for them.
        /// </summary>
        private void CheckSocketLogin(out bool sc, out bool co)
        {
            sc = IsSocketConnected();
            co = AreCredentialsOk();
            if (!sc)
            {
                UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "Socket connection is down");

                // ReconnectSocket logs in again with the credentials this instance was built
                // with.
                ReconnectSocket();
                sc = IsSocketConnected();
                co = AreCredentialsOk();
                if (sc)
                {
                    UsageLogHelper.AddUsageLogEntry("TpmSocket", "Reconnection", false, 1, null, "Socket connection was down, reconnection sucessful.");
                    if (!co)
                    {
                        UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "TPM user credentials are invalid. Cannot submit jobs.");
                        return;
                    }
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("TpmSocket", "Reconnection", false, 3, null, "Socket connection is down, reconnection failed.");
                    return;
                }
            }
            else if (!co)
            {
                UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "TPM user credentials are invalid. Cannot submit jobs.");
            }
        }

        /// <summary>
        /// Disconnects before disposing the inner socket; calling Dispose twice repeats both calls
        /// on the same object.
        /// </summary>
        public void Dispose()
        {
            _usm.Disconnect();
            _usm.Dispose();
        }

        public bool WasSocketConnectSuccessfull()
        {
            return _connectOk;
        }

        public bool IsSocketConnected()
        {
            return _usm.IsSocketConnected();
        }

        public bool ReconnectSocket()
        {
            string tpmUserAccount = _loginUser;
            string tpmUserAccountPass = _loginPass;
            _connectOk = _usm.Connect(tpmUserAccount, tpmUserAccountPass);
            return _connectOk;
        }

        public bool AreCredentialsOk()
        {
            return _usm.AreCredentialsValid();
        }

        /// <summary>
        /// Gets info for all processes in the system.
        /// </summary>
        /// <returns></returns>
        public TPMProcess[] ProcessesGetGlobal()
        {
            List<TPMProcess> list = new List<TPMProcess>();

            string pp = _usm.SendMessageString("getGlobalProcesses");
            if (!string.IsNullOrWhiteSpace(pp))
            {
                // Rows without exactly five fields are skipped quietly. A non-numeric count field
                // in a five-field row throws FormatException, and the caller gets no partial list.
                foreach (string p in pp.Split(_settings.ListSeparator))
                {
                    string[] row = p.Split(_settings.ItemSeparator);
                    if (row.Length == 5)
                    {
                        // The fifth field is a flag: only the text "1" gives true.
                        list.Add(new TPMProcess(row[0], row[1], int.Parse(row[2]), int.Parse(row[3]), int.Parse(row[4]) == 1));
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// This function is a cache of the users process selection/priority
        /// </summary>
        /// <returns></returns>
        public UserProcess[] ProcessesGetUserSet()
        {
            List<UserProcess> list = new List<UserProcess>();

            string pp = _usm.SendMessageString("getProcessSet");
            if (!string.IsNullOrWhiteSpace(pp))
            {
                foreach (string p in pp.Split(_settings.ListSeparator))
                {
                    string[] up = p.Split(_settings.ItemSeparator);
                    if (up.Length == 5)
                    {
                        // GlobalName + UserName = Composite Key
                        list.Add(new UserProcess(up[0], up[1], int.Parse(up[2]), int.Parse(up[3]) == 1, int.Parse(up[4])));
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Covers the registration of the user specific process definition, which maps the global process name to the user specific process
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="globalProcess"></param>
        /// <param name="priority"></param>
        /// <param name="optionID"></param>
        /// <param name="userProcess"></param>
        /// <returns></returns>
        public bool ProcessSetAdd(string userId, string globalProcess, int priority, int optionID, string userProcess)
        {
            bool ok = false;
            // The user process name is sent twice, at the start and at the end, as the
            // putProcessSet layout requires; userId is not part of the message.
            string parms = string.Join(_settings.ItemSeparators, new string[] { userProcess, globalProcess, priority.ToString(), "1", optionID.ToString(), userProcess });
            string pp = _usm.SendMessageString("putProcessSet" + parms);
            // Any non-blank reply counts as success, even one that starts with "ERROR".
            if (!string.IsNullOrWhiteSpace(pp))
            {
                ok = true;
            }
            return ok;
        }

        /// <summary>
        /// Ensures the given process has a record in the user specific process set (ProcessSet) which is used to associate the submitted 
        /// job process name with the global process definition/config. This is mostly used on startup to ensure pre-configured processes
        /// are defined in the user process set so that they can be submitted without error.
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="updated"></param>
        /// <returns></returns>
        public bool EnsureProcessInUserProcessSet(string processName, ref bool updated)
        {
            bool ok = false;

            // Check if process registered in the user process set
            UserProcess[] ups = ProcessesGetUserSet();
            // The match is on GlobalName only, so a set entry under any user name counts as
            // present.
            UserProcess up = ups.Where(a => a.GlobalName == processName).FirstOrDefault();
            // If not, add it to the user process set with priority 2 and default option id from the global process details
            if (up == null)
            {
                int optionId = -1;
                // A detail line is "name;stages;script;checkScript;optionsXml;optionId;..." with
                // 14 fields. Field 5 gives the default option id, and -1 is kept when the process
                // or the full layout is missing.
                string processDetails = GetProcessDetails().Where(a => a.Split(';')[0] == processName).FirstOrDefault();
                if (processDetails != null)
                {
                    var processFields = processDetails.Split(';');
                    if (processFields.Length == 14)
                    {
                        optionId = int.Parse(processFields[5]);
                    }
                }

                // New entries are always registered under "admin" with priority 2, the default
                // level in SubmitJob's scale.
                ok = ProcessSetAdd("admin", processName, 2, optionId, processName);
                if (ok)
                {
                    // updated is only ever set to true, never cleared, so one flag can collect the
                    // results of several Ensure calls.
                    updated = true; ;
                }
            }
            else
                ok = true;

            return ok;
        }

        /// <summary>
        /// Get the global process details
        /// </summary>
        /// <returns></returns>
        public string[] GetProcessDetails()
        {
            string[] pp = new string[] { };

            string result = _usm.SendMessageString("getProcessDetails");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Splits on '\n' only, so with CRLF line ends the last field of each line keeps a
                // trailing '\r'.
                pp = result.Split('\n');
            }
            return pp;
            
        }

        /// <summary>
        /// Set the global process details
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="noOfStages"></param>
        /// <param name="scriptName"></param>
        /// <param name="checkScriptName"></param>
        /// <param name="optionsXmlFile"></param>
        /// <param name="optionId"></param>
        /// <param name="failureString"></param>
        /// <param name="retryCount"></param>
        /// <param name="delaySec"></param>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="iconFile"></param>
        /// <param name="inputFileFilter"></param>
        /// <param name="locked"></param>
        /// <returns></returns>
        public bool PutProcessDetails(string processName, int noOfStages, string scriptName, string checkScriptName,
            string optionsXmlFile, int optionId, string failureString, int retryCount, int delaySec, int timeFrom,
            int timeTo, string iconFile, string inputFileFilter, bool locked)
        {

            // Blank optional fields go out as one space, because an empty field would collapse the
            // separator layout the master parses. The check script falls back to
            // "analyse_prog_file.pl".
            checkScriptName = checkScriptName ?? "analyse_prog_file.pl";
            optionsXmlFile = optionsXmlFile ?? " ";
            failureString = failureString ?? " ";

            string parms = string.Join(_settings.ItemSeparators, new string[] { processName, noOfStages.ToString(), scriptName, checkScriptName,
                optionsXmlFile, optionId.ToString(), failureString, retryCount.ToString(), delaySec.ToString(), timeFrom.ToString(), timeTo.ToString(),
                iconFile, inputFileFilter, Convert.ToInt16(locked).ToString() });
            string status = _usm.SendMessageString("putProcessDetails" + parms);
            return (!string.IsNullOrWhiteSpace(status));
        }

        public bool EnsureProcessExists(string processName, string scriptName, string checkScriptName, ref bool updated)
        {
            bool ok = false;

            // Defaults, will read the current config entry if available
            bool makeUpdate = true;
            int noOfStages = 1;
            checkScriptName = string.IsNullOrWhiteSpace(checkScriptName) ? "analyse_prog_file.pl" : checkScriptName;
            string optionsXmlFile = " ";
            int optionId = -1;
            string failureString = "License Validation Failure";
            int retryCount = 5;
            int delaySec = 300;
            int timeFrom = 0;
            int timeTo = 0;
            string iconFile = "IconTS.gif";
            string inputFileFilter = " ";
            bool locked = false;

            // Cycle thru the global process definitions
            string processDetails = GetProcessDetails().Where(a => a.Split(';')[0] == processName).FirstOrDefault();
            if (processDetails != null)
            {
                var processFields = processDetails.Split(';');
                if (processFields.Length == 14)
                {
                    // Update scriptName and check script name as they can be changed by administrator
                    if (processFields[2] == scriptName && processFields[3] == checkScriptName)
                    {
                        makeUpdate = false;
                        ok = true;
                    }
                    else
                    {
                        noOfStages = int.Parse(processFields[1]);
                        optionsXmlFile = processFields[4];
                        optionId = int.Parse(processFields[5]);
                        failureString = processFields[6];
                        retryCount = int.Parse(processFields[7]);
                        delaySec = int.Parse(processFields[8]);
                        timeFrom = int.Parse(processFields[9]);
                        timeTo = int.Parse(processFields[10]);
                        iconFile = processFields[11];
                        inputFileFilter = processFields[12];
                        locked = (processFields[13] == "1") ? true : false;
                    }
                }
            }

            // If not, make an entry for it
            if (makeUpdate)
            {
                // Reached for a new process, for a line without exactly 14 fields, or when a
                // script changed; in the first two cases the hard-coded defaults above are
                // written.
                ok = PutProcessDetails(processName, noOfStages, scriptName, checkScriptName,
                    optionsXmlFile, optionId, failureString, retryCount, delaySec, timeFrom,
                    timeTo, iconFile, inputFileFilter, locked);
                if (ok)
                {
                    updated = true; ;
                }
            }

            return ok;
        }

        /// <summary>
        /// Deletes the specified process.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public bool DeleteProcess(string processName)
        {
            string parms = processName;
            // Any non-blank reply counts as success.
            string status = _usm.SendMessageString("sendRemoveProcess" + parms); // Should return ' OK'
            return (!string.IsNullOrWhiteSpace(status));
          }

        /// <summary>
        /// Covers the registration and update of process map the global process definition to the user specific process
        /// </summary>
        /// <param name="globalProcess"></param>
        /// <param name="priority"></param>
        /// <param name="optionID"></param>
        /// <param name="userProcess"></param>
        /// <returns></returns>
        public bool PutProcessSet(string globalProcess, int priority, int optionID, string userProcess)
        {
            string parms = string.Join(_settings.ItemSeparators, new string[] { userProcess, globalProcess, priority.ToString(), "1", optionID.ToString(), userProcess });
            string pp = _usm.SendMessageString("putProcessSet" + parms);
            return (!string.IsNullOrWhiteSpace(pp));
        }

        public string GetInstallDir()
        {
            return _usm.SendMessageString("getInstallDir");
        }

        public string GetProcessResults(string processName, int startTime, int duration)
        {
            string parms = string.Join(_settings.ItemSeparators, new string[] { processName, startTime.ToString(), duration.ToString() });
            return _usm.SendMessageString("getProcessResults" + parms);
        }

        public string GetJobUserInfo(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getJobUserInfo" + jid);
        }

        public string GetJobScreenOutput(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getJobLog" + jid);
        }

        public string GetJobValidationReport(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getValidationReport" + jid);
        }

        public string GetJobDiagnostics(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getJobDiagnostics" + jid);
        }

        public string GetJobAdvancedTraceLog(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getAdvancedTrace" + jid);
        }

        public bool GetJobDetails(int jobId, ref string processName, ref string inputFilePath, ref DateTime submissionDateUtc,
            ref int priority, ref string status, ref string details, ref DateTime? processedDateUtc, ref bool archive)
        {
            string jid = jobId.ToString();
            string pp = _usm.SendMessageString("getJobDetails" + jid);
            if (!string.IsNullOrWhiteSpace(pp))
            {
                var cols = pp.Split(';');
                if (cols.Length == 10)
                {
                    processName = cols[1];
                    inputFilePath = cols[2];
                    // Field 3, the options id, is not returned here. Dates are Unix seconds
                    // converted to UTC.
                    submissionDateUtc = DateTimeOffset.FromUnixTimeSeconds(long.Parse(cols[4])).UtcDateTime;
                    priority = int.Parse(cols[5]);
                    status = cols[6];
                    details = cols[7];
                    long timestamp = long.Parse(cols[8]);
                    // A zero or negative processed time leaves processedDateUtc as it was, so
                    // callers should pass null in to tell "not processed" apart.
                    if (timestamp > 0)
                    {
                        processedDateUtc = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
                    }
                    // The ref outputs are written only when the reply has exactly 10 fields;
                    // otherwise they are left untouched and false is returned.
                    archive = cols[9] == "1" ? true : false;
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Reads the job options
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public string GetJobOptions(int jobId)
        {
            string jid = jobId.ToString();
            return _usm.SendMessageString("getJobOptions" + jid);
        }

        /// <summary>
        /// Get the environment variables for the master server
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetMasterServerEnvVars()
        {
            Dictionary<string, string> vars = new Dictionary<string, string>();
            string result = _usm.SendMessageString("getMasterEnvs");
            // Unlike the other calls, only null is checked here; a blank reply parses to an empty
            // dictionary.
            if (result != null)
            {
                vars = ParseEnvVarString(result);
            }
            return vars;
        }

        /// <summary>
        /// Get the environment variables for a specified job server
        /// </summary>
        /// <param name="jobServer">job server name</param>
        /// <returns></returns>
        public Dictionary<string, string> GetJobServerEnvVars(string jobServer)
        {
            Dictionary<string, string> vars = new Dictionary<string, string>();
            string msg = $"{jobServer}";
            string result = _usm.SendMessageString("getJobEnvs" + msg);
            if(result != null)
            {
                vars = ParseEnvVarString(result);
            }
            return vars;
        }

        public string GetFileTransferMode()
        {
            return _usm.SendMessageString("getFileTransferMode");
        }

        

        public int SubmitJob(string processName, string inputFilePath, string optionsString, DateTime? startTime)
        {
            int jobId = -1;

            // The archive is written next to the input as "<input>.zip"; ZipArchiveMode.Create
            // with ZipFile.Open throws if that file already exists, so an earlier zip at that
            // path is deleted first.
            string zipFil = inputFilePath + ".zip";
            File.Delete(zipFil);
            using (ZipArchive archive = ZipFile.Open(zipFil, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(inputFilePath, Path.GetFileName(inputFilePath));
            }
            // Remove Non ASCII characters
            string fileName = string.Join("", Path.GetFileName(inputFilePath).Select(c => ((ushort)c > 127) ? "_" : c.ToString()).ToArray()).ToString();
            JobSubmission submission = new JobSubmission()
            {
                FileName = fileName,                // get rid of path on filename
                OptionsID = -2,                      // This indicates the base options coming before this line will be used.
                OptionsString = optionsString,                    // The process options were put in the options file not here
                Priority = 2,                       // 0 = TOP, 1 = HIGH, 2 = DEFLT, 3 = LOW, 4 = BACK.
                ProcessName = processName,
                UserName = _user
            };
            if (startTime != null)
            {
                // The cast to DateTimeOffset reads an Unspecified or Local DateTime as local time,
                // so the same wall-clock value gives a different Unix time on servers in other
                // time zones.
                long unixDateTime = ((DateTimeOffset)startTime.Value).ToUnixTimeSeconds();
                // The cast to int overflows for times after January 2038, when Unix seconds pass
                // int.MaxValue.
                submission.ReleaseTime = (int)unixDateTime;
            }
            // The job goes over a separate SocketToMaster opened from the same settings, not the
            // logged-in _usm connection, and it is disposed before returning.
            using (var socketTpm = new SocketToMaster(_settings))
            {
                jobId = socketTpm.SubmitJob(submission);
                // The file is uploaded only after the master hands back a positive job id; zero or
                // a negative id leaves the zip on disk and nothing uploaded.
                if (jobId > 0)
                {
                    // now send the file
                    socketTpm.UploadJobFile(jobId, zipFil);
                }
            }
            return jobId;
        }

        /// <summary>
        /// JOB SUBMISSION
        ///      OK - putJobSubmission; processName; optionsID; optionsString; priority; 
        ///          releaseTime; inputFilePath; uploadFilePath -> <jobID><CRLF> or ERROR
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="inputFilePath"></param>
        /// <param name="optionsString"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        public int SubmitJobDirect(string processName, string inputFilePath, string optionsString, DateTime? startTime)
        {
            int jobId = -1;



            JobSubmission submission = new JobSubmission()
            {
                FileName = inputFilePath,
                OptionsID = -2,                      // This indicates the base options coming before this line will be used.
                OptionsString = optionsString,                    // The process options were put in the options file not here
                Priority = 2,                       // 0 = TOP, 1 = HIGH, 2 = DEFLT, 3 = LOW, 4 = BACK.
                ProcessName = processName,
                UserName = _user
            };
            if (startTime != null)
            {
                long unixDateTime = ((DateTimeOffset)startTime.Value).ToUnixTimeSeconds();
                submission.ReleaseTime = (int)unixDateTime;
            }

            jobId = -1;
            // The trailing " " fills the upload-path field of putJobSubmission; with the direct
            // form the master reads the file from FileName as given, full path included.
            string parms = string.Join(_settings.ItemSeparators, new string[] {
                submission.ProcessName,
                submission.OptionsID.ToString(),
                submission.OptionsString,                    
                submission.Priority.ToString(),
                submission.ReleaseTime.ToString(),
                submission.FileName,
                " "});
            string pp = _usm.SendMessageString("putJobSubmission" + parms);
            // A null reply throws here, unlike the other calls that test with IsNullOrWhiteSpace
            // first. Any reply that is neither "ERROR..." nor a whole number leaves jobId at 0
            // through TryParse.
            if (pp.StartsWith("ERROR"))
            {
                jobId = -1;
            }
            else
            {
                int.TryParse(pp, out jobId);
            }
            return jobId;
        }

        /// <summary>
        /// Resubmits a job as a new job
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns>The new job id or a negative value for errors</returns>
        public int ResubmitJob(int jobId)
        {
            int newJobId = -1;

            string jid = $"{jobId};-1";
            // "-1" after the job id follows the resubmit message format; a reply that is not an
            // integer, null included, gives -1.
            if(!int.TryParse(_usm.SendMessageString("sendResubmitJob" + jid), out newJobId))         // Should return job id
            {
                newJobId = -1;
            }
            return newJobId;
        }

        public int ResubmitJobNewOptions(int jobId, string options)
        {
            // Options are sent even if the resubmit failed, so a failed resubmit still sends
            // "sendJobOptions-1;-2;...". Callers should check for a negative id.
            int newJobId = ResubmitJob(jobId);
            if(!string.IsNullOrWhiteSpace(options))
            {
                // -2 is the same options-id marker that SubmitJob uses for a literal options
                // string.
                string jid = $"{newJobId};-2;{options}";
                _usm.SendMessageString("sendJobOptions" + jid);         // Should return <CRLF>
            }
            return newJobId;
        }

        public bool CancelJob(int jobId)
        {
            string jid = $"{jobId}";
            _usm.SendMessageString("sendJobCancel"+ jid);
            return true;
        }

        public string GetArchivingSettings()
        {
            return _usm.SendMessageString("getArchiveSettings");
        }

        public bool SetArchivingSettings(bool autoArchive, int autoArchiveAfterDays, bool autoDelete, int autoDeleteAfterDays)
        {

            // The last two fields are fixed: 0 for the dropped zero-file option and 3 for the
            // spare slot, which keeps the six-field layout.
            int autoDeleteOnlyZero = 0;       // zero files  (this option was deprecated)
            int spare = 3;

            string jid = $"{(autoArchive == true ? 1 : 0)};{autoArchiveAfterDays};{(autoDelete == true ? 1 : 0)};{autoDeleteAfterDays};{autoDeleteOnlyZero};{spare}";
            _usm.SendMessageString("putArchiveSettings" + jid);
            return true;
        }

        /// <summary>
        /// Gets the jobs which have been submitted but not yet sent for processing as the licences have not been sent.
        /// </summary>
        /// <returns></returns>
        public DataTable GetJobsInProgress()
        {
            string result = _usm.SendMessageString("getJobsInProgress");

            DataTable dt = new DataTable();

            dt.Columns.Add("JobId", typeof(int));
            dt.Columns.Add("UserName", typeof(string));
            dt.Columns.Add("JobServer", typeof(string));
            dt.Columns.Add("ProcessName", typeof(string));
            dt.Columns.Add("InputFileName", typeof(string));
            dt.Columns.Add("SubmissionDate", typeof(DateTime));
            dt.Columns.Add("StartDate", typeof(DateTime));
            dt.Columns.Add("CpuUsageLimit", typeof(int));
            dt.Columns.Add("RamUsageLimit", typeof(int));

            if (!string.IsNullOrWhiteSpace(result))
            {
                // The columns are "jobId;user;server;process;file;submitted;start;cpu;ram", with
                // dates in Unix seconds. Lines without 9 fields are skipped, and a bad number in a
                // 9-field line throws.
                var jobs = result.Split(new[] { '\n' }, StringSplitOptions.None);

                foreach (string row in jobs)
                {
                    var cols = row.Split(new[] { ';' }, StringSplitOptions.None);

                    if (cols.Length == 9)
                    {
                        var r = dt.Rows.Add();
                        r["JobId"] = int.Parse(cols[0]);
                        r["UserName"] = cols[1];
                        r["JobServer"] = cols[2];
                        r["ProcessName"] = cols[3];
                        r["InputFileName"] = cols[4];
                        r["SubmissionDate"] = DateTimeOffset.FromUnixTimeSeconds(long.Parse(cols[5])).UtcDateTime;
                        r["StartDate"] = DateTimeOffset.FromUnixTimeSeconds(long.Parse(cols[6])).UtcDateTime;
                        r["CpuUsageLimit"] = int.Parse(cols[7]);
                        r["RamUsageLimit"] = int.Parse(cols[8]);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Gets the jobs which have started processing
        /// </summary>
        /// <returns></returns>
        public DataTable GetJobsRunning(string jobServer)
        {
            string jid = $"{jobServer}";
            string result = _usm.SendMessageString("getJobsRunning" + jid);
            
            DataTable dt = new DataTable();
            dt.Columns.Add("JobId", typeof(int));
            dt.Columns.Add("Pid", typeof(int));
            if (!string.IsNullOrWhiteSpace(result))
            {
                var jobs = result.Split(new[] { '\n' }, StringSplitOptions.None);

                foreach (string job in jobs)
                {
                    var cols = job.Split(new[] { ';' }, StringSplitOptions.None);
                    if (cols.Length == 2)
                    {
                        var r = dt.Rows.Add();
                        r["JobId"] = int.Parse(cols[0]);
                        r["Pid"] = int.Parse(cols[1]);
                    }
                }

            }
            return dt;
        }

        /// <summary>
        /// Gets the jobs which have been submitted
        /// </summary>
        /// <returns></returns>
        public DataTable GetJobs()
        {
            string result = _usm.SendMessageString("getJobList");   // <jobID>;<processName>;<inputFileName>;<optionsID>;
                                                                    // <submissionDate>;<priority>;<status>;<Details>;<processedDate>;<ArchiveFlag>\n

            if(string.IsNullOrWhiteSpace(result))
            {
                result = "";
            }

            DataTable dt = new DataTable();
            dt.Columns.Add("JobId", typeof(int));
            dt.Columns.Add("ProcessName", typeof(string));
            dt.Columns.Add("InputFileName", typeof(string));
            dt.Columns.Add("OptionsId", typeof(int));
            dt.Columns.Add("SubmissionDate", typeof(DateTime));
            dt.Columns.Add("Priority", typeof(int));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Details", typeof(string));
            // A row with processed time 0 keeps ProcessedDate as DBNull.
            dt.Columns.Add("ProcessedDate", typeof(DateTime));
            dt.Columns.Add("Archive", typeof(bool));

            if (!string.IsNullOrWhiteSpace(result))
            {
                var jobs = result.Split(new[] { '\n' }, StringSplitOptions.None);

                    foreach (string job in jobs)
                    {
                        var cols = job.Split(new[] { ';' }, StringSplitOptions.None);

                        if (cols.Length == 10)
                        {
                            var r = dt.Rows.Add();
                            r["JobId"] = int.Parse(cols[0]);
                            r["ProcessName"] = cols[1]; ;
                            r["InputFileName"] = cols[2]; ;
                            r["OptionsId"] = int.Parse(cols[3]); ;
                            r["SubmissionDate"] = DateTimeOffset.FromUnixTimeSeconds(long.Parse(cols[4])).UtcDateTime;
                            r["Priority"] = int.Parse(cols[5]);
                            r["Status"] = cols[6];
                            r["Details"] = cols[7];
                            long timestamp = long.Parse(cols[8]);
                            if (timestamp > 0)
                            {
                                r["ProcessedDate"] = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
                            }
                            r["Archive"] = cols[9] == "1" ? true : false;
                        }
                    }
            }

            return dt;
        }

        /// <summary>
        /// Gets the job server machines and the process specifics for each.
        /// </summary>
        /// <returns></returns>
        public DataTable GetJobServerMachines()
        {
            DataTable machinesTable = new DataTable();
            machinesTable.Columns.Add("ServerName", typeof(string));
            machinesTable.Columns.Add("MaxJobs", typeof(int));
            machinesTable.Columns.Add("CpuLimit", typeof(int));
            machinesTable.Columns.Add("Availability", typeof(string));
            machinesTable.Columns.Add("Processes", typeof(DataTable));
            machinesTable.Columns.Add("Status", typeof(string));

            string result = _usm.SendMessageString("getMachineList");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Split result into rows for each job server machine
                var machines = result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string machine in machines)
                {
                    // Split each row into columns
                    var cols = machine.Split(new[] { ';' }, StringSplitOptions.None);

                    // Check if the row has the expected number of columns before processing
                    if (cols.Length == 6)
                    {
                        // Extract machine details
                        string serverName = cols[0];
                        int maxJobs = int.Parse(cols[1]);
                        int cpuLimit = int.Parse(cols[2]);
                        string availability = cols[3];

                        // Extract and parse limit process data
                        string limitProcessData = cols[4];
                        DataTable processesTable = new DataTable();
                        processesTable.Columns.Add("Name", typeof(string));
                        processesTable.Columns.Add("LicenseLimit", typeof(int));
                        // The process list looks like "procA#2,procB#0". Entries without '#' or
                        // with a non-numeric limit are skipped.
                        string[] processes = limitProcessData.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string process in processes)
                        {
                            // Find the index of the '#' character
                            int index = process.IndexOf('#');

                            // Extract the substrings before and after '#'
                            if (index != -1)
                            {
                                string name = process.Substring(0, index);
                                string limitStr = process.Substring(index + 1);
                                int limit = 0;
                                if (int.TryParse(limitStr, out limit))
                                {
                                    var row = processesTable.Rows.Add();
                                    row["Name"] = name;
                                    row["LicenseLimit"] = limit;
                                }
                            }
                        }

                        // Status of the machine
                        string status = cols[5];

                        // Add row containing machine details and processes to DataTable
                        var r = machinesTable.Rows.Add();
                        r["ServerName"] = serverName;
                        r["MaxJobs"] = maxJobs;
                        r["CpuLimit"] = cpuLimit;
                        r["Availability"] = availability;
                        r["Processes"] = processesTable;
                        r["Status"] = status;
                    }
                }
            }

            return machinesTable;
        }


        /// <param name="serverName"></param>
        /// <param name="maxJobs"></param>
        /// <param name="cpuLimit"></param>
        /// <param name="availability"></param>
        /// <param name="processLimits">ProcessName, LicenceLimit</param>
        /// <returns></returns>
        public bool SetJobServerData(string serverName, int maxJobs, int cpuLimit, string availability, Dictionary<string, int> processLimits)
        {
            StringBuilder sb = new StringBuilder();

            bool started = false;
            // Writes "name#limit" joined by commas, for example {A:2, B:0} gives "A#2,B#0". An
            // empty dictionary sends an empty last field, and a null one throws.
            foreach (var processName in processLimits.Keys)
            {
                if (started)
                {
                    sb.Append(",");
                }
                sb.AppendFormat("{0}#{1}", processName, processLimits[processName]);    // should be 0 or greater 
                if (!started)
                {
                    started = true;
                }
            }
           
            string processLimitsList = sb.ToString();
            string jid = $"{serverName};{maxJobs};{ cpuLimit };{availability};{processLimitsList}";
            var res = _usm.SendMessageString("putMachineData" + jid);     // Should return OK
            // A null reply throws here.
            return !res.StartsWith("ERROR");
        }


        public string GetJobMonitorTable()
        {
            return _usm.SendMessageString("getStatus");     
        }

        public string GetJobMonitorTableUpdate()
        {
            return _usm.SendMessageString("getJobListChanges");
        }

        /// <summary>
        /// A 'chat' method for working on the protocol design. No application method should use this. Not to be exposed as a web service.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string DANGER_SendRawStringToMaster(string message)
        {
            return _usm.SendMessageString(message);
        }

        /// <summary>
        /// Each line is "key;value". A later duplicate key overwrites the earlier one. A value
        /// containing ';', or an empty value, changes the field count, and the line is dropped.
        /// </summary>
        private static Dictionary<string, string> ParseEnvVarString(string result)
        {
            var vars = new Dictionary<string, string>();

            if (result != null)
            {
                var pairs = result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pair in pairs)
                {
                    var cols = pair.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length == 2)
                    {
                        string key = cols[0];
                        string value = cols[1];

                        if (vars.ContainsKey(key))
                        {
                            vars[key] = value;
                        }
                        else
                        {
                            vars.Add(key, value);
                        }
                    }
                }
            }
            return vars;
        }
    }
}
