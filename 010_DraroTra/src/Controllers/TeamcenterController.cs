/*
 * Imports a Teamcenter node's file for conversion, subscribes the node for scheduled reprocessing,
 * or both, depending on the SubmitAction field. The request first passes a feature flag,
 * authentication, content and role checks. Its form or JSON body is then parsed once into a
 * NameValueCollection that every later step reads. Node details come either through a session on a
 * Teamcenter API server or through direct helper calls, chosen by an app setting. A subscription
 * and its weekly times are saved before any import; an import reuses an earlier download of the
 * same ImanFile UID when one is still on disk, otherwise downloads anew, and may then submit the
 * file to TPM. Finally one generated model id is filed into a folder, given properties and
 * recorded as a TeamcenterModel, and the collected status lines become the response body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.Specialized;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.Web;
using System.Configuration;
using System.Data.Entity.Migrations;
using System.Web.Http.Cors;
using System.Data.Entity.Infrastructure;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Teamcenter;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    [RoutePrefix("Teamcenter")]
    public partial class TeamcenterController : ApiController
    {
        /// <summary>
        /// Import Subscribe
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost()]
        [Route("ImportSubscribe")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ImportSubscribe(HttpRequestMessage request)
        {
            // When the global Teamcenter flag is off, the request gets a bare 404 before any
            // authentication or parsing is done.
            if (!Global.TeamcenterApiAvailable)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // statusInfo collects human-readable lines across the whole method; they form the body
            // of the 400 validation response and of the final 200 response. statusOK is what picks
            // between those two final responses.
            bool statusOK = true;
            HttpResponseMessage newResponse = null;
            List<string> statusInfo = new List<string>();

            // Each helper returns a response to send back, or null to go on. The checks run in a
            // fixed order: anonymous users, then empty content, then the role list of Admin,
            // CadFileUploader or SubAdmin.
            newResponse = Logic.WebApiHelper.RedirectAnonymousUsers(User);
            if (newResponse != null)
            {
                return newResponse;
            }

            newResponse = Logic.WebApiHelper.RedirectNullContent(request);
            if (newResponse != null)
            {
                return newResponse;
            }

            newResponse = Logic.WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] {"Admin", "CadFileUploader", "SubAdmin"});
            if (newResponse != null)
            {
                return newResponse;
            }

            // MediaType falls back to "" so that the exact comparison with "application/json"
            // below needs no null check when the request has no Content-Type header.
            var contentTypeHeaderValue = request.Content.Headers.ContentType;
            string contentType = contentTypeHeaderValue != null && contentTypeHeaderValue.MediaType != null ? contentTypeHeaderValue.MediaType : "";

            string userId = User.Identity.GetUserId();

            NameValueCollection nvc = null;
            // Form data is tried first, and JSON is parsed only for the exact media type
            // "application/json". Any other content type leaves nvc null for all the field lookups
            // that follow.
            if (request.Content.IsFormData())
                nvc = Logic.WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (contentType == "application/json")
                nvc = Logic.WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // The two flags are independent. "Import" sets only the import flag, "Subscribe" sets
            // only the subscribe flag, and "ImportAndSubscribe" sets both. Any other or missing
            // value leaves both false: the node is still validated and resolved, and the model is
            // still filed and recorded, but nothing is subscribed or downloaded.
            string submitAction = Logic.WebApiHelper.GetValuesFromNvc(nvc, "SubmitAction").FirstOrDefault();
            bool flagImport = false;
            bool flagSubscribe = false;
            if (submitAction == "Import" || submitAction == "ImportAndSubscribe")
            {
                flagImport = true;
            }

            if (submitAction == "Subscribe" || submitAction == "ImportAndSubscribe")
            {
                flagSubscribe = true;
            }

            // These defaults apply when not subscribing: start is midnight today, end is
            // DateTime.MinValue and the schedule is empty. They reach the database only through
            // the subscription row, which is written only when flagSubscribe is set.
            bool subscriptionEnabled = true; //only true at the moment (in the UI) as subscribing and unsubscribing are done on separate controls
            DateTime startDate = DateTime.Now.Date; //start of today
            DateTime endDate = DateTime.MinValue;
            WeeklyScheduleTime[] schedTime = new WeeklyScheduleTime[]{};
            if (flagSubscribe)
            {
                string startDateStr = Logic.WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
                string endDateStr = Logic.WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();
                string dateLocale = Logic.WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
                string dateTimeZone = Logic.WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
                string dateCal = Logic.WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

                // The boolean results of the parses do not stop the request. statusInfo is passed
                // in, so whatever the helper adds to it ends up in the response text.
                Logic.LicensingHelper.TryParseDateTime(startDateStr, dateLocale, dateTimeZone, dateCal, out startDate, statusInfo);
                Logic.LicensingHelper.TryParseDateTime(endDateStr, dateLocale, dateTimeZone, dateCal, out endDate, statusInfo);

                //parse out weekly schedule time information in the form data for how often and at what times to re-process a subscribed model
                schedTime = WeeklyScheduleTime.ParseFromNvc(nvc); //generic parse from form action
            }

            // A blank or whitespace-only SiteUrl is turned into null, so the site lookup, the
            // download reuse query and the stored rows all see null rather than whitespace.
            string tcSiteUrl = Logic.WebApiHelper.GetValuesFromNvc(nvc, "SiteUrl").FirstOrDefault();
            string uid = Logic.WebApiHelper.GetValuesFromNvc(nvc, "Uid").FirstOrDefault();
            string type = Logic.WebApiHelper.GetValuesFromNvc(nvc, "Type").FirstOrDefault();

            if (String.IsNullOrWhiteSpace(tcSiteUrl))
            {
                tcSiteUrl = null;
            }
            // This holds the same id as userId above. A user counts as licensed unless they have a
            // row in the blocklist table. tcUserId is the Teamcenter-side id mapped from the
            // ASP.NET user, and every Teamcenter call below is given it.
            string aspnetIdentityUserId = User.Identity.GetUserId();
            bool isUserLicensed = false;
            string tcUserId = null;
            using (var context = new ApplicationDbContext())
            {
                isUserLicensed = !context.TeamcenterUserBlocklist.Where(a => a.UserId == aspnetIdentityUserId).Any();
                tcUserId = context.TeamcenterUserIds.Where(a=> a.UserId == aspnetIdentityUserId).Select(a=> a.TcUserId).FirstOrDefault();
            }

            // All checks run before anything is returned, so one 400 lists every problem, one per
            // CRLF-separated line. For example, a blocklisted user who sends no Uid gets both the
            // access line and the UID line.
            bool badRequestWithInfo = false;
            if (!isUserLicensed)
            {
                statusInfo.Add("User wasn't granted access to Teamcenter.");
                badRequestWithInfo = true;
            }
            if (tcUserId == null)
            {
                statusInfo.Add("CDSID not found for user.");
                badRequestWithInfo = true;
            }
            if (uid == null)
            {
                statusInfo.Add("Target node (UID) wasn't specified.");
                badRequestWithInfo = true;
            }
            if (type == null)
            {
                statusInfo.Add("Target node type (Item / ItemRevision) wasn't specified.");
                badRequestWithInfo = true;
            }
            //validate weekly schedule run info as well - at least one time to run is required in some format
            if (flagSubscribe && schedTime.Length < 1)
            {
                statusInfo.Add("Please enter one or more run schedules.");
                badRequestWithInfo = true;
            }
            if (badRequestWithInfo)
            {
                newResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                newResponse.Content = new StringContent(string.Join("\r\n", statusInfo), System.Text.Encoding.UTF8);
                return newResponse;
            }

            // These locals are filled by ref from whichever Teamcenter helper runs below. parseOK
            // stays false, and parseErrorInfo stays null, if no helper runs.
            bool parseOK = false;
            string parseErrorInfo = null;
            string itemId = null;
            string itemUid = null;
            string itemRev = null;
            string itemRevUid = null;
            string itemName = null;
            string itemRevName = null;
            string imanFileUid = null;
            string datasetFileTicket = null;
            long? fileSize = 0;
            long? fileModified = 0;
            bool bUseRest = false;
            string restSessionId = null;
            // A missing or unparsable setting makes bool.TryParse yield false, which selects the
            // direct helper path in the else branch. Only "true" (in any case) selects the
            // API-server path.
            bool.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterApiSupportsMultiTcSites"], out bUseRest);
            if (bUseRest)
            {
                TeamcenterServerDefinition tcSiteDef = null;
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    // The site definition is matched on the exact SiteUrl. When none matches, a
                    // usage log entry is written and a 404 carrying the message is returned.
                    tcSiteDef = context.TeamcenterServerDefinitions.Where(a=> a.SiteUrl == tcSiteUrl).FirstOrDefault();
                }
                if (tcSiteDef == null)
                {
                    string str = "No Teamcenter server definition found for given site URL";
                    Logic.UsageLogHelper.AddUsageLogEntry("Teamcenter", "Import/Subscribe", true, 4, userId, str);
                    return new HttpResponseMessage(HttpStatusCode.NotFound) {Content = new StringContent(str, System.Text.Encoding.UTF8)};
                }
                // The session comes from the shared session manager and is keyed by the site URL.
                // Its Id is kept in restSessionId because the download step below must use the
                // same session.
                Logic.TcSession tcSession = Logic.TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(tcSiteDef.SiteUrl);
                if (tcSession == null)
                {
                    string str = "Failed to establish session with Teamcenter server. The server could be offline or our configuration (URL & credentials) invalid.";
                    Logic.UsageLogHelper.AddUsageLogEntry("Teamcenter", "Import/Subscribe", true, 4, userId, str);
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) {Content = new StringContent(str, System.Text.Encoding.UTF8)};
                }
                restSessionId = tcSession.Id;
                // For "Item", uid is the item and the helper fills in its latest revision. For
                // "ItemRevision", uid is the revision and the helper fills in its parent item. Any
                // other type string runs neither helper, so parseOK stays false and the result is
                // a 500 with no body.
                if (type == "Item")
                {
                    parseOK = Logic.TeamcenterHelper.GetItemLatestRevisionInfoFromTcApiServer(tcSession.Id, uid, tcUserId, ref itemId, ref itemName, ref itemRevUid, ref itemRev, ref itemRevName, ref imanFileUid, ref datasetFileTicket, ref fileSize, ref fileModified, ref parseErrorInfo);
                    itemUid = uid;
                }
                else if (type == "ItemRevision")
                {
                    parseOK = Logic.TeamcenterHelper.GetItemRevisionInfoFromTcApiServer(tcSession.Id, uid, tcUserId, ref itemRev, ref itemRevName, ref itemUid, ref itemId, ref itemName, ref imanFileUid, ref datasetFileTicket, ref fileSize, ref fileModified, ref parseErrorInfo);
                    itemRevUid = uid;
                }
            }
            else
            {
                // This path has the same Item and ItemRevision split as the API-server branch, but
                // the helpers are called without a session id.
                if (type == "Item")
                {
                    parseOK = Logic.TeamcenterHelper.GetItemLatestRevisionNodeInfoFromTeamcenter(uid, tcUserId, ref itemId, ref itemName, ref itemRevUid, ref itemRev, ref itemRevName, ref imanFileUid, ref datasetFileTicket, ref fileSize, ref fileModified, ref parseErrorInfo);
                    itemUid = uid;
                }
                else if (type == "ItemRevision")
                {
                    parseOK = Logic.TeamcenterHelper.GetItemRevisionNodeInfoFromTeamcenter(uid, tcUserId, ref itemRev, ref itemRevName, ref itemUid, ref itemId, ref itemName, ref imanFileUid, ref datasetFileTicket, ref fileSize, ref fileModified, ref parseErrorInfo);
                    itemRevUid = uid;
                }
            }
            // A failed node lookup is reported as a 500. The helper's error text becomes the body
            // only when the helper supplied one.
            if (!parseOK)
            {
                newResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                if (parseErrorInfo != null)
                {
                    newResponse.Content = new StringContent(parseErrorInfo, System.Text.Encoding.UTF8);
                }

                return newResponse;
            }

            // This line records which dataset file ticket and ImanFile UID the node resolved to.
            // The ImanFile UID is the key the import step uses to find earlier downloads.
            statusInfo.Add(String.Format("{0} '{1}' has file '{2}' with ImanFile UID '{3}'.", type, uid, datasetFileTicket, imanFileUid));

            //upload options
            string uploadFolder = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadFolder").FirstOrDefault();
            // The explicit UploadToUser field wins, and the dropdown field is used only when it is
            // absent. The project lookup below follows the same fallback.
            string targetUser = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadToUser").FirstOrDefault();
            if (targetUser == null)
            {
                targetUser = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UserDropdownList").FirstOrDefault();
            }
            string targetProject = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadToProject").FirstOrDefault();
            if (targetProject == null)
            {
                targetProject = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ProjectDropdownList").FirstOrDefault();
            }
            string subFolderIdStr = Logic.WebApiHelper.GetValuesFromNvc(nvc, "SubFolderId").FirstOrDefault();
            Guid subFolderId;
            // A parsable SubFolderId is rewritten to the default Guid format, lowercase with
            // hyphens and no braces. For example, "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes
            // "0f8fad5b-d9cb-469f-a165-70867728950e". A missing or malformed value becomes null.
            if (Guid.TryParse(subFolderIdStr, out subFolderId))
            {
                subFolderIdStr = subFolderId.ToString();
            }
            else
            {
                subFolderIdStr = null;
            }

            //processing options
            bool includeImages = false; //now only based on process, no longer an additional option
            string process = Logic.WebApiHelper.GetValuesFromNvc(nvc, "Process").FirstOrDefault();
            string config = Logic.WebApiHelper.GetValuesFromNvc(nvc, "Config").FirstOrDefault();
            string useCustomOptions = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UseCustomOptions").FirstOrDefault();
            // The result is true for "true" in any case through Boolean.TryParse, and also for an
            // HTML checkbox value of "on" in any case. Every other value, including null, gives
            // false.
            bool useCustomOptionsAsBool = false;
            if (!Boolean.TryParse(useCustomOptions, out useCustomOptionsAsBool))
            {
                useCustomOptionsAsBool = false;
            }
            // Checkboxes can have a value of On in Html, when used within an Html form.
            if (useCustomOptions != null && useCustomOptions.ToLower() == "on")
            {
                useCustomOptionsAsBool = true;
            }

            string options = Logic.WebApiHelper.GetValuesFromNvc(nvc, "Options").FirstOrDefault();
            string[] additionalOutput = Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutput");
            string startTime = Logic.WebApiHelper.GetValuesFromNvc(nvc, "StartTime").FirstOrDefault();
            string outputPath = Logic.WebApiHelper.GetValuesFromNvc(nvc, "OutputPath").FirstOrDefault();
            string libraryComponent = Logic.WebApiHelper.GetValuesFromNvc(nvc, "LIB_COMPONENT").FirstOrDefault();
            string externalBinFileList = Logic.WebApiHelper.GetValuesFromNvc(nvc, "BIN_CONTENTS").FirstOrDefault();
            string useMaterialMapping = Logic.WebApiHelper.GetValuesFromNvc(nvc, "UseMaterialMapping").FirstOrDefault();
            bool useMaterialMappingAsBool = false;
            if (!Boolean.TryParse(useMaterialMapping, out useMaterialMappingAsBool))
            {
                useMaterialMappingAsBool = false;
            }
            // Checkboxes can have a value of On in Html, when used within an Html form.
            if (useMaterialMapping != null && useMaterialMapping.ToLower() == "on")
            {
                useMaterialMappingAsBool = true;
            }

            // Escape sequence from IE was coming through after CleanUpThisBrowsersCookieStore and on submitting as \u200e, which causes a serialization error when viewing TpmJobQueueStats
            if (startTime != null)
            {
                startTime = startTime.Replace("\\u200e", string.Empty);
            }
            // When the value is missing or cannot be parsed, TryParse sets its out value to
            // DateTime.MinValue.
            DateTime startTimeAsDateTime = DateTime.MinValue;
            DateTime.TryParse(startTime, out startTimeAsDateTime);

            string externalModelId = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ExternalModelId").FirstOrDefault();
            string external_server_url = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ServerUrl").FirstOrDefault();
            string process_on_external_server_url = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ProcessOnExternalServerUrl").FirstOrDefault();
            // if LIB_COMPONENT is supplied by user but user is not given a role to use it, then invalidate this parameter by set it to null
            if (!String.IsNullOrWhiteSpace(libraryComponent) && !User.IsInRole("LibraryUploader"))
            {
                libraryComponent = null;
            }

            string emailNotification = Logic.WebApiHelper.GetValuesFromNvc(nvc, "EmailNotification").FirstOrDefault();
            string emailNotificationArg = null;
            // The argument is built only for a non-blank field. For example, a value of "on"
            // becomes "EmailNotification on"; otherwise the argument stays null. It is later
            // handed to both the subscription settings and the TPM submission.
            if (!String.IsNullOrWhiteSpace(emailNotification))
            {
                emailNotificationArg = String.Format("EmailNotification {0}", emailNotification);
            }

            // The renderer recommendations are read from the same collection here and are stored
            // against the model later, by SetPropertiesForModel.
            List<KeyValuePair<string, string>> rendererRecordKeyValuePairs = Logic.RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            // Find Process value in the local db and then apply over the useCustomOptions logic for passing in options
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The process is resolved in three steps: an exact name match, then the first
                // process in the table, then the literal "DefaultExperience" when the table is
                // empty. process always ends up holding the name actually used.
                TpmProcess tpmProcess = context.TpmProcesses.Where(a => a.Name == process).FirstOrDefault();
                if (tpmProcess == null)
                {
                    tpmProcess = context.TpmProcesses.FirstOrDefault();
                }
                if (tpmProcess == null)
                {
                    process = "DefaultExperience";
                }
                else
                {
                    process = tpmProcess.Name;
                }
                // When custom options were not requested, the posted Options value is replaced.
                // The first choice is the configuration whose name matches Config within the
                // resolved process, then the process's first configuration, then null when no
                // process exists. With custom options the posted string is kept as it is.
                if (!useCustomOptionsAsBool)
                {
                    if (tpmProcess != null)
                    {
                        options = context.TpmProcessConfigurations
                            .Where(a => a.Name == config &&
                                        a.TpmProcessId == tpmProcess.Id)
                            .Select(a => a.OptionsString)
                            .FirstOrDefault();
                        if (options == null)
                        {
                            options = context.TpmProcessConfigurations
                                .Where(a => a.TpmProcessId == tpmProcess.Id)
                                .Select(a => a.OptionsString)
                                .FirstOrDefault();
                        }
                    }
                    else
                    {
                        options = null;
                    }
                }
                //toggle to true now, since local jt processors will likely always use custom options
                useCustomOptionsAsBool = true;
            }

            //process options - extra options passed in as model name now
            var modelName = Logic.WebApiHelper.GetValuesFromNvc(nvc, "ModelName").FirstOrDefault();
            // The model name is made a valid Windows file name of at most 245 characters and
            // appended as a quoted ModelName option. Because C# treats a null string as empty when
            // concatenating, a null options value becomes " ModelName \"X\"", with a leading
            // space.
            if (modelName != null)
            {
                int maxLen = 245;
                modelName = Logic.WebApiHelper.MakeValidWindowsFileName(modelName, maxLen);
                if (!string.IsNullOrWhiteSpace(modelName))
                {
                    options += string.Format(" ModelName \"{0}\"", modelName);
                }
            }

            // This is appended after any ModelName option. With both set, the result reads:
            // <options> ModelName "X" MaterialMapping True.
            if (useMaterialMappingAsBool)
            {
                options += " MaterialMapping True";
            }

            // For "User", the target id must belong to an existing identity user; otherwise a 404
            // is returned and nothing is filed. The username that is looked up is not passed on.
            if (uploadFolder == "User")
            {
                ApplicationUser userFound = request.GetOwinContext().GetUserManager<ApplicationUserManager>().Users.Where(a => a.Id == targetUser).FirstOrDefault();
                if (userFound == null)
                {
                    string str = "User not found, files not uploaded.";
                    newResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                    newResponse.Content = new StringContent(str, System.Text.Encoding.UTF8);
                    return newResponse;
                }
                string username = userFound.UserName;
            }
            else if (uploadFolder == "Project")
            {
                // For "Project", Admin and SubAdmin may always write. Any other user needs a
                // folder permission on targetProject of at least ReadWrite, which is compared
                // through the enum's ordering. Anything less gets a 403.
                bool permitted = false;
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                    {
                        permitted = true;
                    }
                    else
                    {
                        permitted = Logic.FolderHelper.GetFolderUserPermission(context, targetProject, userId) >= Logic.FolderHelper.FolderPermissionLevel.ReadWrite;
                    }
                }
                if (!permitted)
                {
                    string str = "No permission to write to project, file not uploaded.";
                    newResponse = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    newResponse.Content = new StringContent(str, System.Text.Encoding.UTF8);
                    return newResponse;
                }
            }
            else if (uploadFolder != "Self" && uploadFolder != "Common")
            {
                // unspecified folder assumed to be Self.
                Logic.UsageLogHelper.AddUsageLogEntry("Upload", "InvalidArg", true, 1, userId, String.Format("Unexpected value '{0}' received in 'UploadFolder' field. Using 'Self'. Project or User Ids should be sent via 'UploadToProject' or 'UploadToUser' fields with 'UploadFolder' set as 'Project' or 'User' respectivly.", uploadFolder));
                // "Self" and "Common" pass through unchanged. Any other value, including a missing
                // one, is logged and then treated as "Self".
                uploadFolder = "Self";
            }

            // This is the base address handed to TPM. A configured ServerUrlForTpm wins; otherwise
            // it is this request's scheme, host and port joined with the app root, for example the
            // authority followed by "/app/" when the site is hosted under /app.
            string server_url_for_tpm = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

            string inst_dir_for_tpm = System.Configuration.ConfigurationManager.AppSettings["InstDir"];
            string data_dir_for_teamcenter = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            // The InputData and VRData folders under DataDir are created on demand. The DataDir
            // setting must exist, because Path.Combine throws ArgumentNullException for a null
            // path.
            string input_data_dir_for_teamcenter = Path.Combine(data_dir_for_teamcenter, "InputData");
            if (!Directory.Exists(input_data_dir_for_teamcenter))
                Directory.CreateDirectory(input_data_dir_for_teamcenter);
            string vr_data_dir_for_teamcenter = Path.Combine(data_dir_for_teamcenter, "VRData");
            if (!Directory.Exists(vr_data_dir_for_teamcenter))
                Directory.CreateDirectory(vr_data_dir_for_teamcenter);

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // uniqueModelId is the one key shared by the subscription, the TPM submission, the
                // folder entry, the model properties and the TeamcenterModel row.
                string uniqueModelId = Guid.NewGuid().ToString();
                DateTime assocDateTime = DateTime.Now;

                if (flagSubscribe)
                {
                    var teamcenterFileAssociation = new TeamcenterNodeSubscription
                    {
                        Id = Guid.NewGuid().ToString(),
                        TcUserId = tcUserId,
                        AddedDateTime = assocDateTime,
                        AddedBy = userId,
                        SiteUrl = tcSiteUrl,
                        UID = uid,
                        Name = itemName,
                        ItemUID = itemUid,
                        ItemID = itemId,
                        ItemRev = itemRev,
                        ItemRevUID = itemRevUid,
                        ModelId = uniqueModelId,
                        StartDate = startDate,
                        EndDate = endDate,
                        Enabled = subscriptionEnabled
                    };
                    context.TeamcenterNodeSubscriptions.Add(teamcenterFileAssociation);

                    //subscribed times to dispatch off for re-processing - only when subscription is requested here also
                    context.SaveChanges();
                    // The subscription was saved first, so every ScheduleId set here points at a
                    // stored row. Each weekly time gets a fresh Guid Id before being added.
                    foreach (WeeklyScheduleTime time in schedTime)
                    {
                        time.Id = Guid.NewGuid().ToString();
                        time.ScheduleId = teamcenterFileAssociation.Id;
                        context.WeeklyScheduledTimes.Add(time);
                    }
                    context.SaveChanges();

                    // The TPM settings are stored under the subscription id, with the same
                    // process, options, outputs and notification argument that an import would
                    // use.
                    Logic.FileConversionHelper.SaveTeamcenterNodeTpmSettings(teamcenterFileAssociation.Id, inst_dir_for_tpm, data_dir_for_teamcenter, server_url_for_tpm, uniqueModelId, useCustomOptionsAsBool, options, additionalOutput, outputPath, includeImages, process, emailNotificationArg);
                    statusInfo.Add(String.Format("Subscribed to Teamcenter '{0}' object with UID '{1}'.", type, uid));
                }

                if (flagImport)
                {
                    string downloadId = null;
                    string availableLocalFile = null;
                    bool localFileFound = false;

                    //check for the same file download previously with same dataset tkt
                    var ftrImportDownload = context.TeamcenterNodeDownloads.Where(a => a.ImanFileUID == imanFileUid && a.SiteUrl == tcSiteUrl).OrderByDescending(a => a.DownloadDateTime).FirstOrDefault();
                    // The query finds the most recent earlier download of the same ImanFile UID
                    // from the same site. A copy already in InputData/<id> is preferred. Otherwise
                    // a copy in Teamcenter/Downloads/<id> is copied across. In both cases the
                    // first file in the folder is taken. If neither folder holds a file, a fresh
                    // download follows.
                    if (ftrImportDownload != null)
                    {
                        string downloadsFolder = Path.Combine(data_dir_for_teamcenter, "Teamcenter", "Downloads", ftrImportDownload.Id);
                        string inputdataFolder = Path.Combine(data_dir_for_teamcenter, "InputData", ftrImportDownload.Id);
                        if (Directory.Exists(inputdataFolder) && Directory.GetFiles(inputdataFolder).Length > 0)
                        {
                            string availableLocalFileOldInputDataFolder = Directory.GetFiles(inputdataFolder).FirstOrDefault();
                            // Mark to skip over the process of copying from downloads to inputdata folder
                            downloadId = ftrImportDownload.Id;
                            availableLocalFile = availableLocalFileOldInputDataFolder;
                            localFileFound = true;
                            var availableLocalFileInfo = new FileInfo(availableLocalFileOldInputDataFolder);
                            statusInfo.Add(String.Format("Existing file '{0}' with ImanFile UID '{1}' already downloaded. Size = {2}, ModifiedDate = {3}.", Path.GetFileName(availableLocalFileOldInputDataFolder), imanFileUid, availableLocalFileInfo.Length, availableLocalFileInfo.LastWriteTime.ToString("O")));
                        }
                        else if (Directory.Exists(downloadsFolder) && Directory.GetFiles(downloadsFolder).Length > 0)
                        {
                            // Execution reaches this branch only when InputData/<id> is missing or
                            // empty, so the File.Copy below, which does not overwrite, has no
                            // existing target to collide with.
                            string availableLocalFileDownloadsFolder = Directory.GetFiles(downloadsFolder).FirstOrDefault();
                            string archiveFilePathFtr = Path.Combine(inputdataFolder, Path.GetFileName(availableLocalFileDownloadsFolder));
                            if (!Directory.Exists(inputdataFolder))
                                Directory.CreateDirectory(inputdataFolder);
                            // Copy available file from downloads to input data folder
                            File.Copy(availableLocalFileDownloadsFolder, archiveFilePathFtr);
                            // Mark associated download id to use
                            downloadId = ftrImportDownload.Id;
                            availableLocalFile = archiveFilePathFtr;
                            localFileFound = true;
                            // The size and modified time reported here are those of the source
                            // file in Downloads.
                            var availableLocalFileInfo = new FileInfo(availableLocalFileDownloadsFolder);
                            statusInfo.Add(String.Format("Existing file '{0}' with ImanFile UID '{1}' already downloaded. Size = {2}, ModifiedDate = {3}.", Path.GetFileName(archiveFilePathFtr), imanFileUid, availableLocalFileInfo.Length, availableLocalFileInfo.LastWriteTime.ToString("O")));
                        }
                    }

                    //create a new download id if none found
                    if (!localFileFound)
                    {
                        // The new id names both the download folder and the InputData subfolder.
                        // On the API-server path the download reuses the session obtained during
                        // the node lookup.
                        string newDownloadId = Guid.NewGuid().ToString();

                        string datasetLocalTicket = null;
                        string errorMsg = null;
                        bool downloadOK = false;
                        if (bUseRest)
                        {
                            downloadOK = Logic.TeamcenterHelper.RequestFileDownloadFromTcApiServer(restSessionId, tcUserId, newDownloadId, imanFileUid, out datasetLocalTicket, ref errorMsg);
                        }
                        else
                        {
                            downloadOK = Logic.TeamcenterHelper.DownloadJtFileFromTeamcenter(tcUserId, newDownloadId, imanFileUid, out datasetLocalTicket, ref errorMsg);
                        }
                        // On failure, the full status text is written to the usage log, but the
                        // 500 body carries only the failure message. A subscription saved earlier
                        // in this request is left in place.
                        if (!downloadOK)
                        {
                            string str = String.Format("Failed to download file with ImanFile UID '{0}' from Teamcenter.", imanFileUid);
                            if (errorMsg != null)
                                str = str + " " + errorMsg;
                            statusInfo.Add(str);
                            Logic.UsageLogHelper.AddUsageLogEntry("Teamcenter", "Import Failure", true, 4, userId, string.Join("\r\n", statusInfo));
                            newResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            newResponse.Content = new StringContent(str, System.Text.Encoding.UTF8);
                            return newResponse;
                        }

                        // The download record is stored only after a successful download, which is
                        // what lets a later import find it by ImanFile UID and site.
                        var teamcenterNodeDownload = new TeamcenterNodeDownload { Id = newDownloadId, SiteUrl = tcSiteUrl, ImanFileUID = imanFileUid, DownloadDateTime = DateTime.Now };
                        context.TeamcenterNodeDownloads.Add(teamcenterNodeDownload);
                        context.SaveChanges();

                        //logging ImanFileUID relationship to filename
                        string filename = Path.GetFileName(datasetLocalTicket);
                        statusInfo.Add(String.Format("Downloaded file '{0}' with ImanFile UID '{1}'.", filename, imanFileUid));

                        string downloadsFolder = Path.Combine(data_dir_for_teamcenter, "Teamcenter", "Downloads", teamcenterNodeDownload.Id);
                        string inputdataFolder = Path.Combine(data_dir_for_teamcenter, "InputData", teamcenterNodeDownload.Id);
                        // The ticket returned by the helper is used as a local file path. That
                        // file is copied into InputData/<downloadId>, and the copy becomes the
                        // input for format checking and TPM.
                        string archiveFilePath = datasetLocalTicket;
                        string archiveFilePathInputData = Path.Combine(inputdataFolder, Path.GetFileName(archiveFilePath));
                        if (!Directory.Exists(inputdataFolder))
                            Directory.CreateDirectory(inputdataFolder);
                        File.Copy(archiveFilePath, archiveFilePathInputData);
                        downloadId = teamcenterNodeDownload.Id; availableLocalFile = archiveFilePathInputData;

                        // The uploaded-file info is recorded only for a fresh download. A reused
                        // download skips this step.
                        Logic.FileConversionHelper.SaveUploadedFileInfo(downloadId, User.Identity.GetUserName(), availableLocalFile);
                    }

                    int casTk2JobId = -1;
                    Logic.CadFormatIdentify cadFormatInfo = null;
                    // Any exception from format detection is swallowed, leaving cadFormatInfo
                    // null. That null later rules out local JT processing.
                    try
                    {
                        string pieceId = null;
                        string addMetaData = null;
                        cadFormatInfo = Logic.FileConversionHelper.CheckCadInputSync(downloadId, availableLocalFile, ref addMetaData, ref pieceId);
                    }
                    catch (Exception) {}

                    // The file goes to TPM whenever there is no external processing helper or it
                    // is switched off. Otherwise the file must be detected as JT, a TPM job must
                    // be running in either mode, the TPM master must be running and the user must
                    // hold LocalJtProcessing. For example, with external processing on and a
                    // non-JT file, nothing is submitted and no import usage entry is written.
                    bool processFileOnServer = Global.ExternalFileProcessingHelper == null || Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer == false ? true : (cadFormatInfo != null && cadFormatInfo.CadFormat == "JT" && ((Global.HealthAnalyser.TpmJobRunning || Global.HealthAnalyser.TpmJobRunningAsProcess) && Global.HealthAnalyser.TpmMasterRunning && User.IsInRole("LocalJtProcessing")));
                    if (processFileOnServer)
                    {
                        // The call returns -1 when no job was created. The job id line is added to
                        // the status only for other values.
                        casTk2JobId = Logic.FileConversionHelper.SendUploadedFileToTpm(
                            inst_dir_for_tpm,
                            data_dir_for_teamcenter,
                            server_url_for_tpm,
                            downloadId,
                            uniqueModelId,
                            availableLocalFile,
                            useCustomOptionsAsBool,
                            options,
                            additionalOutput,
                            outputPath,
                            includeImages,
                            process,
                            null,
                            emailNotificationArg);
                        if (casTk2JobId != -1)
                            statusInfo.Add(String.Format("Submitted for processing with TPM JobId {0}.", casTk2JobId));
                        // A notification email is sent only when a job was created and an
                        // ExternalModelId was posted.
                        if (casTk2JobId != -1 && externalModelId != null)
                        {
                            string rv_tk2 = string.Concat(request.RequestUri.GetLeftPart(UriPartial.Authority), VirtualPathUtility.ToAbsolute("~"));
                            Logic.FileConversionHelper.SendEmail_OnProcessingFileForExternalServer(request, server_url_for_tpm, User.Identity.GetUserName());
                        }

                        Logic.UsageLogHelper.AddUsageLogEntry("Teamcenter", "Import", true, 4, userId, string.Join("\r\n", statusInfo));
                    }
                }

                // --- move model to user uploads folders, and add to model database ---

                // if available, use dropdown values for user or project folders, otherwise fall back to the project id.
                if (targetUser == null && targetProject != null)
                {
                    // When only a project was chosen, its id is used as the single target id for
                    // the folder helper. For example, UploadFolder "Project" with UploadToProject
                    // P and no user gives targetUser P.
                    targetUser = targetProject;
                }

                string targetFolderName = null;
                string targetFolderType = null;
                // A failure to file the model is only logged, and the request still continues to
                // record the model.
                if (Logic.UserUploadHelper.AddFileAsContentToAppropriateFolder(userId, targetUser, uniqueModelId, uploadFolder, subFolderIdStr, ref targetFolderName, ref targetFolderType))
                {
                    Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "SetFolder", false, 2, null, String.Format("Model will be added to folder '{0}' ({1}).", targetFolderName, targetFolderType));
                }
                else
                {
                    Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "SetFolderFail", false, 2, null, String.Format("Failed to add Model to folder. targetId={0} type={1} subfolder={2}.", targetProject ?? targetUser, uploadFolder, subFolderIdStr));
                }

                //set any CAS TK2 JobId or external server upload values - now used by subscription re-processing as well
                string userName = User.Identity.GetUserName();
                // The properties are stored against uniqueModelId. They include the library
                // component, which is already null unless the user holds LibraryUploader, the bin
                // contents list, the external model id and server address, and the renderer
                // recommendations.
                Logic.FileConversionHelper.SetPropertiesForModel(context, uniqueModelId, uploadFolder, uploadFolder, libraryComponent, externalBinFileList, externalModelId, external_server_url, userName, rendererRecordKeyValuePairs, null);

                // The model row links the generated model id back to the Teamcenter item,
                // revision, ImanFile UID and site. It is written, together with any other pending
                // changes, by the SaveChanges below.
                var model_ftr = new TeamcenterModel
                {
                    ModelId = uniqueModelId,
                    Name = itemName,
                    ItemUID = itemUid, ItemID = itemId,
                    ItemRev = itemRev, ItemRevUID = itemRevUid,
                    ImanFileUID = imanFileUid,
                    SiteUrl = tcSiteUrl
                };
                context.TeamcenterModels.Add(model_ftr);
                context.SaveChanges();
            }

            // The 200 body is every status line joined with CRLF, including any the date parsing
            // added and the import and subscription messages.
            if (statusOK)
            {
                newResponse = new HttpResponseMessage(HttpStatusCode.OK);
                newResponse.Content = new StringContent(string.Join("\r\n", statusInfo), System.Text.Encoding.UTF8);
            }
            else
            {
                newResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                newResponse.Content = new StringContent("Invalid input");
            }
            return newResponse;
        }
    }
}
