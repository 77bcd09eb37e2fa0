/*
 * Serves HTTP endpoints for multi-user sessions: listing running remote-expert sessions, deleting
 * stored records of earlier sessions, downloading an XML info file for a saved session, and
 * creating or joining a running session. Each action first passes the caller through
 * WebApiHelper.RedirectAnonymousUsers and returns its response at once if one is produced. Running
 * sessions are read from and started through the shared Global.MultiUserSessionManager. Stored
 * saves, instances, comments and invitations are read and written through a fresh
 * ApplicationDbContext per request. Outcomes are recorded with UsageLogHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;

using Microsoft.AspNet.Identity;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Logic;
using DraroTra.Models;


namespace DraroTra.Controllers
{
    /// <summary>
    /// Controller for multi-user sessions
    /// </summary>
    public partial class MultiUserSessionController : ApiController
    {
        /// <summary>
        /// gets all running remote expert sessions
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("GetRunningRemoteExpert")]
        [Route("~/MultiUserSession/GetRunningRemoteExpert")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetRemoteExpertSessions(HttpRequestMessage request)
        {
            // The anonymous-user check must come first because later steps read the caller's user
            // id from User.Identity.
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }
            // XML is the default format. JSON is chosen only when some Accept entry's media type
            // is exactly "application/json", so a wildcard or a missing Accept header gets XML.
            string acceptType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }


            if (acceptType.Contains("application/json"))
            {
                // The JSON branch asks the manager for the full running remote-expert list for
                // this user. The XML branch below asks for the minimal-info list instead, so the
                // two formats can carry different columns.
                DataTable dt = Global.MultiUserSessionManager.GetRunningRemoteExpertSessionList(User.Identity.GetUserId());
                // The table name is set before serialization, which suggests it is used as the
                // collection name in the output.
                dt.TableName = "ArrayOfSession";
                // Reads the "crc_only" query parameter. The key match is case-sensitive and only
                // the first value is used, so "?crc_only=true&crc_only=false" counts as true.
                string crcOnlyString = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
                bool crcOnly = false;
                if (crcOnlyString == null)
                {
                    crcOnlyString = "false";
                }
                // bool.TryParse ignores case, so "true" or "True" returns only the SHA-1 string of
                // the table. A value such as "yes" or "1" fails to parse and falls through to the
                // full body. This checksum path returns before any usage log entry is written.
                if (bool.TryParse(crcOnlyString, out crcOnly) && crcOnly)
                {
                    response = WebApiHelper.DataTableToSha1StringResponse(dt);
                    return response;
                }

                // Builds the full JSON body from the table. The meaning of the extra arguments
                // lies in WebApiHelper.
                response = WebApiHelper.DataTableToJsonResponse(dt, false, 0, true);
                // The log records how many rows were returned. For example, three running sessions
                // log "... returned 3".
                string logEntry = string.Format("{0} asked for running sessions, returned {1}", User.Identity.GetUserName(), dt.Rows.Count);
                UsageLogHelper.AddUsageLogEntry("Session", "GetRunning", true, 1, User.Identity.GetUserId(), logEntry);


            }
            else
            {
                DataTable dt = Global.MultiUserSessionManager.GetMinimalInfoRemoteExpertSessionList(User.Identity.GetUserId());
                dt.TableName = "ArrayOfSessionData";
                // Handles crc_only the same way as the JSON branch. The checksum is computed over
                // the minimal-info table, so it differs from the JSON branch's checksum for the
                // same sessions.
                string crcOnlyString = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
                bool crcOnly = false;
                if (crcOnlyString == null)
                {
                    crcOnlyString = "false";
                }
                if (bool.TryParse(crcOnlyString, out crcOnly) && crcOnly)
                {
                    response = WebApiHelper.DataTableToSha1StringResponse(dt);
                    return response;
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
                // Serializes the table as flat XML with one "SessionData" element per row, written
                // to a UTF-8 string.
                string xmlString = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsFlatXmlDocument(dt, "SessionData"), Encoding.UTF8);
                response.Content = new StringContent(xmlString, System.Text.Encoding.UTF8, "application/xml");

                string logEntry = string.Format("{0} asked for running sessions, returned {1}", User.Identity.GetUserName(), dt.Rows.Count);
                UsageLogHelper.AddUsageLogEntry("Session", "GetRunning", true, 1, User.Identity.GetUserId(), logEntry);
            }
            
        

            return response;
        }

        /// <summary>
        /// Deletes all previous sessions with the names provided in the 'SessionName' values of the request body; sessions with comments are kept.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpDelete]
        [Route("")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeletePreviousSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Deletion is limited to signed-in users who hold the Admin or SubAdmin role. Each
            // role check returns its own redirect response.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin");
            if (response != null)
            {
                return response;
            }

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header gives an empty string, so neither parser below runs
            // and nvc stays null.
            string contentTypeString = contentType?.MediaType != null ? contentType.MediaType : "";

            NameValueCollection nvc = null;
            // Form-encoded bodies are checked before JSON. Any other content type leaves nvc null.
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentTypeString == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Every "SessionName" value in the body is collected, so one request can delete
            // several sessions.
            string[] names = WebApiHelper.GetValuesFromNvc(nvc, "SessionName");

            // Duplicate names are removed, so the same session is neither counted nor processed
            // twice.
            names = names.Distinct().ToArray();
            string user = User.Identity.GetUserId();

            int deleteCount = 0;
            int deleteSkipped = 0;
            using (ApplicationDbContext applicationDbContext = new ApplicationDbContext())
            {
                foreach (string sessionName in names)
                {
                    int instancesDeleted = 0;
                    // A session that has any stored comment is skipped as a whole: its saves and
                    // instances are left untouched and it counts only toward deleteSkipped.
                    if (applicationDbContext.MultiUserSessionComments.Where(a => a.SessionName == sessionName).Any())
                    {
                        deleteSkipped++;
                    }
                    else
                    {
                        // Saves are matched with ==, while instances below are matched with
                        // string.Compare. Both remove every row whose SessionName equals the
                        // requested name.
                        List<MultiUserSessionSave> saves = applicationDbContext.MultiUserSessionSaves.Where(a => a.SessionName == sessionName).ToList();
                        applicationDbContext.MultiUserSessionSaves.RemoveRange(saves);

                        List<MultiUserSessionInstance> instances = applicationDbContext.MultiUserSessionInstances.Where(a => string.Compare(a.SessionName, sessionName) == 0).ToList();
                        instancesDeleted = instances.Count();
                        applicationDbContext.MultiUserSessionInstances.RemoveRange(instances);

                        // The log entry is written before SaveChanges. If saving fails, the log
                        // already claims the deletion.
                        UsageLogHelper.AddUsageLogEntry("Sessions", "DeletePrevious", true, 2, user, string.Format("Deleted {0} session instances for {1}", instancesDeleted, sessionName));

                        // SaveChanges runs once per session name, not once at the end. Sessions
                        // processed before a failing one stay deleted.
                        applicationDbContext.SaveChanges();
                        // deleteCount counts session names, not rows. A name with no saves and no
                        // instances still increments it.
                        deleteCount++;
                    }
                }
            }

                // Reports counts as plain text. For example, names A, B and C with only B
                // commented give "Deleted 2 previous sessions." followed by a line saying 1 was
                // not deleted.
                string returnString = string.Format("Deleted {0} previous sessions.", deleteCount);
                if (deleteSkipped > 0)
                {
                    returnString += string.Format("\nDidn't delete {0} previous session(s) since they have comments.", deleteSkipped);
                }

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(returnString, System.Text.Encoding.UTF8);

            return response;
        }
      

        /// <summary>
        /// downloads a session file containing a link to the saved models and experiences directory.
        /// </summary>
        /// <param name="sessionName"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("DownloadSessionInfo/{sessionName}")]
        [Route("~/MultiUserSession/DownloadSessionInfo/{sessionName}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DownloadSessionInfo(string sessionName, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }

            // The XML document is built with a "Session" root. Children are added only when the
            // caller is allowed access. Otherwise the root-only document is still returned as a
            // file further down.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement root = xmlDocument.CreateElement("Session");
            xmlDocument.AppendChild(root);

            // A new manager instance is created here for the invitation lookup, not the shared
            // Global one used by the other actions.
            MultiUserSessionManager muManager = new MultiUserSessionManager();

            string user = User.Identity.GetUserId();
            // Admins and SubAdmins may download info for any session. Other users must be invited
            // to the named session, as decided by IsUserInvitedToSession.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin") || muManager.IsUserInvitedToSession(sessionName, user))
            {
                // Combines the scheme, host and port of the request with the application's virtual
                // root. This becomes the "Server" element and the base for the download URLs
                // below.
                string serverLinkAndDir = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                XmlHelper.CreateAndAddChildElement(xmlDocument, root, "Server", serverLinkAndDir);
                XmlHelper.CreateAndAddChildElement(xmlDocument, root, "Name", sessionName);

                using (ApplicationDbContext applicationDbContext = new ApplicationDbContext())
                {
                    // Only the most recent save by SaveDateTime is used when a session has been
                    // saved several times.
                    MultiUserSessionSave save = applicationDbContext.MultiUserSessionSaves.Where(a => a.SessionName == sessionName).OrderByDescending(a => a.SaveDateTime).FirstOrDefault();
                    if (save != null)
                    {
                        // Each saved field is written only when it has non-whitespace text, so
                        // clients must treat every Saved* element as optional.
                        if (!string.IsNullOrWhiteSpace(save.ModelName))
                        {
                            XmlHelper.CreateAndAddChildElement(xmlDocument, root, "SavedModelName", save.ModelName);
                        }
                        if (!string.IsNullOrWhiteSpace(save.ModelId))
                        {
                            XmlHelper.CreateAndAddChildElement(xmlDocument, root, "SavedModelId", save.ModelId);
                        }
                        if (!string.IsNullOrWhiteSpace(save.ExperienceName))
                        {
                            XmlHelper.CreateAndAddChildElement(xmlDocument, root, "SavedExperienceName", save.ExperienceName);
                        }
                        if (!string.IsNullOrWhiteSpace(save.ExperienceData))
                        {
                            XmlHelper.CreateAndAddChildElement(xmlDocument, root, "SavedExperienceData", save.ExperienceData);
                        }
                        // The model download URL needs a ModelId. The experience URL additionally
                        // needs an ExperienceName, and its path is built from both as models-id
                        // then experience-name.
                        if (!string.IsNullOrWhiteSpace(save.ModelId))
                        {
                            string downloadModelUrl = serverLinkAndDir + "/models/" + save.ModelId;
                            XmlHelper.CreateAndAddChildElement(xmlDocument, root, "DownloadModelUrl", downloadModelUrl);
                            if (!string.IsNullOrWhiteSpace(save.ExperienceName))
                            {
                                string experienceUrl = serverLinkAndDir + "/experiences/" + save.ModelId + "/" + save.ExperienceName;
                                XmlHelper.CreateAndAddChildElement(xmlDocument, root, "DownloadExperienceUrl", experienceUrl);
                            }
                        }
                    }
                    else
                    {
                        // An allowed caller asking for a session with no saves gets 404, not an
                        // empty file.
                        response = new HttpResponseMessage(HttpStatusCode.NotFound);
                        return response;
                    }
                }
            }

            string responseString = XmlHelper.WriteXmlToString(xmlDocument, Encoding.UTF8);
            // The file name is the session name followed by a timestamp and the ".drsession"
            // extension.
            string sessionFileName = sessionName + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ") + ".drsession";


            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(responseString, System.Text.Encoding.UTF8, "application/xml");
            // The Content-Type set by StringContent is replaced with application/octet-stream.
            // Together with the attachment disposition, this makes clients save the XML as a file.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = sessionFileName
            };

            // The log is written for every response that reaches this point, including the
            // root-only document given to uninvited callers.
            string logEntry = string.Format("User {0} downloaded saved session info file for {1}.", User.Identity.GetUserId(), sessionName);
            UsageLogHelper.AddUsageLogEntry("MultiUserSessionInfo", "Download", true, 1, User.Identity.GetUserId(), logEntry);

            return response;
        }

        /// <summary>
        /// Creates a new session or joins an existing session
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Start")]
        [Route("~/MultiUserSession/Start")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage CreateSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }
            // The body is parsed the same way as in DeletePreviousSession: form data first, then
            // JSON, otherwise no values.
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string contentTypeString = contentType?.MediaType != null ? contentType.MediaType : "";

            NameValueCollection fdc = null;
            if (request.Content.IsFormData())
            {
                fdc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentTypeString == "application/json")
            {
                fdc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Name, Creator and Type take only their first value. Creator is a name supplied by
            // the client, while userId comes from the authenticated identity.
            string sessionName = WebApiHelper.GetValuesFromNvc(fdc, "Name").FirstOrDefault();
            string creatorUserName = WebApiHelper.GetValuesFromNvc(fdc, "Creator").FirstOrDefault();
            string type = WebApiHelper.GetValuesFromNvc(fdc, "Type").FirstOrDefault();
            string userId = User.Identity.GetUserId();
            // -1 marks that no port has been assigned. NewSession may set it through ref, and a
            // joined session copies its port. The value is still -1 at the end only when nothing
            // was started.
            int port = -1;

            string inviteAllString = WebApiHelper.GetValuesFromNvc(fdc, "InviteAll").FirstOrDefault();
            bool inviteAll = false;
            // InviteAll accepts the HTML checkbox value "on" as well as any string bool.TryParse
            // accepts. Anything else leaves it false.
            if (inviteAllString == "on")
            {
                inviteAll = true;
            }
            else
            {
                bool.TryParse(inviteAllString, out inviteAll);
            }


            // Kept as a List so that user ids resolved from invitee e-mails can be appended later.
            List<string> inviteeUserId = WebApiHelper.GetValuesFromNvc(fdc, "InviteeUserId").ToList();
            string[] inviteeEmail = WebApiHelper.GetValuesFromNvc(fdc, "InviteeEmail").ToArray();
            string validToString = WebApiHelper.GetValuesFromNvc(fdc, "ValidTo").FirstOrDefault();
            DateTime? validTo = null;
            DateTime validToDateTime = DateTime.Now.AddYears(10);
            // validTo stays null when ValidTo is missing or cannot be parsed. A null ValidTo is
            // treated as having no end in the invitation query below.
            if (DateTime.TryParse(validToString, out validToDateTime))
            {
                validTo = validToDateTime;
            }

            if (!string.IsNullOrWhiteSpace(sessionName))
            {
                bool userIsInvited = true;

                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    // The invitation check applies only when stored instances already exist under
                    // this name. An unknown name may be started by anyone signed in, subject to
                    // the license check.
                    if (db.MultiUserSessionInstances.Where(a => a.SessionName == sessionName).Any())
                    {
                        //only test for invited if it's an existing session
                        DateTime timeNow = DateTime.Now;
                        // An invitation counts when it has started, has not ended or has no end,
                        // and names either this user or the "All" wildcard.
                        if (!db.MultiUserSessionInvitations.Where(inv => inv.SessionName == sessionName && inv.ValidFrom <= timeNow && (inv.ValidTo >= timeNow || inv.ValidTo == null) &&
                    (inv.InviteeUserId == userId || inv.InviteeUserId == "All")).Any())
                        {
                            userIsInvited = false;
                        }

                    }
                }

                if (!userIsInvited)
                {
                    string logMessage = string.Format("User is not invited to session. SessionName={0} Creator={1} port={2}", sessionName, creatorUserName, port);
                    // The refusal is logged without a user id and answered with 403.
                    UsageLogHelper.AddUsageLogEntry("Sessions", "CreateFailed", false, 2, null, logMessage);
                    response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return response;
                }
            }

            if (string.IsNullOrWhiteSpace(sessionName))
            {
                // When no name is given, a timestamp with seven fractional digits and the UTC
                // offset becomes the name, so each unnamed start creates a distinct session.
                sessionName = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            }
            // The running list is refreshed before lookup so GetSession sees sessions started or
            // ended since the last update.
            Global.MultiUserSessionManager.UpdateRunningSessionList();
            bool existing = false;
            MultiUserSession session = Global.MultiUserSessionManager.GetSession(sessionName);
            bool started = false;

            if (session == null)
            {
                // Starting a new session requires the single-user license feature. Without it, the
                // request gets 403 before anything is started.
                if (!Global.FlexLicManager.CanStartSingleUserSessions)
                {
                    UsageLogHelper.AddUsageLogEntry("Sessions", "CreateFailed", false, 2, null, string.Format("FlexLm license feature is required to start sessions"));
                    response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return response;
                }

                // NewSession reports success and may assign the port through ref. The session is
                // then fetched again so its InstanceId and Name can be used for invitations.
                started = Global.MultiUserSessionManager.NewSession(sessionName, creatorUserName, type, ref port, userId);
                session = Global.MultiUserSessionManager.GetSession(sessionName);
            }
            else
            {
                // Joining a session that already has at least one user requires the multi-user
                // license feature. Joining an empty running session does not.
                if (session.GetUserList().Rows.Count > 0 && ! Global.FlexLicManager.CanStartMultiUserSessions)
                {
                    UsageLogHelper.AddUsageLogEntry("Sessions", "CreateFailed", false, 2, null, string.Format("FlexLm license feature is required for multiple users to join a session"));
                    response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return response;
                }
                existing = true;
                started = true;
                // Joining reuses the running session's port and creates no new invitations.
                port = session.Port;
            }


            // Success needs both a started session and an assigned port. A new session whose
            // NewSession call left the port at -1 falls to the 404 branch.
            if (started && port != -1)
            {
                if (existing)
                {
                    string logMessage = string.Format("SessionName={0} Creator={1} port={2}", sessionName, creatorUserName, port);
                    // A join produces two log entries: "AlreadyExists" here and "Joined" below.
                    UsageLogHelper.AddUsageLogEntry("Sessions", "AlreadyExists", false, 2, null, logMessage);

                }

                if (!existing)
                {
                    using (ApplicationDbContext db = new ApplicationDbContext())
                    {
                        DateTime dateTime = DateTime.Now;
                        // The first invitation covers the creator. With InviteAll it becomes the
                        // "All" wildcard instead, which the existing-session check above accepts
                        // for every user.
                        MultiUserSessionInvitation invitation = new MultiUserSessionInvitation()
                        {
                            Id = Guid.NewGuid().ToString(),
                            DateTime = dateTime,

                            Invitee = inviteAll ? "All" : creatorUserName,
                            InviteeUserId = inviteAll ? "All" : userId,

                            Invitor = creatorUserName,
                            InvitorUserId = userId,

                            SessionInstanceId = session.InstanceId,
                            SessionName = session.Name,
                            ValidFrom = dateTime,
                            ValidTo = validTo,
                        };
                        db.MultiUserSessionInvitations.Add(invitation);
                        // The creator's invitation is saved before the listed invitees are
                        // processed, so it persists even if a later step fails.
                        db.SaveChanges();

                        // With InviteAll, the listed invitee ids and e-mails are ignored because
                        // the wildcard already admits everyone.
                        if (!inviteAll)
                        {
                            foreach (string email in inviteeEmail)
                            {
                                // Each e-mail is resolved to a user id by exact comparison.
                                // Unknown addresses are skipped without error.
                                string id = db.Users.Where(a => string.Compare(a.Email, email) == 0).Select(a => a.Id).FirstOrDefault();
                                if (id != null)
                                {
                                    inviteeUserId.Add(id);
                                }
                            }

                            // Distinct removes users given both by id and by e-mail, so each gets
                            // one invitation. If the creator appears in the list, a second
                            // invitation for the creator is still added.
                            inviteeUserId = inviteeUserId.Distinct().ToList();

                            foreach (string id in inviteeUserId)
                            {
                                // The invitee's display name comes from the profile's ContactName
                                // and is null when no profile matches. The invitation is still
                                // created.
                                string inviteeName = db.UserProfiles.Where(a => a.Id == id).Select(a => a.ContactName).FirstOrDefault();

                                MultiUserSessionInvitation sessionInvitation = new MultiUserSessionInvitation()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    DateTime = dateTime,

                                    Invitee = inviteeName,
                                    InviteeUserId = id,

                                    Invitor = creatorUserName,
                                    InvitorUserId = userId,

                                    SessionInstanceId = session.InstanceId,
                                    SessionName = session.Name,
                                    ValidFrom = dateTime,
                                    ValidTo = validTo,
                                };
                                db.MultiUserSessionInvitations.Add(sessionInvitation);
                                db.SaveChanges();
                            }
                        }
                    }


                    string logMessage = string.Format("SessionName={0} Creator={1} port={2}", sessionName, creatorUserName, port);
                    UsageLogHelper.AddUsageLogEntry("Sessions", "Created", false, 2, null, logMessage);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    // The response body is only the port number as plain text, for example "5000",
                    // which the client uses to connect.
                    response.Content = new StringContent(port.ToString(), System.Text.Encoding.UTF8);
                }
                else
                {
                    string logMessage = string.Format("SessionName={0} Creator={1} port={2}, Joined running session", sessionName, creatorUserName, port);
                    UsageLogHelper.AddUsageLogEntry("Sessions", "Joined", false, 2, null, logMessage);
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(port.ToString(), System.Text.Encoding.UTF8);
                }
            }
            else
            {
                string logMessage = string.Format("SessionName={0} Creator={1} port={2}", sessionName, creatorUserName, port);
                UsageLogHelper.AddUsageLogEntry("Sessions", "CreateFailed", false, 2, null, logMessage);
                // A failed start is logged with the port value, which is -1 when none was
                // assigned, and answered with 404.
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return response;
        }

    }
}
