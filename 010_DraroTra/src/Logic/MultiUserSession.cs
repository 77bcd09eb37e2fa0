/*
 * Runs one multi-user session. It starts the XR server process on a port, writes a start record to
 * the database, and closes that record when the process exits, is stopped, or hits the optional
 * time limit. Connected users are held in memory in a DataTable guarded by a lock. Invitations,
 * the anchor file and event logs are found through InstanceId. StartSession must succeed first:
 * until then InstanceId is null, so RecordEnd does nothing, GetAnchorFilepath returns null and
 * logged events carry no instance id.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;

namespace DraroTra.Logic
{
    /// <summary>
    /// One running multi-user session: the XR server process listening on its port, the users
    /// connected to it and the database record of this run (MultiUserSessionInstance).
    /// </summary>
    public class MultiUserSession
    {
        /// <summary>
        /// Joined to the session application folder; the constructor checks that this file exists.
        /// </summary>
        private const string ExeName = "XRServer.exe";

        /// <summary>
        /// Guards every read and write of _users. RecordEnd also locks on it when no session
        /// manager is present.
        /// </summary>
        private readonly object _usersLock = new object();
        private readonly DataTable _users;
        /// <summary>
        /// Minutes before the one-shot timer stops the session; StartSession only starts the timer
        /// when this is above zero.
        /// </summary>
        private readonly int _timeLimitMinutes;
        /// <summary>
        /// Null until StartSession has started a process; IsRunning treats null as not running.
        /// </summary>
        private Process _process;
        /// <summary>
        /// One-shot timer that calls StopSession; StopSession disposes it, so a manual stop cancels
        /// a pending time-limit stop.
        /// </summary>
        private Timer _timeLimitTimer;

        public string Name { get; private set; }
        public string Creator { get; private set; }
        public string CreatorUserId { get; private set; }
        public string Type { get; private set; }
        public int Port { get; private set; }
        /// <summary>
        /// A new Guid string per successful start; it keys the database record, invitations, anchor
        /// file name and event logs of this run.
        /// </summary>
        public string InstanceId { get; private set; }
        public DateTime? StartTime { get; private set; }
        public bool SettingsOk { get; private set; }

        /// <summary>
        /// Set while an anchor upload for this session is being received, so a second one is refused.
        /// </summary>
        public bool ReceivingAnchor { get; set; }

        public MultiUserSession(string name, string creator, string type, int port, int timeLimitMinutes, string userId)
        {
            Name = name;
            Creator = creator;
            Type = type;
            Port = port;
            CreatorUserId = userId;
            _timeLimitMinutes = timeLimitMinutes;

            _users = new DataTable("User");
            _users.Columns.Add("UserName", typeof(string));
            _users.Columns.Add("Email", typeof(string));
            _users.Columns.Add("MachineId", typeof(string));
            _users.Columns.Add("MachineType", typeof(string));

            // Computed once here. A missing InstDir makes GetExePath null, and File.Exists returns
            // false for null, so the settings count as not OK.
            SettingsOk = !string.IsNullOrWhiteSpace(name) && port > 0 && File.Exists(GetExePath());
        }

        /// <summary>
        /// The folder of the session application under InstDir, which holds its exe and version file.
        /// </summary>
        public static string GetSessionApplicationDir()
        {
            string instDir = ConfigurationManager.AppSettings["InstDir"];
            // Null when InstDir is not configured; GetExePath and GetSessionApplicationVersion
            // pass that null on.
            return string.IsNullOrWhiteSpace(instDir) ? null : Path.Combine(instDir, "TPM", "Utilities", "MultiUserSession");
        }

        private static string GetExePath()
        {
            string dir = GetSessionApplicationDir();
            return dir == null ? null : Path.Combine(dir, ExeName);
        }

        /// <summary>
        /// First line of VersionNumber.txt beside the session application, or null.
        /// </summary>
        public static string GetSessionApplicationVersion()
        {
            string dir = GetSessionApplicationDir();
            try
            {
                // FirstOrDefault gives null for an empty file; a missing or unreadable file throws
                // and is answered with null below.
                return dir == null ? null : File.ReadLines(Path.Combine(dir, "VersionNumber.txt")).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the XR server on this session's port and records the run in the database. The
        /// process is stopped once the time limit (minutes, 0 for none) has passed.
        /// </summary>
        public bool StartSession()
        {
            // A session whose name, port or exe failed the constructor check never starts a
            // process.
            if (!SettingsOk)
            {
                return false;
            }

            try
            {
                // For port 7777 the arguments are "-batchmode -nographics -port 7777"; the working
                // directory is the application folder so the exe finds its files there.
                var psi = new ProcessStartInfo(GetExePath(), string.Format("-batchmode -nographics -port {0}", Port))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = GetSessionApplicationDir()
                };
                // Process.Start can return null when no new process was started; that counts as a
                // failed start with no database record.
                _process = Process.Start(psi);
                if (_process == null)
                {
                    return false;
                }
                // Exited only fires with EnableRaisingEvents set; the handler closes the record
                // when the server ends on its own.
                _process.EnableRaisingEvents = true;
                _process.Exited += (s, e) => RecordEnd();
            }
            catch (Exception ex)
            {
                ExceptionUtility.LogExceptionToFile(ex, nameof(StartSession));
                return false;
            }

            // Set only after the process started, so a failed start leaves InstanceId null and
            // writes nothing to the database.
            InstanceId = Guid.NewGuid().ToString();
            StartTime = DateTime.Now;

            using (var context = new ApplicationDbContext())
            {
                context.MultiUserSessionInstances.Add(new MultiUserSessionInstance()
                {
                    Id = InstanceId,
                    SessionName = Name,
                    Type = Type,
                    Port = Port,
                    CreatorName = Creator,
                    CreatorUserId = CreatorUserId,
                    StartTime = StartTime.Value
                });
                context.SaveChanges();
            }
            LogAnEvent("Session", "Started", string.Format("Port={0}", Port), true, CreatorUserId);

            // For a limit of 30 the timer fires once after 30 minutes (the infinite period stops
            // repeats) and calls StopSession.
            if (_timeLimitMinutes > 0)
            {
                _timeLimitTimer = new Timer(a => StopSession(), null, TimeSpan.FromMinutes(_timeLimitMinutes), Timeout.InfiniteTimeSpan);
            }
            return true;
        }

        /// <summary>
        /// Stops the XR server process; true when it is no longer running.
        /// </summary>
        public bool StopSession()
        {
            // Runs first so a caller's stop cancels the time-limit timer; when the timer itself
            // calls in, it disposes its own timer.
            _timeLimitTimer?.Dispose();
            _timeLimitTimer = null;
            try
            {
                if (IsRunning())
                {
                    // Kill then waits up to 10 seconds; a process still alive after that makes the
                    // return value false.
                    _process.Kill();
                    _process.WaitForExit(10000);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the result comes from IsRunning below.
                ExceptionUtility.LogExceptionToFile(ex, nameof(StopSession));
            }
            // May run as well as the Exited handler; the second call finds no open record and
            // changes nothing.
            RecordEnd();
            return !IsRunning();
        }

        public bool IsRunning()
        {
            try
            {
                // HasExited throws InvalidOperationException when no process is associated; that
                // is read as not running.
                return _process != null && !_process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        // Closes this run's database record once; the manager's lock keeps it apart from its tidy-up.
        private void RecordEnd()
        {
            if (InstanceId == null)
            {
                return;
            }
            // Uses the manager's shared lock object when a manager exists, so record updates from
            // exits and from the manager's tidy-up do not overlap; otherwise it falls back to this
            // session's own lock.
            lock (Global.MultiUserSessionManager?.OnXrServerExitDbUpdateLockobject ?? _usersLock)
            {
                using (var context = new ApplicationDbContext())
                {
                    // Only a record whose EndTime is still empty is updated, so EndTime is written
                    // once however many times this runs.
                    var instance = context.MultiUserSessionInstances.Where(a => a.Id == InstanceId && a.EndTime == null).FirstOrDefault();
                    if (instance != null)
                    {
                        instance.EndTime = DateTime.Now;
                        context.SaveChanges();
                    }
                }
            }
        }

        public void AddUserInfo(string userName, string email, string machineId, string machineType)
        {
            lock (_usersLock)
            {
                // Removing first keeps one row per machine id: a machine that reconnects replaces
                // its old row. Monitor locks are re-entrant, so the nested lock in RemoveUserInfo
                // does not block.
                RemoveUserInfo(machineId);
                _users.Rows.Add(userName, email, machineId, machineType);
            }
        }

        public void RemoveUserInfo(string machineId)
        {
            lock (_usersLock)
            {
                // Select() returns an array, so rows can be removed from the table while that
                // array is walked.
                foreach (DataRow row in _users.Select().Where(r => (r["MachineId"] as string) == machineId))
                {
                    _users.Rows.Remove(row);
                }
            }
        }

        /// <summary>
        /// A copy of the connected users (UserName, Email, MachineId, MachineType).
        /// </summary>
        public DataTable GetUserList()
        {
            lock (_usersLock)
            {
                // A copy lets callers read the users without holding the lock while later changes
                // go on.
                return _users.Copy();
            }
        }

        /// <summary>
        /// The users invited to this run of the session.
        /// </summary>
        public DataTable GetInviteeList()
        {
            var table = new DataTable("Invitee");
            table.Columns.Add("Invitee", typeof(string));
            table.Columns.Add("InviteeUserId", typeof(string));
            using (var context = new ApplicationDbContext())
            {
                // Rows for this InstanceId only; before a start that id is null.
                foreach (var inv in context.MultiUserSessionInvitations.Where(a => a.SessionInstanceId == InstanceId).ToList())
                {
                    table.Rows.Add(inv.Invitee, inv.InviteeUserId);
                }
            }
            return table;
        }

        /// <summary>
        /// The creator, and any user with an invitation to this run that is valid now.
        /// </summary>
        public bool IsUserInvited(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }
            // The creator needs no invitation record.
            if (userId == CreatorUserId)
            {
                return true;
            }
            DateTime now = DateTime.Now;
            using (var context = new ApplicationDbContext())
            {
                // Both bounds are inclusive and a null ValidTo means no end: ValidFrom 09:00,
                // ValidTo null and now 10:00 gives true.
                return context.MultiUserSessionInvitations.Any(a => a.SessionInstanceId == InstanceId && a.InviteeUserId == userId
                    && a.ValidFrom <= now && (a.ValidTo == null || a.ValidTo >= now));
            }
        }

        /// <summary>
        /// The anchor uploaded for this run (DataDir\MultiUserSessionData\Anchors\InstanceId), or null.
        /// </summary>
        public string GetAnchorFilepath()
        {
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            if (string.IsNullOrWhiteSpace(dataDir) || InstanceId == null)
            {
                return null;
            }
            string path = Path.Combine(dataDir, "MultiUserSessionData", "Anchors", InstanceId);
            // The file is named after InstanceId alone, with no extension; null when it has not
            // been uploaded yet.
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Each call writes its own record with a fresh id, stamped with the current InstanceId and
        /// session name.
        /// </summary>
        public void LogAnEvent(string category, string name, string suppliedData, bool isUserAction = false, string userId = null)
        {
            using (var context = new ApplicationDbContext())
            {
                context.MultiUserSessionEventLogs.Add(new MultiUserSessionEventLog()
                {
                    Id = Guid.NewGuid().ToString(),
                    Category = category,
                    Name = name,
                    SuppliedData = suppliedData,
                    DateTime = DateTime.Now,
                    SessionInstanceId = InstanceId,
                    SessionName = Name,
                    IsUserAction = isUserAction,
                    UserId = userId
                });
                context.SaveChanges();
            }
        }
    }
}
