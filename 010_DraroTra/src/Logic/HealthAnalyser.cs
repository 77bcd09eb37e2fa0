using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Configuration;
using System.IO;
using System.IO.Hashing;
using System.Management;
using DraroTra.Logic.TpmSocket;
using DraroTra.Logic.TpmSocket.Models;

namespace DraroTra.Logic
{
    /// <summary>
    /// Runs the health checks against the TPM master and job services, their connection, scripts
    /// and process setup. Each check's result is kept in a flag, and the list of issues found is
    /// kept for later reads. The flags are plain fields written without the lock, so only the issue
    /// list is guarded.
    /// </summary>
    public class HealthAnalyser
    {
        #region Singular issue flags

        /// <summary>
        /// A flag keeps its last value when a later run skips its check. So a partial run can leave
        /// stale results from an earlier full run.
        /// </summary>
        private bool tpmMasterExists = false;
        private bool tpmMasterRunning = false;
        private bool tpmJobExists = false;
        private bool tpmJobRunning = false;
        private bool tpmJobRunningAsProcess = false;
        private bool socketToTpmOk = false;
        private bool loginToTpmOk = false;
        private bool tpmScriptExists = false;
        private bool tpmScriptUpToDate = false;
        private bool tpmProcExists = false;
        private bool tpmProcUserSet = false;
        private bool tpmJobOnline = false;

        /// <summary>
        /// Returns true if the TPM master service exists.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmMasterExists { get { return this.tpmMasterExists; } }

        /// <summary>
        /// Returns true if the TPM master service is running.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmMasterRunning { get { return this.tpmMasterRunning; } }

        /// <summary>
        /// Returns true if the TPM job service exists.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmJobExists { get { return this.tpmJobExists; } }

        /// <summary>
        /// Returns true if the TPM job service is running.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmJobRunning { get { return this.tpmJobRunning; } }

        /// <summary>
        /// Returns true if the TPM job non-service process is running.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmJobRunningAsProcess { get { return this.tpmJobRunningAsProcess; } }

        /// <summary>
        /// Returns true if a connection can be made to the TPM master service.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool SocketToTpmOk { get { return this.socketToTpmOk; } }

        /// <summary>
        /// Returns true if a login can be made to the TPM master service (should be used with a user with administrative privileges).
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool LoginToTpmOk { get { return this.loginToTpmOk; } }

        /// <summary>
        /// Returns true if a specified script exists in the TPM scripts directory.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmScriptExists { get { return this.tpmScriptExists; } }

        /// <summary>
        /// Returns true if spcified scripts exists in the TPM scripts directory and they match the ones in the TVP installation.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmScriptUpToDate { get { return this.tpmScriptUpToDate; } }

        /// <summary>
        /// Returns true if the process is defined in the TPM process database.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmProcExists { get { return this.tpmProcExists; } }

        /// <summary>
        /// Returns true if the process is in the APPSERVER user's process set.
        /// Only will be rehad if it has been checked in the last analysis.
        /// </summary>
        public bool TpmProcUserSet { get { return this.tpmProcUserSet; } }

        /// <summary>
        /// True when no job server reports "Off Line". This is stricter than the issue text, which
        /// speaks of all servers being offline: a single offline server is enough to clear this
        /// flag.
        /// </summary>
        public bool TpmJobOnline { get { return this.tpmJobOnline; } }

        /// <summary>
        /// These are the process scripts the checks look for. A process name is the file name
        /// without ".py". EnsureTpmSetup keeps its own copy of this list, so an added script has to
        /// go in both places.
        /// </summary>
        public static string[] scriptNames = new string[]
        {
                                                        "DefaultExperience.py",
                                                        "SessionCommentsPdf.py",
                                                        "ProductionLayoutExport.py",
                                                        "WebViewerOptimizationBackend.py",
                                                        "WebViewerOutputBackend.py"
                                                    };

        #endregion

        #region Total issue flags

        /// <summary>
        /// Guards swaps and copies of _issues. The list itself is replaced whole and never changed
        /// in place, so a copy taken under the lock stays consistent.
        /// </summary>
        private object issueLock = new object();
        private List<TesIssue> _issues = new List<TesIssue>();

        #endregion

        /// <summary>
        /// Create the helper instance.
        /// </summary>
        public HealthAnalyser()
        {
        }

        /// <summary>
        /// Builds a list of issues, stores it and returns it.
        /// All available checks will be run.
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        public List<TesIssue> RunAllTpmHealthChecks(SocketConnectionToTpm sc)
        {
            // Declare include all checks flag
            HealthChecks includeAll = HealthChecks.TpmMasterExist;

            // Include all checks
            foreach (HealthChecks flag in Enum.GetValues(typeof(HealthChecks)).Cast<HealthChecks>())
                includeAll = includeAll | flag;

            // Pass off to the new function
            List<TesIssue> newIssues = RunTpmHealthChecks(sc, includeAll);

            // RunTpmHealthChecks has already stored this same list. Storing it again here has no
            // further effect.
            lock (issueLock)
                _issues = newIssues;

            return newIssues;
        }

        /// <summary>
        /// Builds a list of issues, stores it and returns it.
        /// The checks that will be run are specified by enum flags.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="checks"></param>
        /// <returns></returns>
        public List<TesIssue> RunTpmHealthChecks(SocketConnectionToTpm sc, HealthChecks checks)
        {
            // This is a fresh list, so an earlier caller holding the previous result never sees it
            // change.
            List<TesIssue> issues = new List<TesIssue>();


            // Check master service exists
            if (checks.HasFlag(HealthChecks.TpmMasterExist))
            {
                // Runs before the "running" check, which is skipped unless this flag is true. When
                // this check is left out, the flag keeps the value from an earlier run.
                tpmMasterExists = IsTpmMasterServiceDefined();
                if (!tpmMasterExists)
                    issues.Add(GetIssue_MasterNotDefined());
            }


            // Check job service exists
            if (checks.HasFlag(HealthChecks.TpmJobExist))
            {
                tpmJobExists = IsTpmJobServiceDefined();
                if (!tpmJobExists)
                    issues.Add(GetIssue_JobNotDefined());
            }


            // Check master service running
            if (tpmMasterExists && checks.HasFlag(HealthChecks.TpmMasterRunning))
            {
                // This runs only when tpmMasterExists is true, which may come from a previous run.
                // Note that EnsureTpmServicesRunning asks only for TpmJobRunning, so this check is
                // skipped on that path.
                tpmMasterRunning = IsTpmMasterServiceRunning();
                if (!tpmMasterRunning)
                    issues.Add(GetIssue_MasterNotRunning());
            }


            // Check job service running
            if (tpmJobExists && checks.HasFlag(HealthChecks.TpmJobRunning))
            {
                // The job can run either as a service or as a standalone process. An issue is
                // raised only when neither is found. Both flags are kept so that callers can tell
                // the two cases apart.
                tpmJobRunning = IsTpmJobServiceRunning();
                tpmJobRunningAsProcess = IsTpmJobNonServiceRunning();
                if (!tpmJobRunning && !tpmJobRunningAsProcess)
                    issues.Add(GetIssue_JobNotRunning());
            }


            // Check server is online
            if (checks.HasFlag(HealthChecks.SocketToTpm))
            {
                // sc must be non-null whenever this flag is requested. EnsureTpmServicesRunning
                // passes null and does not request this flag.
                socketToTpmOk = IsSocketToMasterServiceOk(sc);
                if (!socketToTpmOk)
                    issues.Add(GetIssue_NoSocketConnection());
            }


            // Check credentials ok
            if (socketToTpmOk && checks.HasFlag(HealthChecks.LoginToTpm))
            {
                // Login is only tried once the socket is connected. Otherwise loginToTpmOk keeps
                // its previous value, which may be a stale true.
                loginToTpmOk = AreTpmCredentialsValid(sc);
                if (!loginToTpmOk)
                    issues.Add(GetIssue_TpmLoginFail());
            }


            // Check all scripts exist
            if (socketToTpmOk && checks.HasFlag(HealthChecks.ProcScriptInTpm))
            {
                // Every missing script adds its own issue, while the summary flag records
                // all-or-nothing.
                bool exists = true;
                foreach (string script in HealthAnalyser.scriptNames)
                {
                    // Each call runs EnsureTpmConnectionOk and fetches the install directory
                    // again, so one run can reconnect the socket or write to the log several
                    // times.
                    if (!DoesScriptExistInTpmScriptsFolder(sc, script))
                    {
                        issues.Add(GetIssue_TpmScriptNotCopied(script));
                        exists = false;
                    }
                }
                    
                tpmScriptExists = exists;
            }


            // Check all scripts are up to date
            if (socketToTpmOk && checks.HasFlag(HealthChecks.ProcScriptInTpmUpToDate))
            {
                bool uptodate = true;
                foreach (var script in scriptNames)
                {
                    if (!IsScriptInTpmScriptsFolderUpToDate(sc, script))
                    {
                        issues.Add(GetIssue_TpmScriptNotUpToDate(script));
                        uptodate = false;
                    }
                }

                tpmScriptUpToDate = uptodate;
            }


            // Check all process scripts are defined
            if (socketToTpmOk && checks.HasFlag(HealthChecks.ProcDefinedInTpm))
            {
                bool allDefined = true;
                // TPM process names are the script names without the extension, for example
                // "DefaultExperience.py" becomes "DefaultExperience".
                foreach (string process in scriptNames.Select(a => Path.GetFileNameWithoutExtension(a)))
                {
                    if (!IsProcessDefinedInTpm(sc, process))
                    {
                        issues.Add(GetIssue_TpmProcNotDefined(process));
                        allDefined = false;
                    }
                }

                tpmProcExists = allDefined;
            }


            // Check all sripts are in user set
            if (socketToTpmOk && loginToTpmOk && checks.HasFlag(HealthChecks.ProcInTpmUserSet))
            {
                bool allInSet = true;
                foreach (string process in scriptNames.Select(a => Path.GetFileNameWithoutExtension(a)))
                {
                    if (!IsProcessInUserSet(sc, process))
                    {
                        issues.Add(GetIssue_TpmProcNotInUserSet(process));
                        allInSet = false;
                    }
                }

                tpmProcUserSet = allInSet;
            }


            // Check there are some job servers online
            if (socketToTpmOk && loginToTpmOk && checks.HasFlag(HealthChecks.TpmJobOnline))
            {
                var jobServers = sc.GetJobServerMachines();
                // Only rows whose Status is exactly "Off Line" are counted. A row with any other
                // status, or a null status, counts as online.
                string[] offlineServerNames = jobServers.Rows.Cast<DataRow>().
                                        Where(a => (a["Status"] as string) == "Off Line")
                                        .Select(a => (a["ServerName"] as string)).ToArray();

                // An empty job server table gives a count of 0, so with no job servers this flag
                // reads as online.
                tpmJobOnline = offlineServerNames.Count() == 0;

                if (!tpmJobOnline)
                    issues.Add(GetIssue_TpmJobServersAreOffline());
            }

            // Replaces the stored results whole, even for a partial run, so later reads only see
            // the checks from this run.
            lock (issueLock)
                _issues = issues;

            return issues;
        }

        /// <summary>
        /// Get the health check results that were found in the last analysis.
        /// </summary>
        /// <returns></returns>
        public List<TesIssue> GetResultsFromPreviousHealthChecks()
        {
            // Returns a copy, so the caller can change it without affecting the stored results.
            List<TesIssue> newList = new List<TesIssue>();
            lock (issueLock)
                newList = _issues.ToList();
            return newList;
        }

        /// <summary>
        /// Counts the number of issues reported in the last analysis.
        /// </summary>
        /// <returns></returns>
        public int CurrentIssueCount()
        {
            int count = 0;

            // When files are processed on an external server, the local TPM does not matter, and
            // the count is always 0.
            if (!Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
            {
                // This counts from the flags, not from the stored issues. Checks that were never
                // run still hold false and are counted as problems, and a run with several missing
                // scripts still adds just 1.
                if (!tpmMasterExists)
                    count++;
                if (!tpmMasterRunning)
                    count++;
                if (!tpmJobExists)
                    count++;
                if (!tpmJobRunning && !tpmJobRunningAsProcess)
                    count++;
                if (!socketToTpmOk)
                    count++;
                if (!loginToTpmOk)
                    count++;
                if (!tpmScriptExists)
                    count++;
                if (!tpmScriptUpToDate)
                    count++;
                if (!tpmProcExists)
                    count++;
                if (!tpmProcUserSet)
                    count++;
                if (!tpmJobOnline)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Ensures TPM master and job services are both running.
        /// </summary>
        /// <returns>True if both are running.</returns>
        public bool EnsureTpmServicesRunning()
        {
            // Ensure service checks been run
            RunTpmHealthChecks(null, HealthChecks.TpmJobRunning);

            // Any failure to start a service is swallowed. The result then comes only from the
            // flags at the end.
            try
            {
                // The requested flag only sets tpmJobRunning. TpmMasterRunning and the Exists
                // flags come from whatever the last run that checked them left behind.
                bool anyNewlyStarted = false;
                if (TpmMasterExists && !TpmMasterRunning)
                {
                    // Waits up to 2 seconds for the service to reach Running. Nothing shown tells
                    // whether a timeout throws; if it does, the catch below skips the job service
                    // start and the re-check.
                    WindowsServiceHelper.StartServiceAndWaitForRunning("TPM Master Service", new TimeSpan(0, 0, 2));
                    anyNewlyStarted = true;
                    UsageLogHelper.AddUsageLogEntry("TpmService", "StartTpmMasterService", false, 3, null, "");

                }
                // A job running as a standalone process still sets TpmJobRunning false here, so
                // this still tries to start the job service.
                if (TpmJobExists && !TpmJobRunning)
                {
                    WindowsServiceHelper.StartServiceAndWaitForRunning("TPM Job Service", new TimeSpan(0, 0, 2));
                    anyNewlyStarted = true;
                    UsageLogHelper.AddUsageLogEntry("TpmService", "StartTpmJobService", false, 3, null, "");
                }

                // The re-check updates both running flags after a start.
                if (anyNewlyStarted)
                    RunTpmHealthChecks(null, HealthChecks.TpmJobRunning | HealthChecks.TpmMasterRunning);
            }
            catch { }

            // False if either service was never checked, including when the job runs only as a
            // process.
            return TpmJobRunning && TpmMasterRunning;
        }

        /// <summary>
        /// Ensures TPM connection is ok by trying the ensure method and returing its output.
        /// </summary>
        /// <param name="sc2t"></param>
        /// <returns></returns>
        public bool EnsureTpmConnectionOk(SocketConnectionToTpm sc2t, out bool sc, out bool co)
        {
            // Both outs are read before any reconnect attempt. After a successful reconnect they
            // are read again.
            sc = sc2t.IsSocketConnected();
            co = sc2t.AreCredentialsOk();

            // If socket connection is currently broken, or bad credentials it may be that need to be
            // reconnected. Will try that here if possible.
            if (!sc && tpmMasterExists)
            {
                // May need to bring master service back up
                tpmMasterRunning = IsTpmMasterServiceRunning();
                if (tpmMasterRunning)
                {
                    UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "Socket connection is down");

                    sc2t.ReconnectSocket();
                    sc = sc2t.IsSocketConnected();
                    co = sc2t.AreCredentialsOk();

                    if (sc)
                    {
                        UsageLogHelper.AddUsageLogEntry("TpmSocket", "Reconnection", false, 1, null, "Socket connection was down, reconnection sucessful.");
                        if (!co)
                            UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "TPM user credentials are invalid. Cannot submit jobs.");
                    }
                    else
                        UsageLogHelper.AddUsageLogEntry("TpmSocket", "ConnectionFail", false, 3, null, "Socket connection is down, reconnection failed.");
                }
                else
                    UsageLogHelper.AddUsageLogEntry("TpmSocket", "ConnectionFail", false, 3, null, "Can't connect to TPM master service since it is not running.");
            }
            else if (!co)
            {
                UsageLogHelper.AddUsageLogEntry("TpmSocket", "TpmMasterService", false, 3, null, "TPM user credentials are invalid. Cannot submit jobs.");
            }


            return sc && co;
        }

        /// <summary>
        /// Checks that required scripts are both in TPM installation, defined as processes and in the user's process set.
        /// May need to make changes to database therefore in an attempt to fix any issues.
        /// </summary>
        /// <param name="sc2t"></param>
        /// <param name="updated"></param>
        /// <returns></returns>
        public bool EnsureTpmSetup(SocketConnectionToTpm sc2t, bool ensureTpmScriptsUpToDateOnStartup, ref bool updated)
        {
            bool allEnsured = true;

            bool socketOK, credentialsOk;
            // Goes through the global instance, not this one. If they differ, flags set inside
            // that call do not show on this object.
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc2t, out socketOK, out credentialsOk);

            if (socketOK)
            {
                // Get installation dir to ensure scripts are in
                string installDir = sc2t.GetInstallDir();
                // Without the install directory the scripts folder cannot be found, so it returns
                // false at once and changes nothing.
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    // Can't ensure scripts present if instalaltion directory could not be identified
                    allEnsured = false;
                    return allEnsured;
                }


                // Account for required process scripts
                string[] scriptNames = new string[]
                {
                    "DefaultExperience.py",
                    "SessionCommentsPdf.py",
                    "ProductionLayoutExport.py",
                    "WebViewerOptimizationBackend.py",
                    "WebViewerOutputBackend.py"
                };

                // Attempt to copy scripts into installation dir
                foreach (var scriptName in scriptNames)
                {
                    // Each script counts as a success only once its process is defined and in the
                    // user set. A script that is missing or fails to copy counts as a failure.
                    bool processExistsInUserSet = false;

                    // Look for script in TPM install dir
                    string targetScriptDir = Path.Combine(installDir, "scripts");
                    bool fileExistsInTpmScriptDir = File.Exists(Path.Combine(installDir, "scripts", scriptName));

                    // We maybe need to copy it there
                    if (!fileExistsInTpmScriptDir)
                    {
                        // Copies only when the target file is missing, and never overwrites.
                        // updated is set only when a file was actually copied.
                        fileExistsInTpmScriptDir = CopyScriptFromExperienceServerScriptsDirToTpmScriptDir(scriptName, targetScriptDir);
                        if (fileExistsInTpmScriptDir)
                            updated = true;
                    }
                    else if (ensureTpmScriptsUpToDateOnStartup)
                    {
                        // The replace step makes a backup before it overwrites. A failure here
                        // does not stop the process setup below, because the file still exists.
                        if (!ReplaceScriptInTpmScriptDirWithCopyFromExperienceServerScriptsDir(scriptName, targetScriptDir, ref updated))
                            allEnsured = false;
                    }


                    if (fileExistsInTpmScriptDir)
                    {
                        // We may need to define the process
                        var processName = Path.GetFileNameWithoutExtension(scriptName);
                        // "NoAnalysis.py" is passed along as given to EnsureProcessExists; what it
                        // is used for is not shown here.
                        if (sc2t.EnsureProcessExists(processName, scriptName, "NoAnalysis.py", ref updated))
                        {
                            // We may need to add that process to the user's process set
                            processExistsInUserSet = sc2t.EnsureProcessInUserProcessSet(processName, ref updated);
                        }
                    }

                    // Track total success
                    if (!processExistsInUserSet)
                        allEnsured = false;
                }
            }


            return allEnsured;
        }

        /// <summary>
        /// Sets the limits for all job servers in the database. Updates if required.
        /// </summary>
        /// <param name="sc2t"></param>
        /// <param name="maxJobs"></param>
        /// <param name="processLimits"></param>
        /// <returns></returns>
        public bool SetTpmJobServerLimits(SocketConnectionToTpm sc2t, int maxJobs, Dictionary<string, int> processLimits)
        {
            // Only the result of the last update counts: a later success overwrites an earlier
            // failure.
            bool successful = true;

            bool socketOK, credentialsOk;
            // If the socket is down, the method does nothing and returns true.
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc2t, out socketOK, out credentialsOk);

            if (socketOK)
            {
                // Get the servers from the database
                var jobServers = sc2t.GetJobServerMachines();

                // Check each one
                foreach (DataRow jobServer in jobServers.Rows)
                {
                    // Create external dictionary for the config site processlimits, one for each server
                    Dictionary<string, int> configProcessLimits = processLimits.ToDictionary(k => k.Key, v => v.Value);
                    string serverName = jobServer["ServerName"] as string;
                    int currentMaxJobs = (int)jobServer["MaxJobs"];
                    int cpuLimit = (int)jobServer["CpuLimit"];
                    string availabilit = jobServer["Availability"] as string;
                    DataTable processes = (DataTable)jobServer["Processes"];

                    // Strip extra process limits from configSite
                    bool needsUpdating = (currentMaxJobs != maxJobs);
                    foreach (DataRow process in processes.Rows)
                    {
                        string processName = process["Name"] as string;
                        int currentLimit = (int)process["LicenseLimit"];

                        // Processes that are not in the config keep their current limit, so an
                        // update never drops them.
                        if (!configProcessLimits.ContainsKey(processName))
                            configProcessLimits.Add(processName, currentLimit);
                        else if(!needsUpdating && currentLimit != configProcessLimits[processName])
                            needsUpdating = true;
                    }

                    // Check if any missing processes
                    if (!needsUpdating)
                    {
                        // A process that is in the config but missing on the server also needs an
                        // update, so it gets added.
                        string[] existingProcessNames = processes.Rows.Cast<DataRow>().Select(a=>a["Name"] as string).ToArray();
                        if (processLimits.Select(a=>a.Key).Where(a=>!existingProcessNames.Contains(a)).Any())
                            needsUpdating = true;

                    }

                    if (needsUpdating)
                        successful = sc2t.SetJobServerData(serverName, maxJobs, cpuLimit, availabilit, configProcessLimits);
                }
            }
            return successful;
        }


        /// <summary>
        /// Copies a named script from the Experience server's scripts dir to the supplied TPM scripts folder.
        /// This may fail if the target directory doesn't exist (in which case no copying is tried) or the source script can't be found.
        /// If a target file has already been copied, this function will return false and will not overwrite the current content.
        /// Only if a file has been copied will the return be true.
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="tpmScriptsDir"></param>
        /// <returns></returns>
        public bool CopyScriptFromExperienceServerScriptsDirToTpmScriptDir(string scriptName, string tpmScriptsDir)
        {
            // Assume file copy not required
            bool copied = false;

            // Choose files
            string srcPath = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Scripts"), scriptName);
            string dstPath = Path.Combine(tpmScriptsDir, scriptName);


            // Attempt copy
            try
            {
                // Check conditions are ok
                if (File.Exists(srcPath) && Directory.Exists(tpmScriptsDir) && !File.Exists(dstPath))
                {
                    // Copy
                    File.Copy(srcPath, dstPath);
                    copied = true;
                }
            }
            catch (Exception e)
            {
                string message = String.Format("Failed to copy '{0}' script into TPM scripts directory.\n[{1}]: {2}",
                                                                                    scriptName, e.GetType().Name, e.Message);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("TPM", "Copy script", false, 1, null, message);
                copied = false;
            }

            return copied;
        }

        /// <summary>
        /// Replaces a script in the TPM installation with one from the TVP installation, if they are not the same.
        /// The old script is backed up before doing this in a process that could still fail (although this should
        /// be really really rare).
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="tpmScriptsDir"></param>
        /// <param name="updated">Set to true if the script was replaced.</param>
        /// <returns>Returns true if the script exists and is up to date. Silent file copy errors will return false.</returns>
        public bool ReplaceScriptInTpmScriptDirWithCopyFromExperienceServerScriptsDir(string scriptName, string tpmScriptsDir, ref bool updated)
        {
            // Assume file copy not required
            bool sctiptExistsAndIsUpToDate = false;

            // Choose files
            string srcPath = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Scripts"), scriptName);
            string dstPath = Path.Combine(tpmScriptsDir, scriptName);

            // Attempt copy
            try
            {
                // Check files exist
                if (File.Exists(srcPath) && File.Exists(dstPath))
                {
                    // Checksums to rebuild each time
                    var crc32 = new Crc32();
                    byte[] crc32HashSrc = null;
                    byte[] crc32HashDst = null;

                    using (FileStream fs = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // One hasher is reused for both files. Reset makes sure the second hash
                        // does not include the first file.
                        crc32.Reset();
                        crc32.Append(fs);
                        crc32HashSrc = crc32.GetCurrentHash();
                    }

                    // Check other file
                    using (FileStream fs = new FileStream(dstPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        crc32.Reset();
                        crc32.Append(fs);
                        crc32HashDst = crc32.GetCurrentHash();
                    }


                    // Compare both checksums
                    bool equal = false;
                    if (crc32HashSrc != null && crc32HashDst != null)
                        equal = crc32HashSrc.SequenceEqual(crc32HashDst);


                    // If the checksums are the same then return true
                    if (equal)
                        sctiptExistsAndIsUpToDate = true;
                    else
                    {
                        // Checksums are different, so we need to remove the TPM file and replace it with the TVP one.

                        // We preserve the name of the TPM file, adding the current date to the end before the extension
                        string copyPath = Path.GetFileNameWithoutExtension(scriptName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":", "") + Path.GetExtension(scriptName);
                        string copyPathFull = Path.Combine(tpmScriptsDir, copyPath);

                        // Take copy of TPM file
                        File.Copy(dstPath, copyPathFull); // Make backup
                        File.Delete(dstPath); // Delete original
                        File.Copy(srcPath, dstPath); // Replace with copy from TVP install

                        sctiptExistsAndIsUpToDate = true;
                        updated = true;

                        UsageLogHelper.AddUsageLogEntry_AllowSilentFail("TPM", "Replace script", false, 1, null, String.Format("Replaced '{0}' with copy from TVP install. Backup created at '{1}'.", scriptName, copyPath));
                    }
                }
                else
                    sctiptExistsAndIsUpToDate = false;
            }
            catch (Exception e)
            {
                string message = String.Format("Failed to replace '{0}' script in TPM scripts directory.\n[{1}]: {2}",
                                                                                    scriptName, e.GetType().Name, e.Message);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail("TPM", "Replace script", false, 1, null, message);
                sctiptExistsAndIsUpToDate = false;
            }

            return sctiptExistsAndIsUpToDate;
        }


        #region Private helper functions


        /// <summary>
        /// Returns true if the TPM Master service is defined.
        /// </summary>
        /// <returns></returns>
        private bool IsTpmMasterServiceDefined()
        {
            return WindowsServiceHelper.DoesWindowsServiceExist("TPM Master Service");
        }

        /// <summary>
        /// Returns true if the TPM Job service is defined.
        /// </summary>
        /// <returns></returns>
        private bool IsTpmJobServiceDefined()
        {
            return WindowsServiceHelper.DoesWindowsServiceExist("TPM Job Service");
        }

        /// <summary>
        /// Returns true if the TPM Master service is running.
        /// </summary>
        /// <returns></returns>
        private bool IsTpmMasterServiceRunning()
        {
            // Check master service
            bool tpmMasterService = true;
            // Any state other than "Running", such as a service that is still starting, counts as
            // not running.
            if (WindowsServiceHelper.GetWindowsServiceStatus("TPM Master Service") != "Running")
                tpmMasterService = false;

            return tpmMasterService;
        }

        /// <summary>
        /// Returns true if the TPM Job service is running.
        /// </summary>
        /// <returns></returns>
        private bool IsTpmJobServiceRunning()
        {
            bool tpmJobService = true;
            if (WindowsServiceHelper.GetWindowsServiceStatus("TPM Job Service") != "Running")
                tpmJobService = false;

            return tpmJobService;
        }

        /// <summary>
        /// Returns true if a TPM Job non-service process is running.
        /// </summary>
        /// <returns></returns>
        private bool IsTpmJobNonServiceRunning()
        {
            bool tpmJobNonServiceProcess = false;

            // Scan for TPM job processes
            string targetProcesName = "TPM_JobServer_nonservice.exe";
            // WMI is searched by exact image name. One match is enough.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("select Name from Win32_Process where Name = '" + targetProcesName + "'")))
            {
                foreach (ManagementObject process in searcher.Get())
                {
                    // If there is one there, it's a non-service process
                    tpmJobNonServiceProcess = true;
                    break;
                }
            }

            return tpmJobNonServiceProcess;
        }

        /// <summary>
        /// Returns true if a socket connection can be made with the TPM master service.
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        private bool IsSocketToMasterServiceOk(Logic.TpmSocket.SocketConnectionToTpm sc)
        {
            return sc.IsSocketConnected();
        }

        /// <summary>
        /// Returns true if the current credentials are accepted by the TPM master.
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        private bool AreTpmCredentialsValid(Logic.TpmSocket.SocketConnectionToTpm sc)
        {
            return sc.AreCredentialsOk();
        }


        /// <summary>
        /// Returns true if a specified script file exists in the TPM ISVOutput installation.
        /// Expected to be a python file.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="scriptName"> Include the '.py'. </param>
        /// <returns></returns>
        private bool DoesScriptExistInTpmScriptsFolder(SocketConnectionToTpm sc, string scriptName)
        {
            // Assume false
            bool exists = false;

            // Open checks and try to get the install dir again
            bool socketOK, credentialsOk;
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc, out socketOK, out credentialsOk);

            if (socketOK)
            {
                // Get installation dir for TPM
                string dirRequested = sc.GetInstallDir();
                if (!String.IsNullOrEmpty(dirRequested))
                {
                    // Check if the expected file exists there
                    exists = File.Exists(Path.Combine(dirRequested, "scripts", scriptName));
                }
            }

            return exists;
        }

        /// <summary>
        /// Returns true if a specified script in the TPM installation is an up to date version of
        /// the TVP version.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        private bool IsScriptInTpmScriptsFolderUpToDate(SocketConnectionToTpm sc, string scriptName)
        {
            // Assume false
            bool upToDate = false;

            // Open checks and try to get the install dir again
            bool socketOK, credentialsOk;
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc, out socketOK, out credentialsOk);

            if (socketOK)
            {
                // Get installation dir for TPM
                string dirRequested = sc.GetInstallDir();
                if (!String.IsNullOrEmpty(dirRequested))
                {
                    // Check both file exist
                    string tpmFileName = Path.Combine(dirRequested, "scripts", scriptName);
                    // This mirrors the source path in the copy methods, so the check and the fix
                    // compare the same files.
                    string tvpFileName = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Scripts", scriptName);
                    if (File.Exists(tpmFileName) && File.Exists(tvpFileName))
                    {
                        // Hashes of both files
                        byte[] crc32HashTpm = null;
                        byte[] crc32HashTvp = null;

                        // Checksums to rebuild each time
                        var crc32 = new Crc32();

                        // Check the TVP one
                        using (FileStream fs = new FileStream(tvpFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            crc32.Reset();
                            crc32.Append(fs);
                            crc32HashTvp = crc32.GetCurrentHash();
                        }

                        // Check the TPM one
                        using (FileStream fs = new FileStream(tpmFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            crc32.Reset();
                            crc32.Append(fs);
                            crc32HashTpm = crc32.GetCurrentHash();
                        }

                        // Check we have both hashes
                        if (crc32HashTpm != null && crc32HashTvp != null)
                            upToDate = crc32HashTpm.SequenceEqual(crc32HashTvp);
                    }
                }
            }

            return upToDate;
        }

        /// <summary>
        /// Returns true if a specified proces is defined in the TPM database.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsProcessDefinedInTpm(SocketConnectionToTpm sc, string processName)
        {
            bool exists = false;

            bool socketOK, credentialsOk;
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc, out socketOK, out credentialsOk);

            if (socketOK)
                exists = (sc.GetProcessDetails().Where(a => a.Split(';')[0] == processName).Any()); // Compare only the part before the first ';'

            return exists;
        }

        /// <summary>
        /// Returns true if a specified process is part of the defined user set.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsProcessInUserSet(SocketConnectionToTpm sc, string processName)
        {
            bool exists = false;

            bool socketOK, credentialsOk;
            Global.HealthAnalyser.EnsureTpmConnectionOk(sc, out socketOK, out credentialsOk);

            if (socketOK)
                exists = (sc.ProcessesGetUserSet().Where(a => a.GlobalName == processName).Any());

            return exists;
        }

        #endregion

        #region Predefined issues creation


        /// <summary>
        /// Creates an instance of an issue for the TPM Master not being defined.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_MasterNotDefined()
        {
            return new TesIssue
            {
                Name = "Missing Windows service",
                Description = "A windows service named 'TPM Master Service' could not be found.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Re-install TPM as an administrator so that the required services will be created."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for the TPM Job not being defined.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_JobNotDefined()
        {
            return new TesIssue
            {
                Name = "Missing Windows service",
                Description = "A windows service named 'TPM Job Service' could not be found.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Re-install TPM as an administrator so that the required services will be created."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for the TPM Master not running.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_MasterNotRunning()
        {
            return new TesIssue
            {
                Name = "Windows service not running",
                Description = "A windows service named 'TPM Master Service' is not running.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Start this service using Windows service manager or the TPM setup page."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for the TPM Job not running.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_JobNotRunning()
        {
            return new TesIssue
            {
                Name = "Windows service not running",
                Description = "A windows service named 'TPM Job Service' is not running.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Start this service using Windows service manager or the TPM setup page."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for not being able to communicate with the TPM Master server.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_NoSocketConnection()
        {
            return new TesIssue
            {
                Name = "Not connected to TPM",
                Description = "This web application could not make a socket connection to TPM.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Check that the TPM master service is runinng and that its settings are correct."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for not being able to login to TPM master with current credentials.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_TpmLoginFail()
        {
            // Points the user to the web.config under the install directory, where the TPM
            // credentials are set.
            string pathAppConfig = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "WebApplication", "web.config");

            return new TesIssue
            {
                Name = "TPM login fail",
                Description = "This web application was unable to login to TPM using the credentials provided.",
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution =
                String.Format("Verify that the 'TpmUser' and 'TpmPass' values in this applications 'web config' are correct. The web config file can be found here '{0}'.", pathAppConfig)
            };
        }

        /// <summary>
        /// Creates an instance of an issue for script missing.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_TpmScriptNotCopied(string scriptName)
        {
            string scriptDestination = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Scripts", scriptName);

            return new TesIssue
            {
                Name = "TPM script missing",
                Description = String.Format("The TPM installation has not had the '{0}' file copied to it's scripts directory.",
                                                                                                                scriptName),
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Go to Manage -> File Processing -> TPM and click 'Fix' as required."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for script not up to date.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_TpmScriptNotUpToDate(string scriptName)
        {
            string scriptDestination = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Scripts", scriptName);

            return new TesIssue
            {
                Name = "TPM script not up to date",
                Description = String.Format("The TPM installation has had the '{0}' file copied to it's scripts directory. " +
                                                                                    "However the checksum doesn't match for the corresponding file found in the TVP installation. " +
                                                                                    "Script is assumed to be out of date. If a manual change to the script was required try editing the copy in the installation dir too to hide this message.",
                                                                                                                scriptName),
                Repercussions = "File processing features provided in this install may not work as the corresponding script is not in place.",
                Resolution = "Go to Manage -> File Processing-> TPM and click 'Fix' as required."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for process not defined.
        /// </summary>
        /// <param name="procName"></param>
        /// <returns></returns>
        private TesIssue GetIssue_TpmProcNotDefined(string procName)
        {
            return new TesIssue
            {
                Name = "TPM process not defined",
                Description = String.Format("The TPM installation does not contain '{0}' as a defined process.",
                                                                                                                procName),
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Go to Manage -> File Processing -> TPM and click 'Fix' as required."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for process not in the user's process set.
        /// </summary>
        /// <param name="procName"></param>
        /// <returns></returns>
        private TesIssue GetIssue_TpmProcNotInUserSet(string procName)
        {
            return new TesIssue
            {
                Name = "TPM process not in user set",
                Description = String.Format("The TPM user does not have '{0}' added to their process set.",
                                                                                                                procName),
                Repercussions = "Models uploaded to this server will not be processed.",
                Resolution = "Go to Manage -> File Processing -> TPM and click 'Fix' as required."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for job server not connecting to master properly.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_TpmJobServersAreOffline()
        {
            return new TesIssue
            {
                Name = "TPM job servers are offline",
                Description = "TPM master server reports that all job servers have status 'Off Line'. " +
                                "If the job servers are running they are likely stuck waiting for a response from " +
                                "the master server (since restarted and using a different socket) or are having trouble with " +
                                "FlexLm licensing.",
                Repercussions = "Models uploaded to this server will not be processed untill one or more job servers are online.",
                Resolution = "Go to Manage -> File Processing -> TPM to start or kill then restart the job server."
            };
        }

        /// <summary>
        /// Creates an instance of an issue for TPM master server user not having Perl in its PATH variable.
        /// </summary>
        /// <returns></returns>
        private TesIssue GetIssue_TpmMasterUserPerlPath()
        {
            return new TesIssue
            {
                Name = "TPM master server service user configuration",
                Description = "TPM Master Server Service is running as a User which doesn't have Perl in it's PATH variable",
                Repercussions = "TPM Master Server will fail to start or submit jobs",
                Resolution = "Append Perl installation path to User's PATH variable in User or System environment variables."
            };
        }

        #endregion
    }
}
