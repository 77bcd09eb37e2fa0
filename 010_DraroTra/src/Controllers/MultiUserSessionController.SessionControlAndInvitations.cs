/*
 * Provides Web API actions that let signed-in users get the port of a running shared session, stop
 * that session, record or delete saved session states, and create or delete session invitations.
 * Each action first turns away anonymous callers through WebApiHelper, then reads its fields from
 * either form data or a JSON body into a name/value collection. Running sessions are found through
 * the global session manager, and access is granted by admin roles, by being the session's
 * creator, or by being on its invitation list. Saves and invitations are stored as rows through a
 * per-request ApplicationDbContext, and outcomes go to the usage log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Azure.Storage.Blobs.Models;
using CsvHelper.Configuration;
using Microsoft.AspNet.Identity;
using NodaTime;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.EFModels.ServerSideState;
using DraroTra.EFModels.Statistics;
using DraroTra.EFModels.Usage;
using DraroTra.EFModels.UserSession;
using DraroTra.Logic;
using DraroTra.Models;
using TvpClientApi_NetStandard2;
using TvpClientApi_NetStandard2.Models;
using DraroTra.Logic.MinoTia;
using System.Data.SQLite;
using System.Data;
using DraroTra.EFModels.RemoteGraphics;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {

        /// ------------------------------------------------------
        /// <summary>
        /// If a session is running on this VE's machine, 
        /// then tell the caller what the port is for that session
        /// </summary>
        /// <param name="request">standard ASPNET WebApi request interface</param>
        /// <param name="sessionName">session name</param>
        /// <returns></returns>
        /// ------------------------------------------------------
        [HttpGet]
        [Route("GetPort/{sessionName}")]
        [Route("~/MultiUserSession/GetPort/{sessionName}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetPortForSession(HttpRequestMessage request, string sessionName)
        {
            HttpResponseMessage response = null;

            // A non-null result is a ready-made response for an anonymous caller, so it is
            // returned at once and nothing below runs for that caller.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            // The running-session list is refreshed before the lookup, so a session that has
            // started or ended since the last refresh is seen in its current state.
            Global.MultiUserSessionManager.UpdateRunningSessionList();

            MultiUserSession mus = Global.MultiUserSessionManager.GetSession(sessionName);
            if (mus != null)
            {
                bool isAllowed = false;
                string userId = User.Identity.GetUserId();

                // Access is checked in order: Admin role, then session creator, then invitee. Each
                // later check runs only while the caller is still not allowed, so an admin never
                // needs an invitation.
                isAllowed = User.IsInRole("Admin");
                if (!isAllowed) isAllowed = mus.CreatorUserId == userId;
                if (!isAllowed) isAllowed = mus.IsUserInvited(userId);

                if (isAllowed)
                {
                    // The license checks come after the access check, so a caller without access
                    // gets the invitation message whatever the license state. This check blocks
                    // every caller, even the creator, when single-user sessions are not licensed.
                    if (!Global.FlexLicManager.CanStartSingleUserSessions)
                    {
                        UsageLogHelper.AddUsageLogEntry("Sessions"
                            , "GetPortFailed",
                             false,
                             2,
                             null,
                             "FlexLm license feature is required to start sessions");

                        response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        return response;
                    }

                    // Any row in the session's user list means someone has already joined, so a
                    // further joiner needs the multi-user feature. For example, a session with one
                    // joined user on a license without that feature gives 403 here, while a
                    // session with no joined users skips this check.
                    if (mus.GetUserList().Rows.Count > 0 
                        && !Global.FlexLicManager.CanStartMultiUserSessions)
                    {
                        UsageLogHelper.AddUsageLogEntry("Sessions"
                            , "GetPortFailed",
                             false,
                             2,
                             null,
                             "FlexLm license feature is required for multiple users to join a session");

                        response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        return response;
                    }

                    string entry = string.Format("Sent Port number {0} to User {1} so they can join {2}", mus.Port, userId, mus.Name);
                    UsageLogHelper.AddUsageLogEntry("Sessions", "GetPort",
                         false, 2, null, entry);

                    // The body is the port number alone as UTF-8 text, with nothing around it.
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(mus.Port.ToString(), System.Text.Encoding.UTF8);
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("Sessions"
                        , "GetPortFailed",
                         false,
                         2,                        
                         null,
                         "Only invited users can join a session");

                    response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    response.Content = new StringContent("Only invited users can join a session", System.Text.Encoding.UTF8);
                }
            }
            else
            {
                string entry = string.Format("SessionName={0}", sessionName);
                UsageLogHelper.AddUsageLogEntry("Sessions", "GetPortFailed",
                     false, 2, null, entry);



                // An unknown session name gives 404 with no body; only the usage log records the
                // name that was asked for.
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Stops a running session named by the "Name" field. Only an admin or the session's
        /// creator may stop it; invitees are not checked.
        /// </summary>
        [HttpPost]
        [Route("Stop")]
        [Route("~/MultiUserSession/Stop")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EndSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            System.Net.Http.Headers.MediaTypeHeaderValue contentTypeHeaders = request.Content.Headers.ContentType;
            // A missing Content-Type header or media type becomes an empty string, so the JSON
            // branch below is only taken when the type is exactly "application/json".
            string mediaType = contentTypeHeaders != null &&  contentTypeHeaders.MediaType != null ? contentTypeHeaders.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            // Form data is tried first. A body that is neither form data nor JSON leaves nvc null,
            // and the field lookups below receive that null.
            if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            string sessionName = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();

            bool endedSessions = false;

            Global.MultiUserSessionManager.UpdateRunningSessionList();
            MultiUserSession mus = Global.MultiUserSessionManager.GetSession(sessionName);
            // Stays -1 unless an allowed caller reaches a session, and it is only put in the reply
            // when the stop succeeded.
            int port = -1;
            if (mus != null)
            {
                bool isAllowed = false;
                string userId = User.Identity.GetUserId();

                isAllowed = User.IsInRole("Admin");
                if (!isAllowed) isAllowed = mus.CreatorUserId == userId;
                // There may be a policy that the invitees shouldn't be able to stop a session, 
                // so we're not checking for them at the moment

                var user = mus.Creator;
                if (isAllowed)
                {
                    // The port is read before StopSession so the success message can still report
                    // it after the session is gone.
                    port = mus.Port;
                    endedSessions = mus.StopSession();
                }
            }

            if (endedSessions)
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(string.Format("Session '{0}' (port {1}) was stopped.", sessionName, port), System.Text.Encoding.UTF8);
            }
            else
            {
                // A missing session, a caller who is not allowed, and a StopSession call that
                // returns false all give the same 404, so the caller cannot tell them apart.
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Stores a snapshot of a session's state (model and experience data) as a new
        /// MultiUserSessionSave row. The session is named either by instance "Id" or by name, and
        /// running sessions require the caller to be admin, creator or invitee.
        /// </summary>
        [HttpPost]
        [Route("Save")]
        [Route("~/MultiUserSession/Save")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage SaveSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            System.Net.Http.Headers.MediaTypeHeaderValue contentTypeHeaders = request.Content.Headers.ContentType;
            string mediaType = contentTypeHeaders != null && contentTypeHeaders.MediaType != null ? contentTypeHeaders.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            string id = WebApiHelper.GetValuesFromNvc(nvc, "Id").FirstOrDefault();
            // "SessionName" is preferred, and "Name" is read only when "SessionName" is absent.
            string sessionName = WebApiHelper.GetValuesFromNvc(nvc, "SessionName").FirstOrDefault() ?? WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            string modelId = WebApiHelper.GetValuesFromNvc(nvc, "ModelId").FirstOrDefault();
            // "ModelId" is preferred, and "Model" is used when "ModelId" is missing or blank.
            if (String.IsNullOrWhiteSpace(modelId)) modelId = WebApiHelper.GetValuesFromNvc(nvc, "Model").FirstOrDefault();
            string experienceName = WebApiHelper.GetValuesFromNvc(nvc, "ExperienceName").FirstOrDefault();
            string experienceData = WebApiHelper.GetValuesFromNvc(nvc, "ExperienceData").FirstOrDefault();

            string userId = User.Identity.GetUserId();

            // At least one of Id or session name must have text; a request with neither gets 400
            // with the reason in the body.
            if (String.IsNullOrWhiteSpace(id) && String.IsNullOrWhiteSpace(sessionName))
            {
                string entry = "SessionName or Id not supplied";
                UsageLogHelper.AddUsageLogEntry("Sessions", "SaveFailed",
                     true, 2, userId, entry);
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(entry);
                return response;
            }

            using (var db = new ApplicationDbContext())
            {
                MultiUserSession mus = null;
                // Any non-null Id chooses lookup by instance, even a blank one; the name is used
                // only when Id is null.
                if (id != null) mus = Global.MultiUserSessionManager.GetSessionInstance(id);
                else mus = Global.MultiUserSessionManager.GetSession(sessionName);

                if (mus != null)
                {
                    // When a running session is found, its own instance id replaces the one from
                    // the request, so the save row points at the actual instance even when only a
                    // name was given.
                    id = mus.InstanceId;
                    bool isAllowed = false;
                    isAllowed = User.IsInRole("Admin");
                    if (!isAllowed) isAllowed = mus.CreatorUserId == userId;
                    if (!isAllowed) isAllowed = mus.IsUserInvited(userId);

                    if (!isAllowed)
                    {
                        string entry = "User is not an invitee";
                        UsageLogHelper.AddUsageLogEntry("Sessions", "SaveFailed",
                             true, 2, userId, entry);
                        response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        response.Content = new StringContent(entry);
                        return response;
                    }
                }

                // The model name is copied into the save row from the ModelFiles table. It is null
                // when the model id matches no file.
                string modelName = db.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();

                // Each call adds a new row with a fresh GUID and never updates an earlier save, so
                // repeated saves of one session build up a history.
                var save = new MultiUserSessionSave
                {
                    Id = Guid.NewGuid().ToString(),
                    ModelId = modelId,
                    ModelName = modelName,
                    ExperienceName = experienceName,
                    ExperienceData = experienceData,
                    SaveDateTime = DateTime.Now,
                    SavedByUserId = userId,
                    SessionName = sessionName,
                    SessionInstanceId = id,
                };
                db.MultiUserSessionSaves.Add(save);
                // The row is committed before the usage log entry and the OK reply, so a failing
                // SaveChanges ends the request before anything is logged as saved.
                db.SaveChanges();

            }

            string entry2 = string.Format("Session '{0}' saved. ModelId '{1}', ExperienceName '{2}', ExperienceData '{3}'", sessionName, modelId, experienceName, experienceData);
            UsageLogHelper.AddUsageLogEntry("Sessions", "Save",
                 true, 2, userId, entry2);
            response = new HttpResponseMessage(HttpStatusCode.OK);



            return response;
        }

        /// <summary>
        /// Deletes every saved state for one or more session names. Only Admin or SubAdmin callers
        /// get past the second redirect check.
        /// </summary>
        [HttpDelete]
        [Route("Save")]
        [Route("~/MultiUserSession/Save")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteSavedSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (response != null) return response;

            System.Net.Http.Headers.MediaTypeHeaderValue contentTypeHeaders = request.Content.Headers.ContentType;
            string mediaType = contentTypeHeaders != null && contentTypeHeaders.MediaType != null ? contentTypeHeaders.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            string[] ids = WebApiHelper.GetValuesFromNvc(nvc, "SessionName");
            // "SessionName" values take priority, and the "Name" field is read only when no
            // "SessionName" value was supplied.
            if (ids.Length == 0) ids = WebApiHelper.GetValuesFromNvc(nvc, "Name");

            string userId = User.Identity.GetUserId();

            // Removing duplicates stops the same name from being processed and logged twice; the
            // second pass would find no rows anyway.
            ids = ids.Distinct().ToArray();

            using (var db = new ApplicationDbContext())
            {
                foreach (var sessionName in ids)
                {
                    var saves = db.MultiUserSessionSaves.Where(a => (string.Compare(a.SessionName, sessionName) == 0)).ToList();
                    var count = saves.Count();
                    // All saves with this exact session name are removed together, and the count
                    // is taken first so the log shows how many went. A name with no saves logs a
                    // count of 0.
                    db.MultiUserSessionSaves.RemoveRange(saves);
                    UsageLogHelper.AddUsageLogEntry("Sessions", "DeleteSave",
        true, 2, userId, string.Format("Deleted {0} saves for {1}", count, sessionName));
                    // Changes are committed once per name, so if a later name fails, the deletes
                    // already made for earlier names stay in place.
                    db.SaveChanges();
                }
            }

            response = new HttpResponseMessage(HttpStatusCode.OK);
            return response;
        }


        /// <summary>
        /// Creates one invitation row per invitee, given by user id ("InviteeUserId") or by e-mail
        /// ("InviteeEmail"), for the session in "SessionName". The caller must already be an
        /// invitee of that session or hold Admin or SubAdmin.
        /// </summary>
        [HttpPost]
        [Route("Invitations")]
        [Route("~/MultiUserSession/Invitations")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewInvitationForSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The caller's id is read before the anonymous check because it is needed for the
            // invitee check and for every invitation row below.
            string userId = User.Identity.GetUserId();

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            System.Net.Http.Headers.MediaTypeHeaderValue contentTypeHeaders = request.Content.Headers.ContentType;
            string mediaType = contentTypeHeaders != null && contentTypeHeaders.MediaType != null ? contentTypeHeaders.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            string sessionName = WebApiHelper.GetValuesFromNvc(nvc, "SessionName").FirstOrDefault();
            string invitor = WebApiHelper.GetValuesFromNvc(nvc, "Invitor").FirstOrDefault();
            string validToString = WebApiHelper.GetValuesFromNvc(nvc, "ValidTo").FirstOrDefault();
            // ValidTo stays null when the field is missing or cannot be parsed, because TryParse
            // overwrites validToDate on failure and validTo is set only on success. A value such
            // as "2030-01-31" gives an invitation that expires at midnight that day.
            DateTime? validTo = null;
            DateTime validToDate = DateTime.Now.AddYears(10);
            if (DateTime.TryParse(validToString, out validToDate)) validTo = validToDate;

            string[] inviteeUserIds = WebApiHelper.GetValuesFromNvc(nvc, "InviteeUserId");
            string[] inviteeEmails = WebApiHelper.GetValuesFromNvc(nvc, "InviteeEmail");

            bool? returnValue = true;
            if (String.IsNullOrWhiteSpace(sessionName) || ((inviteeUserIds.Length == 0) && (inviteeEmails.Length == 0)))
            {
                returnValue = false;
            }

            // A caller who is not an invitee is logged and then allowed on only with Admin or
            // SubAdmin; for anyone else the role check's redirect response is returned.
            bool isInvitee = Global.MultiUserSessionManager.IsUserInvitedToSession(sessionName, userId);
            if (!isInvitee)
            {
                string entry1 = "User must be an invitee of session to create invitees";
                UsageLogHelper.AddUsageLogEntry("Sessions", "InvitationCheck",
                     true, 2, userId, entry1);
                response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
                if (response != null) return response;
            }

            bool saved = true;
            using (var db = new ApplicationDbContext())
            {
                // The inviter name stored on each row comes from the caller's profile ContactName,
                // and this replaces any "Invitor" value from the request.
                invitor = db.UserProfiles.Where(a => a.Id == userId).Select(a => a.ContactName).FirstOrDefault();
                var mus = Global.MultiUserSessionManager.GetSession(sessionName);
                // Invitations for a session that is not running are still stored, with a null
                // instance id, so they match by session name alone.
                string sessionInstanceId = mus != null ? mus.InstanceId : null;
                foreach (var inviteeUserId in inviteeUserIds)
                {
                    // The invitee name is null when no profile matches the id, and the row is
                    // still stored with the id as given.
                    var inviteeName = db.UserProfiles.Where(a => a.Id == inviteeUserId).Select(a => a.ContactName).FirstOrDefault();
                    DateTime now = DateTime.Now;
                    var invite = new MultiUserSessionInvitation
                    {
                        Id = Guid.NewGuid().ToString(),
                        DateTime = now,
                        Invitor = invitor,
                        InvitorUserId = User.Identity.GetUserId(),
                        Invitee = inviteeName,
                        InviteeUserId = inviteeUserId,
                        SessionName = sessionName,
                        SessionInstanceId = sessionInstanceId,
                        ValidFrom = now,
                        ValidTo = validTo
                    };
                    db.MultiUserSessionInvitations.Add(invite);
                    // Each invitation is committed on its own, so if a later invitee fails, the
                    // invitations already saved remain.
                    db.SaveChanges();
                    saved = true;
                    string entry = string.Format("{0} invited {1} to session {2}", invitor, inviteeName, sessionName);
                    UsageLogHelper.AddUsageLogEntry("MultiUserSessionInvitations", "Create",
                         true, 2, User.Identity.GetUserId(), entry);
                }

                foreach (var inviteeEmail in inviteeEmails)
                {
                    // E-mail matching ignores case because both sides are lowercased. An address
                    // with no matching user gives a null user id and name, and an invitation is
                    // still stored for it.
                    var inviteeUserId = db.Users.Where(a => (a.Email.ToLower() == inviteeEmail.ToLower())).Select(a => a.Id).FirstOrDefault();
                    var inviteeName = db.UserProfiles.Where(a => a.Id == inviteeUserId).Select(a => a.ContactName).FirstOrDefault();

                    DateTime now = DateTime.Now;
                    var invite = new MultiUserSessionInvitation
                    {
                        Id = Guid.NewGuid().ToString(),
                        DateTime = now,
                        Invitor = invitor,
                        InvitorUserId = User.Identity.GetUserId(),
                        Invitee = inviteeName,
                        InviteeUserId = inviteeUserId,
                        SessionName = sessionName,
                        SessionInstanceId = sessionInstanceId,
                        ValidFrom = now,
                        ValidTo = validTo
                    };
                    db.MultiUserSessionInvitations.Add(invite);
                    db.SaveChanges();
                    saved = true;
                    string entry = string.Format("{0} invited {1} to session {2}", invitor, inviteeName, sessionName);
                    UsageLogHelper.AddUsageLogEntry("MultiUserSessionInvitations", "Create",
                         true, 2, User.Identity.GetUserId(), entry);
                }
            }

            if (saved)
            {
                // A summary entry with no text is logged after the per-invitee entries.
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionInvitations", "Create",
                     true, 2, User.Identity.GetUserId(), null); ;
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent("MultiUserSessionInvitations create successful", System.Text.Encoding.UTF8);
            }
            else if (returnValue == false)
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            else
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Deletes invitation rows by their "Id" values. Ids with no matching row, and rows the
        /// caller may not delete, are skipped without any error.
        /// </summary>
        [HttpDelete]
        [Route("Invitations")]
        [Route("~/MultiUserSession/Invitations")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteInvitationForSession(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null) return response;

            System.Net.Http.Headers.MediaTypeHeaderValue contentTypeHeaders = request.Content.Headers.ContentType;
            string mediaType = contentTypeHeaders != null && contentTypeHeaders.MediaType != null ? contentTypeHeaders.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            string[] ids = WebApiHelper.GetValuesFromNvc(nvc, "Id");

            bool? returnValue = true;
            bool removed = true;

            using (var db = new ApplicationDbContext())
            {
                var membersToRemove = new List<MultiUserSessionInvitation>();
                foreach (var id in ids)
                {
                    var member = db.MultiUserSessionInvitations.Where(a => (a.Id == id)).FirstOrDefault();
                    if (member != null)
                    {
                        // Who may delete depends on whether the invitation's session is running.
                        // When it is running, Admin, SubAdmin or the session creator may delete;
                        // when it is not running, Admin, SubAdmin or the user who made the
                        // invitation may.
                        var mus = Global.MultiUserSessionManager.GetSession(member.SessionName);
                        if (mus != null)
                        {
                            string userId = User.Identity.GetUserId();
                            var isAllowed = false;
                            isAllowed = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
                            // For example, a creator deleting an invitation that someone else made
                            // succeeds only while the session runs; once it stops, only the
                            // inviter or an admin role can remove it.
                            if (!isAllowed) isAllowed = mus.CreatorUserId == userId;
                            if (isAllowed)
                            {
                                membersToRemove.Add(member);
                            }
                        }
                        else
                        {
                            string userId = User.Identity.GetUserId();
                            var isAllowed = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
                            if (!isAllowed) isAllowed = member.InvitorUserId == userId;
                            if (isAllowed)
                            {
                                membersToRemove.Add(member);
                            }
                        }
                    }
                }

                // Allowed rows are collected first and removed in one SaveChanges, so either all
                // of them are deleted or, if the commit fails, none are.
                db.MultiUserSessionInvitations.RemoveRange(membersToRemove);
                db.SaveChanges();
                removed = true;
            }

            if (removed)
            {
                // A single log entry with no text covers the whole call, however many rows were
                // removed, including none.
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionInvitations", "Delete",
                     true, 2, User.Identity.GetUserId(), null); ;
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent("MultiUserSessionInvitations delete successful", System.Text.Encoding.UTF8);
            }
            else if (returnValue == false)
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            else
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            return response;
        }

    }
}
