/*
 * Keeps an in-memory list of multi-user sessions, starts and stops them on free ports and builds
 * DataTables that describe them for admins, invitees and remote experts. Writers replace _sessions
 * with a new list while holding the static _portSelectLockobject, so a loop that already holds the
 * old list is not disturbed. Most list methods first call UpdateRunningSessionList to drop
 * sessions that no longer report running, then fill rows from memory. A second pass over the same
 * database context then adds renderer recommendations to each row. Invitations, users, roles and
 * session instances are read from ApplicationDbContext, which is created and disposed per call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.Entity;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.Models;
using DraroTra.BL;

namespace DraroTra.Logic
{
    public class MultiUserSessionManager
    {
        /// <summary>
        /// Only sessions that were started here are kept; sessions are added and removed by
        /// swapping in a new list, never by changing this one in place.
        /// </summary>
        List<MultiUserSession> _sessions;

        /// <summary>
        /// A value of -1 for both range fields means no usable range was configured, and
        /// ReturnAvailablePorts then uses its built-in list of five ports.
        /// </summary>
        int _portRangeStart;
        int _portRangeEnd;

        /// <summary>
        /// Read from the MultiUserSessionTimeLimit app setting and passed unchanged to every new
        /// MultiUserSession.
        /// </summary>
        int _sessionTimeLimit;

        public int PortRangeStart { get { return _portRangeStart; } }
        public int PortRangeEnd { get { return _portRangeEnd; } }

        public readonly object OnXrServerExitDbUpdateLockobject = new object();

        public MultiUserSessionManager()
        {
            _sessions = new List<MultiUserSession>();

            // Set to -1 before GetPortRange so that the default port list is used if the setting
            // is missing or has fewer than two entries.
            _portRangeStart = -1;
            _portRangeEnd = -1;

            GetPortRange();

            // A missing or non-integer setting falls back to 180.
            if (!int.TryParse(ConfigurationManager.AppSettings["MultiUserSessionTimeLimit"], out _sessionTimeLimit))
            {
                _sessionTimeLimit = 180;
            }
        }

        /// <summary>
        /// Static, so every manager instance shares one lock for port selection and list swaps.
        /// This stops two NewSession calls from choosing the same port.
        /// </summary>
        static readonly object _portSelectLockobject = new object();

        /// <summary>
        /// Returns true when a session with this name is already running, with port set to its
        /// port, or when a new session starts. Returns false when no port is free or the session
        /// settings fail. Note that port is assigned before those checks, so it may change even
        /// when false is returned.
        /// </summary>
        public bool NewSession(string name, string creator, string type, ref int port, string userId)
        {
            bool rc = false;

            lock(_portSelectLockobject)
            {
            // update session list first
            UpdateRunningSessionList();

            // check if session exists and is running
            MultiUserSession currSession = _sessions.Where(a => a.Name == name).FirstOrDefault();

            // A session with this name that has stopped is not reused: the list is refreshed and a
            // new session is created below.
            if(currSession != null)
            {
                port = currSession.Port;

                if(currSession.IsRunning())
                {
                    return true;
                }
                else
                {
                    UpdateRunningSessionList();
                }
            }
            
            // This takes the same lock the thread already holds, which C# monitors allow because
            // they are re-entrant, so it does not deadlock.
            lock(_portSelectLockobject)
            {
                int[] availablePorts = ReturnAvailablePorts();

                if (availablePorts.Length == 0)
                {
                    return rc;
                }

                // The lowest free port wins. With the default ports and one session on 10421,
                // ports 10421 and 10422 are blocked, so the next session gets 10423.
                port = availablePorts[0];

                MultiUserSession session = new MultiUserSession(name, creator, type, port, _sessionTimeLimit, userId);

                if (!session.SettingsOk)
                {
                    return rc;
                }

                rc = session.StartSession();

                if (rc)
                {
                    // Builds a copy with the new session added instead of calling Add, so any loop
                    // over the previous list reference keeps a stable collection.
                    _sessions = new List<MultiUserSession>(_sessions) { session };
                }
            }
            }

            return rc;
        }

        /// <summary>
        /// Returns the StopSession result, or false when no session has this name. The session is
        /// removed from the list whatever StopSession returns.
        /// </summary>
        public bool EndSession(string name)
        {
            bool rc = false;

            // The lookup runs outside the lock and uses whichever list reference is current at
            // that moment.
            MultiUserSession session = _sessions.Where(a => a.Name == name).FirstOrDefault();

            if(session != null)
            {
                rc = session.StopSession();

                lock (_portSelectLockobject)
                {
                    List<MultiUserSession> remaining = new List<MultiUserSession>(_sessions);
                    remaining.Remove(session);
                    _sessions = remaining;
                }
            }

            // Also prunes any other sessions that have stopped in the meantime.
            UpdateRunningSessionList();

            return rc;
        }

        /// <summary>
        /// Does not refresh the list, so it can return a session that has stopped but has not yet
        /// been pruned.
        /// </summary>
        public MultiUserSession GetSession(string name)
        {
            return _sessions.Where(a => a.Name == name).FirstOrDefault();
        }

        public MultiUserSession GetSessionInstance(string instanceId)
        {
            return _sessions.Where(a => a.InstanceId == instanceId).FirstOrDefault();
        }

        /// <summary>
        /// Lists every session except RemoteExpert ones, for callers that need no user filtering.
        /// </summary>
        public DataTable GetSessionList()
        {
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Id", typeof(string));
            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            // Nested DataTable columns hold the per-session user and invitee tables as whole
            // values.
            rtable.Columns.Add("ArrayOfUser", typeof(DataTable));
            rtable.Columns.Add("ArrayOfInvitee", typeof(DataTable));
            rtable.Columns.Add("HasAnchor", typeof(bool));
            rtable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (MultiUserSession session in _sessions)
                {
                    if (session.Type == "RemoteExpert")
                    {
                        continue;
                    }

                    DataRow dr = rtable.Rows.Add();

                    dr["Id"] = session.InstanceId;
                    dr["Name"] = session.Name;
                    dr["Creator"] = session.Creator;
                    dr["Port"] = session.Port;

                    // StartTime stays DBNull when the session has no start time.
                    if (session.StartTime.HasValue)
                    {
                        dr["StartTime"] = session.StartTime.Value;
                    }

                    dr["ArrayOfUser"] = session.GetUserList();
                    dr["ArrayOfInvitee"] = session.GetInviteeList();

                    dr["HasAnchor"] = (session.GetAnchorFilepath() != null);

                    dr.AcceptChanges();

                }

                // The second pass reuses the open context to fetch recommendations per row,
                // matched by session name and instance id.
                foreach (DataRow dr in rtable.Rows)
                {
                    string id = dr["Id"].ToString();
                    string name = dr["Name"].ToString();

                    var recommendations = RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, name, id, true);
                    // The Id column of the recommendation table is removed before it is nested.
                    // The column is only set when rows exist, so an empty result leaves DBNull.
                    recommendations.Columns.Remove("Id");
                    if (recommendations.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = recommendations;
                    }

                    // AcceptChanges marks the row unchanged after it has been edited again.
                    dr.AcceptChanges();
                }
            }

            return rtable;
        }

        /// <summary>
        /// Builds one row per invitation that is valid now and addressed to this user or to "All",
        /// joined with the invitor's email. So a user can get several rows for the same session.
        /// Invitations whose session instance is not running are still listed, with IsRunning
        /// false.
        /// </summary>
        public DataTable GetInvitedSessionList(string userId)
        {          
            // update session list first
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Id", typeof(string));
            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("InstanceId", typeof(string));
            rtable.Columns.Add("Invitor", typeof(string));
            rtable.Columns.Add("InvitorUserId", typeof(string));
            rtable.Columns.Add("InvitorEmail", typeof(string));
            rtable.Columns.Add("DateTime", typeof(DateTime));
            rtable.Columns.Add("ValidFrom", typeof(DateTime));
            rtable.Columns.Add("ValidTo", typeof(DateTime));
            rtable.Columns.Add("IsRunning", typeof(bool));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            rtable.Columns.Add("ArrayOfUser", typeof(DataTable));
            rtable.Columns.Add("ArrayOfInvitee", typeof(DataTable));
            rtable.Columns.Add("HasAnchor", typeof(bool));
            rtable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // filter sessions
                // So only invitations that are valid (ValidFrom in the past and 
                // [ValidTo is empty OR ValidTo in the future]) are loaded.
                DateTime timeNow = DateTime.Now;

                var query = context.MultiUserSessionInvitations
                    .Where(inv => inv.ValidFrom <= timeNow && (inv.ValidTo >= timeNow || inv.ValidTo == null) && (inv.InviteeUserId == userId || inv.InviteeUserId == "All"))
                    .SelectMany(inv => context.Users.Where(u => u.Id == inv.InvitorUserId).Select(u => u.Email).DefaultIfEmpty(), (inv, u) => new { inv, u });

                foreach (var r in query)
                {
                    // Sessions are matched by instance id, not by name, so an invitation to an
                    // older instance of a session that has since been restarted shows as not
                    // running.
                    var session = _sessions.Where(a => a.InstanceId == r.inv.SessionInstanceId).FirstOrDefault();

                    // RemoteExpert sessions are hidden, but invitations with no running session
                    // still pass through to the else branch below.
                    if(session != null && session.Type == "RemoteExpert")
                    {
                        continue;
                    }

                    DataRow dr = rtable.Rows.Add();

                    dr["Id"] = r.inv.Id;
                    dr["Name"] = r.inv.SessionName;
                    dr["InstanceId"] = r.inv.SessionInstanceId;
                    dr["Invitor"] = r.inv.Invitor;
                    dr["InvitorUserId"] = r.inv.InvitorUserId;
                    dr["InvitorEmail"] = r.u;
                    dr["DateTime"] = r.inv.DateTime;
                    dr["ValidFrom"] = r.inv.ValidFrom;

                    // An open-ended invitation leaves ValidTo as DBNull.
                    if (r.inv.ValidTo != null)
                    {
                        dr["ValidTo"] = r.inv.ValidTo;
                    }

                    if (session != null)
                    {
                        dr["IsRunning"] = true;
                        dr["Creator"] = session.Creator;
                        dr["Port"] = session.Port;

                        if (session.StartTime.HasValue)
                        {
                            dr["StartTime"] = session.StartTime.Value;
                        }

                        dr["ArrayOfUser"] = session.GetUserList();
                        dr["ArrayOfInvitee"] = session.GetInviteeList();
                        dr["HasAnchor"] = (session.GetAnchorFilepath() != null);
                    }
                    else
                    {
                        dr["IsRunning"] = false;
                    }

                    dr.AcceptChanges();
                }

                foreach (DataRow dr in rtable.Rows)
                {
                    string name = dr["Name"].ToString();
                    // This table keeps the instance id in its own column, because Id here holds
                    // the invitation id.
                    string id = dr["InstanceId"].ToString();

                    var recommendations = RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, name, id, true);
                    recommendations.Columns.Remove("Id");
                    if (recommendations.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = recommendations;
                    }

                    dr.AcceptChanges();
                }
            }
            
            return rtable;
        }

        /// <summary>
        /// Lists running non-RemoteExpert sessions that the user may join: the user is either in
        /// the Admin or SubAdmin role, or invited according to the session itself. License limits
        /// are applied as well.
        /// </summary>
        public DataTable GetRunningInvitedSessionList(string userId)
        {
            // update session list first
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Id", typeof(string));
            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            rtable.Columns.Add("ArrayOfUser", typeof(DataTable));
            rtable.Columns.Add("ArrayOfInvitee", typeof(DataTable));
            rtable.Columns.Add("HasAnchor", typeof(bool));
            rtable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                bool isUserAdmin = false;
                // Each role yields its own set of user ids; these are flattened and de-duplicated
                // below, because a user may belong to both roles.
                var urids = context.Roles.Where(r => (r.Name == "Admin" || r.Name == "SubAdmin")).Select(r => r.Users.Select(b => b.UserId));
                
                List<string> adminIds = new List<string>();
                foreach(var sur in urids)
                {
                    adminIds.AddRange(sur);
                }

                adminIds = adminIds.Distinct().ToList();

                if (adminIds.Contains(userId))
                {
                    isUserAdmin = true;
                }

                foreach (MultiUserSession session in _sessions)
                {
                    if (session.Type == "RemoteExpert")
                    {
                        continue;
                    }

                    bool isUserInvited = session.IsUserInvited(userId);

                    // Without the single-user license, every session is skipped and the table
                    // stays empty.
                    if(!Global.FlexLicManager.CanStartSingleUserSessions)
                    {
                        continue;
                    }
                    else
                    {
                        // Sessions that already have at least one user are hidden when multi-user
                        // sessions are not licensed.
                        if(session.GetUserList().Rows.Count > 0 && !Global.FlexLicManager.CanStartMultiUserSessions)
                        {
                            continue;
                        }
                    }

                    if (isUserAdmin || isUserInvited)
                    {
                        DataRow dr = rtable.Rows.Add();

                        dr["Id"] = session.InstanceId;
                        dr["Name"] = session.Name;
                        dr["Creator"] = session.Creator;
                        dr["Port"] = session.Port;

                        if (session.StartTime.HasValue)
                        {
                            dr["StartTime"] = session.StartTime.Value;
                        }

                        dr["ArrayOfUser"] = session.GetUserList();
                        dr["ArrayOfInvitee"] = session.GetInviteeList();

                        dr["HasAnchor"] = (session.GetAnchorFilepath() != null);

                        dr.AcceptChanges();

                    }
                }

                foreach (DataRow dr in rtable.Rows)
                {
                    string id = dr["Id"].ToString();
                    string name = dr["Name"].ToString();

                    var recommendations = RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, name, id, true);
                    recommendations.Columns.Remove("Id");
                    if (recommendations.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = recommendations;
                    }

                    dr.AcceptChanges();
                }
            }

            return rtable;
        }

        /// <summary>
        /// Same shape as GetRunningInvitedSessionList but for RemoteExpert sessions only. Access
        /// depends on role alone: Admin, SubAdmin or RemoteExpert. Invitations play no part.
        /// </summary>
        public DataTable GetRunningRemoteExpertSessionList(string userId)
        {
            // update session list first
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Id", typeof(string));
            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            rtable.Columns.Add("ArrayOfUser", typeof(DataTable));
            rtable.Columns.Add("ArrayOfInvitee", typeof(DataTable));
            rtable.Columns.Add("HasAnchor", typeof(bool));
            rtable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                bool isUserRemoteExpert = false;
                // RemoteExpert is counted together with the two admin roles here, so admins see
                // remote expert sessions too.
                var urids = context.Roles.Where(r => (r.Name == "Admin" || r.Name == "SubAdmin" || r.Name == "RemoteExpert")).Select(r => r.Users.Select(b => b.UserId));
                
                List<string> adminIds = new List<string>();
                foreach(var sur in urids)
                {
                    adminIds.AddRange(sur);
                }

                adminIds = adminIds.Distinct().ToList();

                if (adminIds.Contains(userId))
                {
                    isUserRemoteExpert = true;
                }

                foreach (MultiUserSession session in _sessions)
                {
                    if (session.Type != "RemoteExpert")
                    {
                        continue;
                    }

                    if (!Global.FlexLicManager.CanStartSingleUserSessions)
                    {
                        continue;
                    }
                    else
                    {
                        if (session.GetUserList().Rows.Count > 0 && !Global.FlexLicManager.CanStartMultiUserSessions)
                        {
                            continue;
                        }
                    }

                    if(isUserRemoteExpert)
                    {
                        DataRow dr = rtable.Rows.Add();

                        dr["Id"] = session.InstanceId;
                        dr["Name"] = session.Name;
                        dr["Creator"] = session.Creator;
                        dr["Port"] = session.Port;

                        if (session.StartTime.HasValue)
                        {
                            dr["StartTime"] = session.StartTime.Value;
                        }

                        dr["ArrayOfUser"] = session.GetUserList();
                        dr["ArrayOfInvitee"] = session.GetInviteeList();

                        dr["HasAnchor"] = (session.GetAnchorFilepath() != null);

                        dr.AcceptChanges();

                    }
                }

                foreach (DataRow dr in rtable.Rows)
                {
                    string id = dr["Id"].ToString();
                    string name = dr["Name"].ToString();

                    var recommendations = RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, name, id, true);
                    recommendations.Columns.Remove("Id");
                    if (recommendations.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = recommendations;
                    }

                    dr.AcceptChanges();
                }
            }

            return rtable;
        }

        /// <summary>
        /// A reduced table with only name, creator, port and start time for the same sessions.
        /// Admin rights here come only from the first role named Admin; SubAdmin does not count,
        /// unlike in GetRunningInvitedSessionList.
        /// </summary>
        public DataTable GetMinimalInfoSessionList(string userId)
        {
            // update session list first
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // check if user is admin
                bool isUserAdmin = false;

                // Takes the user id set of the first matching role and tests whether this user is
                // in it.
                if(context.Roles.Where(r => r.Name == "Admin").Select(a => a.Users.Select(b => b.UserId)).FirstOrDefault().ToArray().Contains(userId))
                {
                    isUserAdmin = true;
                }

                foreach (MultiUserSession session in _sessions)
                {
                    if (session.Type == "RemoteExpert")
                    {
                        continue;
                    }

                    bool isUserInvited = session.IsUserInvited(userId);

                    if (!Global.FlexLicManager.CanStartSingleUserSessions)
                    {
                        continue;
                    }
                    else
                    {
                        if (session.GetUserList().Rows.Count > 0 && !Global.FlexLicManager.CanStartMultiUserSessions)
                        {
                            continue;
                        }
                    }

                    if (isUserAdmin || isUserInvited)
                    {
                        DataRow dr = rtable.Rows.Add();

                        dr["Name"] = session.Name;
                        dr["Creator"] = session.Creator;
                        dr["Port"] = session.Port;

                        if (session.StartTime.HasValue)
                        {
                            dr["StartTime"] = session.StartTime.Value;
                        }

                    }
                }
            }

            return rtable;
        }

        /// <summary>
        /// Remote expert sessions are listed only to members of the first role named RemoteExpert;
        /// Admin and SubAdmin are not included here.
        /// </summary>
        public DataTable GetMinimalInfoRemoteExpertSessionList(string userId)
        {
            // update session list first
            UpdateRunningSessionList();

            DataTable rtable = new DataTable("Sessions");

            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Creator", typeof(string));
            rtable.Columns.Add("Port", typeof(int));
            rtable.Columns.Add("StartTime", typeof(DateTime));
            
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // check if user is remotexpert
                bool isUserRemoteExpert = false;

                if(context.Roles.Where(r => r.Name == "RemoteExpert").Select(a => a.Users.Select(b => b.UserId)).FirstOrDefault().ToArray().Contains(userId))
                {
                    isUserRemoteExpert = true;
                }

                foreach (MultiUserSession session in _sessions)
                {
                    if (session.Type != "RemoteExpert")
                    {
                        continue;
                    }

                    bool isUserInvited = session.IsUserInvited(userId);

                    if (!Global.FlexLicManager.CanStartSingleUserSessions)
                    {
                        continue;
                    }
                    else
                    {
                        if (session.GetUserList().Rows.Count > 0 && !Global.FlexLicManager.CanStartMultiUserSessions)
                        {
                            continue;
                        }
                    }

                    // Inclusion depends on the role check alone; the invitation result computed
                    // above does not affect it.
                    if (isUserRemoteExpert)
                    {
                        DataRow dr = rtable.Rows.Add();

                        dr["Name"] = session.Name;
                        dr["Creator"] = session.Creator;
                        dr["Port"] = session.Port;

                        if (session.StartTime.HasValue)
                        {
                            dr["StartTime"] = session.StartTime.Value;
                        }

                    }
                }
            }

            return rtable;
        }

        /// <summary>
        /// Stops each session but leaves it in _sessions; it is only removed when a later
        /// UpdateRunningSessionList finds it not running.
        /// </summary>
        public void EndAllSessions()
        {
            int count = _sessions.Count;

            for(int i=0; i<count; i++)
            {
                _sessions[i].StopSession();
            }
        }

        /// <summary>
        /// Closes database session instances that are still open but have no running in-memory
        /// session of the same name. Each one gets EndTime set to now, and the invitations that
        /// point to its id are deleted.
        /// </summary>
        public void TidyupInstanceTable()
        {
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                MultiUserSessionInstance[] instances = context.MultiUserSessionInstances.Where(a => a.EndTime == null).ToArray();

                for(int i=0; i<instances.Length; i++)
                {
                    MultiUserSessionInstance musi = instances[i];

                    // Matching is by session name, so an open instance is left alone as long as
                    // any running session carries that name.
                    if (!_sessions.Where(a => a.Name == musi.SessionName && a.IsRunning()).Any())
                    {
                        musi.EndTime = DateTime.Now;

                        context.MultiUserSessionInvitations.RemoveRange(context.MultiUserSessionInvitations.Where(a => a.SessionInstanceId == musi.Id));

                        // Changes are saved once per closed instance, so instances handled before
                        // a failure stay saved.
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Reads MultiUserSessionPortRange as comma-separated integers and keeps only the smallest
        /// and largest. For example "20010,20000,20005" gives a start of 20000 and an end of 20010.
        /// </summary>
        void GetPortRange()
        {
            string multiUserSessionPortRange = System.Configuration.ConfigurationManager.AppSettings["MultiUserSessionPortRange"];

            if (!string.IsNullOrWhiteSpace(multiUserSessionPortRange))
            {
                string[] res = multiUserSessionPortRange.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Fewer than two entries leave both fields at -1, so the default port list is
                // used.
                if (res.Length >= 2)
                {
                    List<int> values = new List<int>();

                    int range = -1;

                    for (int i = 0; i < res.Length; i++)
                    {
                        // Entries that are not integers are skipped silently.
                        if (int.TryParse(res[i], out range))
                        {
                            values.Add(range);
                        }
                    }

                    _portRangeStart = values.Min();
                    _portRangeEnd = values.Max();
                }
            }
        }

        /// <summary>
        /// Returns candidate ports not taken by a listed session and not directly after one, in
        /// ascending order.
        /// </summary>
        int[] ReturnAvailablePorts()
        {
            int[] availablePorts = new int[] { 10421, 10422, 10423, 10424, 10425 };

            if (_portRangeStart != -1 && _portRangeEnd != -1)
            {
                // The end port is excluded: start 20000 and end 20010 give ten candidates, 20000
                // to 20009.
                int length = _portRangeEnd - _portRangeStart;

                availablePorts = new int[length];

                for(int i=0; i<length; i++)
                {
                    availablePorts[i] = _portRangeStart + i;
                }
            }

            // block additional ports per used tcp/ip port: port, port+1, ...
            int blockingRange = 1; // 0 would not block, 1 blocks one additional, 2 blocks two additional
            // Ports of every listed session count as taken, including sessions that have stopped
            // but have not yet been pruned.
            List<int> portsInUse = _sessions.Select(a => a.Port).ToList();
            for(int i=0; i < blockingRange; i++)
            {
                // For each session this adds port+1 up to port+blockingRange. With blockingRange
                // 1, a session on 20000 also blocks 20001.
                portsInUse.AddRange(_sessions.Select(a => (a.Port+i+1)));
            }

            return availablePorts.Where(a => !portsInUse.Contains(a)).ToArray();
        }

        /// <summary>
        /// Removes every session whose IsRunning is false and publishes the rest as a new list
        /// under the shared lock.
        /// </summary>
        public void UpdateRunningSessionList()
        {
            lock (_portSelectLockobject)
            {
            List<MultiUserSession> sessionsToDelete = new List<MultiUserSession>();

            foreach (MultiUserSession session in _sessions)
            {
                if(!session.IsRunning())
                {
                    sessionsToDelete.Add(session);
                }
            }

            // The survivors go into a copy, so no list is changed while it is being enumerated and
            // older references stay intact.
            List<MultiUserSession> remaining = new List<MultiUserSession>(_sessions);
            foreach(MultiUserSession session in sessionsToDelete)
            {
                remaining.Remove(session);
            }
            _sessions = remaining;
            }
        }

        /// <summary>
        /// Returns one row per invitee with an invitation to this session name that is valid now.
        /// Several invitations for the same invitee are merged into one row with the earliest
        /// ValidFrom and the latest ValidTo.
        /// </summary>
        public DataTable GetInviteesForSession(string sessionName)
        {
            DataTable rtable = new DataTable("Invitees");

            rtable.Columns.Add("Id", typeof(string));
            rtable.Columns.Add("Name", typeof(string));
            rtable.Columns.Add("Email", typeof(string));
            rtable.Columns.Add("ValidFrom", typeof(DateTime));
            rtable.Columns.Add("ValidTo", typeof(DateTime));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                DateTime timeNow = DateTime.Now;

                var query = context.MultiUserSessionInvitations
                    .Where(inv => inv.ValidFrom <= timeNow && (inv.ValidTo >= timeNow || inv.ValidTo == null) && inv.SessionName == sessionName)
                    .SelectMany(inv => context.Users.Where(u => u.Id == inv.InviteeUserId).DefaultIfEmpty(), (inv, u) => new { inv, u })
                    .OrderByDescending(x => x.inv.ValidTo)
                    .Select(x => new { x.inv, x.u.Email });

                foreach (var r in query)
                {
                    // Looks for an existing row for this invitee. A linear scan is used because
                    // the table has no primary key.
                    DataRow dr = rtable.Rows.Cast<DataRow>().Where(drx => drx["Id"] != DBNull.Value && drx["Id"].ToString() == r.inv.InviteeUserId).FirstOrDefault();

                    if (dr != null)
                    {
                        // Keeps the earliest start. For invitations from day 3 and from day 1, the
                        // row ends up with day 1.
                        if (dr["ValidFrom"] != DBNull.Value && (DateTime)dr["ValidFrom"] > r.inv.ValidFrom)
                        {
                            dr["ValidFrom"] = r.inv.ValidFrom;
                        }

                        // A row that already has DBNull ValidTo stays open-ended. An existing date
                        // is only replaced by a later date, never by a null.
                        if (dr["ValidTo"] != DBNull.Value)
                        {
                            DateTime dtPrevdt = (DateTime)dr["ValidTo"];

                            if (r.inv.ValidTo != null && dtPrevdt < r.inv.ValidTo)
                            {
                                dr["ValidTo"] = r.inv.ValidTo;
                            }
                        }
                    }
                    else
                    {
                        dr = rtable.Rows.Add();

                        dr["Id"] = r.inv.InviteeUserId;
                        dr["Name"] = r.inv.Invitee;
                        dr["Email"] = r.Email;

                        dr["ValidFrom"] = r.inv.ValidFrom;

                        if (r.inv.ValidTo != null)
                        {
                            dr["ValidTo"] = r.inv.ValidTo;
                        }
                    }
                }
            }

            return rtable;
        }

        /// <summary>
        /// Checks only whether the name is in the list. It does not refresh the list or call
        /// IsRunning, so a stopped session that has not been pruned still counts.
        /// </summary>
        public bool IsSessionRunning(string sessionName)
        {
            return _sessions.Any(a => a.Name == sessionName);
        }

        /// <summary>
        /// Queries the database by session name for an invitation that is valid now and addressed
        /// to this user or to "All", without consulting any in-memory session.
        /// </summary>
        public bool IsUserInvitedToSession(string sessionName, string userId)
        {
            bool rc = false;

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                DateTime timeNow = DateTime.Now;

                rc = context.MultiUserSessionInvitations.Where(inv => inv.ValidFrom <= timeNow && (inv.ValidTo >= timeNow || inv.ValidTo == null) && 
                                                               inv.SessionName == sessionName && (inv.InviteeUserId == userId || inv.InviteeUserId == "All"))
                                                        .Select(inv => inv.Id).Count() > 0;
            }

            return rc;
        }
        
        /// <summary>
        /// Finds the newest comment report PDF for a session under
        /// DataDir/MultiUserSessionData/Reports, optionally narrowed to a model id. Returns null if
        /// the directory is missing or no file matches the pattern.
        /// </summary>
        public string GetLatestCommentReport(string sessionName, string modelId = null)
        {
            string res = null;

            string reportDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData", "Reports");

            if (Directory.Exists(reportDir))
            {
                StringBuilder sb = new StringBuilder();

                string allowedChars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_";
                // Replaces every character other than ASCII letters, digits and underscore with
                // '_', so "Design Review#2" becomes "Design_Review_2". The model id is used as
                // given.
                foreach (char c in sessionName)
                {
                    if (allowedChars.Contains(c))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append("_");
                    }
                }

                sessionName = sb.ToString();

                // include default case without version number
                
                string[] filePaths = new string[] { };

                if (modelId == null)
                {
                    // Without a model id, the pattern also matches files that include a model id
                    // after the session name.
                    filePaths = Directory.GetFiles(reportDir, string.Format("{0}_*.pdf", sessionName));
                }
                else
                {
                    filePaths = Directory.GetFiles(reportDir, string.Format("{0}_{1}_*.pdf", sessionName, modelId));
                }

                long maxTime = 0;
                // If no file name carries the 14-digit suffix, the first file returned by the
                // search is used.
                string maxTimeFile = filePaths.FirstOrDefault();

                // Takes the 14 digits just before ".pdf" after an underscore and compares them as
                // a number.
                Regex regEx = new Regex(".*_(\\d{14})\\.pdf");

                foreach (string fp in filePaths)
                {
                    Match m = regEx.Match(fp);

                    if (m.Success)
                    {
                        long time = long.Parse(m.Groups[1].Value);

                        // The largest number wins. Between suffixes 00000000000005 and
                        // 00000000000012, the file ending in 12 is returned; on equal numbers the
                        // first one found is kept.
                        if(time > maxTime)
                        {
                            maxTime = time;
                            maxTimeFile = fp;
                        }
                    }
                }

                res = maxTimeFile;
            }

            return res;
        }

        /// <summary>
        /// Counts listed RemoteExpert sessions without refreshing the list first.
        /// </summary>
        public int GetRemoteExpertSessionCount()
        {
            return _sessions.Where(a => a.Type == "RemoteExpert").Count();
        }
    }

}
