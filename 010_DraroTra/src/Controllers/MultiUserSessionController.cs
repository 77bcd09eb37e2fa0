/*
 * Serves the server's session application version and lists multi-user sessions for the signed-in
 * user, under the MultiUserSessions prefix and the matching MultiUserSession paths. Each listing
 * endpoint first lets WebApiHelper.RedirectAnonymousUsers end the request for anonymous callers.
 * It then picks JSON when any Accept entry is exactly application/json and XML otherwise, builds a
 * DataTable from the session manager or the ApplicationDbContext, and serializes it. In GetRunning
 * and GetPrevious, a crc_only=true query value swaps the body for a SHA-1 string response of the
 * same table. Full listings write a usage log entry with the user name and row count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using System.Web.Http.Cors;
using DraroTra.Logic;
using System.Security.Principal;
using static DraroTra.Logic.MultiUserSessionManager;
using DraroTra.EFContext.Application;
using Microsoft.SqlServer.Server;
using DraroTra.EFModels.MultiUserSession;


namespace DraroTra.Controllers
{
    [RoutePrefix("MultiUserSessions")]
    public partial class MultiUserSessionController : ApiController
    {
        /// <summary>
        /// Unlike the listing endpoints, this one has no anonymous-user check, so any caller can
        /// read the version.
        /// </summary>
        [HttpGet]
        [Route("Version")]
        [Route("~/MultiUserSession/Version")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVersionOfXrServer(HttpRequestMessage request)
        {
            string versionNumber = MultiUserSession.GetSessionApplicationVersion();
            HttpResponseMessage response = null;
            // A null, empty or whitespace version gives a bare 404; otherwise the version is the
            // whole body, sent as UTF-8 text with StringContent's default text/plain media type.
            if (string.IsNullOrWhiteSpace(versionNumber))
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(versionNumber, Encoding.UTF8);
            }

            return response;
        }

        [HttpGet]
        [Route("GetRunning")]
        [Route("~/MultiUserSession/GetRunning")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetSessions(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check if the user is anonymous and redirect if necessary
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response; // Return the redirect response if user is anonymous
            }

            string mediaTypeDesired = "application/xml";
            //Check if requester is requesting with specific content type
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    mediaTypeDesired = "application/json";
                }
            }

            // The two branches differ in data as well as format: JSON takes
            // GetRunningInvitedSessionList, while XML takes GetMinimalInfoSessionList.
            if (mediaTypeDesired.Contains("application/json"))
            {
                var dt = Global.MultiUserSessionManager.GetRunningInvitedSessionList(User.Identity.GetUserId());
                // The table name is set before both the hash and the JSON serialization use the
                // table.
                dt.TableName = "ArrayOfSession";

                // The crc_only key is matched case-sensitively, and a missing key becomes "false".
                // bool.TryParse accepts "true" in any letter case, but a value such as "1" fails
                // to parse and is treated as false.
                var searchTerm = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
                bool wantCRCOnly = false;
                if (searchTerm == null) searchTerm = "false";
                if (bool.TryParse(searchTerm, out wantCRCOnly) && wantCRCOnly)
                {
                    // The hash path returns before the usage log call, so CRC-only requests are
                    // never logged.
                    response = WebApiHelper.DataTableToSha1StringResponse(dt);
                    return response;
                }

                response = WebApiHelper.DataTableToJsonResponse(dt, false);
                string userLogText = string.Format("{0} asked for running sessions, returned {1}", User.Identity.GetUserName(), dt.Rows.Count);
                UsageLogHelper.AddUsageLogEntry("Session", "GetRunning", true, 1, User.Identity.GetUserId(), userLogText);
            }
            else
            {
                var dt = Global.MultiUserSessionManager.GetMinimalInfoSessionList(User.Identity.GetUserId());
                dt.TableName = "ArrayOfSessionData";

                var searchTerm = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
                bool wantCRCOnly = false;
                if (searchTerm == null) searchTerm = "false";
                if (bool.TryParse(searchTerm, out wantCRCOnly) && wantCRCOnly)
                {
                    response = WebApiHelper.DataTableToSha1StringResponse(dt);
                    return response;
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
                // The table is turned into a flat XML document with "SessionData" passed as the
                // row name, then written to a UTF-8 string and sent as application/xml.
                string responseText = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsFlatXmlDocument(dt, "SessionData"), Encoding.UTF8);
                response.Content = new StringContent(responseText, Encoding.UTF8, "application/xml");

                string userLogText = string.Format("{0} asked for running sessions, returned {1}", User.Identity.GetUserName(), dt.Rows.Count);
                UsageLogHelper.AddUsageLogEntry("Session", "GetRunning", true, 1, User.Identity.GetUserId(), userLogText);
            }
            return response;
        }

        [HttpGet]
        [Route("GetPrevious")]
        [Route("~/MultiUserSession/GetPrevious")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetPreviousSessions(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check if the user is anonymous and redirect if necessary
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response; // Return the redirect response if user is anonymous
            }

            string mediaTypeDesired = "application/xml";
            //Check if requester is requesting with specific content type
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    mediaTypeDesired = "application/json";
                }
            }

            // By default, names come from both commented and saved sessions. withcommentsonly=true
            // turns off saves, savedonly=true turns off comments, and all=true turns off both and
            // reads every instance instead. Keys and values are lower-cased before comparing. For
            // example, withcommentsonly=true&savedonly=true clears both sources without setting
            // getAll, so the result is empty.
            bool getWithComments = true;
            bool getSaved = true;
            bool getAll = false;
            bool getInfo = false;
            bool getUsedNames = false;
            // The pairs are materialized once because they are scanned for five separate flags.
            var queryPairs = request.GetQueryNameValuePairs().ToArray();
            if (queryPairs.Any(a => (a.Key.ToLower() == "withcommentsonly" && a.Value.ToLower() == "true")))
            {
                getSaved = false;
            }
            if (queryPairs.Any(a => (a.Key.ToLower() == "savedonly" && a.Value.ToLower() == "true")))
            {
                getWithComments = false;
            }
            if (queryPairs.Any(a => (a.Key.ToLower() == "all" && a.Value.ToLower() == "true")))
            {
                getWithComments = false;
                getSaved = false;
                getAll = true;
            }
            if (queryPairs.Any(a => (a.Key.ToLower() == "getinfo" && a.Value.ToLower() == "true")))
            {
                getInfo = true;
            }
            if (queryPairs.Any(a => (a.Key.ToLower() == "usednames" && a.Value.ToLower() == "true")))
            {
                getUsedNames = true;
            }

            // The table starts with only Name; the info branch adds its extra columns below.
            DataTable dt = new DataTable("SessionData");
            dt.Columns.Add("Name", typeof(string));
            MultiUserSessionManager mms = new MultiUserSessionManager();
            string userId = User.Identity.GetUserId();
            // Admin and SubAdmin users see every session, while others only see sessions that
            // IsUserInvitedToSession confirms for their user id.
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            // The name-only path runs unless getinfo=true. usednames=true forces it even when
            // getinfo is set.
            if (!getInfo || getUsedNames)
            {
                using (var context = new ApplicationDbContext())
                {
                    List<string> results = new List<string>();
                    if (getAll)
                    {
                        // With getAll, names come from every instance row. Otherwise comment and
                        // save names are merged, and the later Distinct removes a name found in
                        // both sources.
                        results.AddRange(context.MultiUserSessionInstances.Select(a => a.SessionName).Distinct());
                    }
                    else
                    {
                        if (getWithComments)
                        {
                            results.AddRange(context.MultiUserSessionComments.Select(a => a.SessionName).Distinct());
                        }
                        if (getSaved)
                        {
                            results.AddRange(context.MultiUserSessionSaves.Select(a => a.SessionName).Distinct());
                        }
                        results = results.Distinct().ToList();
                    }
                    foreach (string sessionName in results)
                    {
                        // With usednames, the invitation check is bypassed, so every name from the
                        // chosen sources is listed whatever the caller's role.
                        if(isAdmin || getUsedNames || mms.IsUserInvitedToSession(sessionName, userId))
                        {
                            DataRow dr = dt.Rows.Add();
                            dr["Name"] = sessionName;
                        }
                    }
                    dt.TableName = "ArrayOfSessionData";
                }
            }
            else
            {
                // ArrayOfInvitee is typed as DataTable, so each row carries a nested invitee
                // table.
                dt.Columns.Add("LastCreator", typeof(string));
                dt.Columns.Add("LastStartTime", typeof(DateTime));
                dt.Columns.Add("LastEndTime", typeof(DateTime));
                dt.Columns.Add("ArrayOfInvitee", typeof(DataTable));
                dt.Columns.Add("IsRunning", typeof(bool));
                dt.Columns.Add("CommentCount", typeof(int));
                dt.Columns.Add("CanDownloadComments", typeof(bool));
                dt.Columns.Add("SavedModelName", typeof(string));
                dt.Columns.Add("SavedModelId", typeof(string));
                dt.Columns.Add("SavedExperienceName", typeof(string));
                dt.Columns.Add("SavedExperienceData", typeof(string));
                using (var context = new ApplicationDbContext())
                {
                    if (getAll)
                    {
                        // Instances are grouped by session name, and the one with the latest
                        // StartTime stands for that session's last run.
                        var instances = context.MultiUserSessionInstances.GroupBy(g => g.SessionName);
                        foreach (var instanceGroup in instances)
                        {
                            if (isAdmin || mms.IsUserInvitedToSession(instanceGroup.Key, userId))
                            {
                                var session = instanceGroup.OrderByDescending(a => a.StartTime).FirstOrDefault();
                                if (session != null)
                                {
                                    DataRow dr = dt.Rows.Add();
                                    dr["Name"] = session.SessionName;
                                    dr["LastCreator"] = session.CreatorName;
                                    dr["LastStartTime"] = session.StartTime;
                                    // LastEndTime stays DBNull when the newest instance has no end
                                    // time.
                                    if (session.EndTime.HasValue)
                                        dr["LastEndTime"] = session.EndTime;
                                    // ArrayOfInvitee and IsRunning are placeholders here; the
                                    // enrichment loop below overwrites both for every row.
                                    dr["ArrayOfInvitee"] = DBNull.Value;
                                    dr["IsRunning"] = Global.MultiUserSessionManager.IsSessionRunning(session.SessionName);
                                }
                            }
                        }
                    }
                    else
                    {
                        List<string> sessionNames = new List<string>();
                        if (getWithComments)
                        {
                            sessionNames.AddRange(context.MultiUserSessionComments.Select(a => a.SessionName).Distinct());
                        }
                        if (getSaved)
                        {
                            sessionNames.AddRange(context.MultiUserSessionSaves.Select(a => a.SessionName).Distinct());
                        }
                        sessionNames = sessionNames.Distinct().ToList();
                        foreach (string name in sessionNames)
                        {
                            if (isAdmin || mms.IsUserInvitedToSession(name, userId))
                            {
                                var session = context.MultiUserSessionInstances.Where(a => a.SessionName == name).OrderByDescending(a => a.StartTime).FirstOrDefault();
                                // A name that appears in comments or saves but has no instance row
                                // is dropped, because a row is only added when an instance exists.
                                if (session != null)
                                {
                                    DataRow dr = dt.Rows.Add();
                                    dr["Name"] = session.SessionName;
                                    dr["LastCreator"] = session.CreatorName;
                                    dr["LastStartTime"] = session.StartTime;
                                    if (session.EndTime.HasValue)
                                        dr["LastEndTime"] = session.EndTime;
                                    dr["ArrayOfInvitee"] = DBNull.Value;
                                    dr["IsRunning"] = Global.MultiUserSessionManager.IsSessionRunning(session.SessionName);
                                }
                            }
                        }
                    }
                    // The second pass fills the per-session details for each row: invitees,
                    // running state, comment count, and whether a comment report exists. It also
                    // fills the newest save's fields. Each row issues its own queries, so the cost
                    // grows with the number of rows.
                    var sessionManager = new MultiUserSessionManager();
                    foreach (DataRow dr in dt.Rows)
                    {
                        string name = dr["Name"].ToString();
                        dr["ArrayOfInvitee"] = sessionManager.GetInviteesForSession(name);
                        dr["IsRunning"] = sessionManager.IsSessionRunning(name);
                        dr["CommentCount"] = context.MultiUserSessionComments.Where(a => a.SessionName == name).Count();
                        dr["CanDownloadComments"] = sessionManager.GetLatestCommentReport(name) != null;
                        // Only the most recent save by SaveDateTime is used, and its blank fields
                        // leave their columns as DBNull.
                        MultiUserSessionSave saveSession = context.MultiUserSessionSaves.Where(a => a.SessionName == name).OrderByDescending(a => a.SaveDateTime).FirstOrDefault();
                        if(saveSession != null)
                        {
                            if (!String.IsNullOrWhiteSpace(saveSession.ModelName))
                            {
                                dr["SavedModelName"] = saveSession.ModelName;
                            }
                            if (!String.IsNullOrWhiteSpace(saveSession.ModelId))
                            {
                                dr["SavedModelId"] = saveSession.ModelId;
                            }
                            if (!String.IsNullOrWhiteSpace(saveSession.ExperienceName))
                            {
                                dr["SavedExperienceName"] = saveSession.ExperienceName;
                            }
                            if (!String.IsNullOrWhiteSpace(saveSession.ExperienceData))
                            {
                                dr["SavedExperienceData"] = saveSession.ExperienceData;
                            }
                        }
                    }
                    // The sort is applied through the default view, and ToTable builds a new
                    // sorted table that replaces dt. Rows without a LastStartTime cannot occur
                    // here, since both branches set it.
                    DataView dataView = dt.DefaultView;
                    dataView.Sort = "LastStartTime Desc";
                    dt = dataView.ToTable();
                }
                // The table name is set on the sorted copy that is then serialized or hashed.
                dt.TableName = "ArrayOfSessionData";
            }

            // The CRC check comes after the whole table is built, so the info queries still run.
            // Like in GetRunning, the key is case-sensitive, a missing key means false, and this
            // path skips the usage log.
            string searchTerm = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            bool wantCRCOnly = false;
            if (searchTerm == null) searchTerm = "false";
            if (bool.TryParse(searchTerm, out wantCRCOnly) && wantCRCOnly)
            {
                response = WebApiHelper.DataTableToSha1StringResponse(dt);
                return response;
            }

            if (mediaTypeDesired.Contains("application/json"))
            {
                // Unlike the XML path, JSON here is built with JsonHelper directly rather than
                // WebApiHelper.DataTableToJsonResponse.
                string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {
                string responseText = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsFlatXmlDocument(dt, "SessionData"), Encoding.UTF8);
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(responseText, Encoding.UTF8, "application/xml");
            }
            // The log records the final flag values rather than the raw query. For example,
            // all=true logs getWithComments=False,getSaved=False,getAll=True.
            string logText = string.Format("getWithComments={0},getSaved={1},getAll={2},getInfo={3},getUsedNames={4}", getWithComments, getSaved, getAll, getInfo, getUsedNames);
            string userLogText = string.Format("{0} asked for previous sessions, returned {1}. {2}", User.Identity.GetUserName(), dt.Rows.Count, logText);
            UsageLogHelper.AddUsageLogEntry("Session", "GetPrevious", true, 1, User.Identity.GetUserId(), userLogText);
            return response;
        }

        [HttpGet]
        [Route("")]
        [Route("~/MultiUserSession")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetInvitedSessions(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check if the user is anonymous and redirect if necessary
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response; // Return the redirect response if user is anonymous
            }

            string mediaTypeDesired = "application/xml";
            //Check if requester is requesting with specific content type
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    mediaTypeDesired = "application/json";
                }
            }
            // This endpoint has no crc_only option, and it logs the request before the response is
            // serialized.
            var dt = Global.MultiUserSessionManager.GetInvitedSessionList(User.Identity.GetUserId());
            dt.TableName = "ArrayOfSession";
            string userLogText = string.Format("{0} asked for invited sessions, returned {1}", User.Identity.GetUserName(), dt.Rows.Count);
            UsageLogHelper.AddUsageLogEntry("Session", "GetInvited", true, 1, User.Identity.GetUserId(), userLogText);
            if (mediaTypeDesired.Contains("application/json"))
            {
                // Both format helpers get extra arguments beyond those used in GetRunning, and XML
                // rows are named "Session" instead of "SessionData".
                response = WebApiHelper.DataTableToJsonResponse(dt, false, 0, true);
            }
            else
            {
                response = WebApiHelper.DataTableToXmlResponse(dt, "Session", true);
            }
            return response;
        }
    }
}
