/*
 * Serves stored 3D model files over HTTP: the metadata of a single file, a checksum of the file
 * list the caller can see, the file itself, its thumbnail, and uploads. Each handler reads the
 * caller's identity and query options, asks a new VRData instance for the data, and decides access
 * from roles and folder rights. The download handler adds an optional external per-user check for
 * linked models, and then a fallback grant through invited running sessions. The file and
 * thumbnail handlers normalise the id to a GUID string before any lookup, so database and file
 * keys are compared in one format.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Security.Cryptography;
using DraroTra.Logic;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using System.Web.Http.Cors;
using System.Security.Principal;
using DraroTra.EFModels.Teamcenter;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using DraroTra.EFModels.MultiUserSession;
namespace DraroTra.Controllers
{
    // The 'Models' controller has the role of serving up data to other web parts so that the
    // server can be used for central storage of 3D models to be shared around the network.
    public partial class VRDataController : ApiController
    {

        // Return data returns information about a 3D model file available on the server.
        // It returns the data in the specified format which is specified by the Accept Header
        // of the received request. Currently this supports both XML and JSON responses. 
        [HttpGet]
        [Route("{id}/info")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnVrFileInfo(string id, HttpRequestMessage request)
        {
            // check which format was requested.
            string MIME_TYPE_ACCEPT_HEADER = "application/xml";
            // Defaults to XML; only an Accept entry whose media type is exactly application/json
            // switches the output, so a header such as "text/html, application/json" still gives
            // JSON.
            if (request.Headers.Accept != null) 
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    MIME_TYPE_ACCEPT_HEADER = "application/json";
                }
            }

            // Figure out the user id of the current user.
            string curUserId = User.Identity.GetUserId();
            // Only the user id is passed on below; the name and the role flag come from the same
            // authenticated principal.
            string curUserName= User.Identity.GetUserName();
            // Admin and SubAdmin bypass the per-file Permission check below and are shown full
            // rights instead.
            bool adminRightsOverPermissionScheme = User.IsInRole("Admin") || User.IsInRole("SubAdmin");


            // Parse the query string in case they asked for specific models/attributes/formats.
            KeyValuePair<string, string>[] parameters = request.GetQueryNameValuePairs().ToArray();

            bool ShowSourceFormatSpecified = false;
            // TryParse leaves the flag false when the key is missing or its value is not a
            // boolean, so "ShowSourceFormat=yes" counts as false.
            bool.TryParse(parameters.Where(a => String.Compare(a.Key, "ShowSourceFormat", true) == 0).Select(a => a.Value).FirstOrDefault(), out ShowSourceFormatSpecified);

            bool ShowImage = false;
            // The key match is case-insensitive and takes the first occurrence; the value must be
            // "true" in any casing, unlike ShowSourceFormat, which goes through bool.TryParse.
            string BinImage =parameters.Where(a => String.Compare(a.Key, "image", true) == 0).Select(a => a.Value).FirstOrDefault();
            if (BinImage != null && BinImage.ToLower() == "true")
            {
                ShowImage = true;
            }


            //get base data table of what entries we will include in the list.
            VRData model = new VRData(Encoding.UTF8);
             // The table holds the entries for this id that are visible to the user, including a
             // Permission column that is read below.
             System.Data.DataTable dt = model.GetSingleVrDataFileListDataTable(curUserId, id,ShowSourceFormatSpecified);
            // An empty table means the id is unknown or not listed for this user, and both return
            // 404.
            if (dt.Rows.Count == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else if (dt.Rows.Count > 0)
            {
                // Counts down to index 1 and removes every row but the first, so a result of 3
                // rows keeps only row 0; going backwards keeps the lower indexes stable while rows
                // are removed.
                for (int i = dt.Rows.Count - 1; i > 0; i--)
                {
                    dt.Rows.RemoveAt(i);
                }
            }
            //add in data related to the data.
            if (!adminRightsOverPermissionScheme)
            {
                // Only the literal "None" is refused; any other value, or a null cell, lets a
                // non-admin through.
                if ((dt.Rows[0]["Permission"] as string) == "None")
                {
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }
            }
            else //if curuser can edit all
            {
                // Overwrites the stored permission so that admin callers always see the
                // ReadWriteManage level, whatever the folder grants.
                dt.Rows[0]["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);
            }
            if (ShowImage)
            {
                // The thumbnail is added to the row as a base64 string, so it travels inside the
                // JSON or XML body.
                dt.Rows[0]["Image"] = model.GetModelThumbnailAsString64(id);
            }
            //return it in the specified format
            if (  MIME_TYPE_ACCEPT_HEADER.Contains("application/json"))
            {
                // The remaining row count is passed on, which is always 1 at this point.
                return WebApiHelper.DataTableToJsonResponse(dt,false, dt.Rows.Count, true);
            }
            else
            {
                // The table and row names set the XML element names, giving an ArrayOfCADFile root
                // that wraps a single CADFile element.
                dt.TableName = "ArrayOfCADFile";
                return WebApiHelper.DataTableToXmlResponse(dt, "CADFile", true, false, dt.Rows.Count);
            }
        }



        /// <summary>
        /// Returns a checksum string for the file list visible to the caller, so a client can tell
        /// whether its copy of the list is stale; admins get the admin variant of the computation.
        /// </summary>
        [HttpGet]
        [Route("Checksum")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnVrFileListChecksum(HttpRequestMessage request)
        {
            // Check which format was requested.
            bool responseInXml = true;
            // The JSON check here matches the one in ReturnVrFileInfo, but the body below is
            // always sent as text/html, whatever was requested.
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    responseInXml = false;
                }
            }
            

            // Determine the user id of the current user and check if it is an admin/Subadmin.
            string curUserId = User.Identity.GetUserId();
            string curUserName = User.Identity.GetUserName();
            bool adminRightsOverPermissionScheme = User.IsInRole("Admin") || User.IsInRole("SubAdmin");



            // Parse the provided query string for any parameters they may be using to specialize their reqeust.
            KeyValuePair<string, string>[] parameters = request.GetQueryNameValuePairs().ToArray();

            // ReqType is passed through raw and may be null when it is absent.
            string ReqType = parameters.Where(a => String.Compare(a.Key, "ReqType", true) == 0).Select(a => a.Value).FirstOrDefault();
            bool ReqIsContentSync = false;
            // A true ReqSourceExtPartFormat marks a content-sync request, which forces
            // ShowSourceFormatSpecified to true below instead of reading it from the query.
            bool.TryParse(parameters.Where(a => String.Compare(a.Key, "ReqSourceExtPartFormat", true) == 0).Select(a => a.Value).FirstOrDefault(), out ReqIsContentSync);
            string[] ContentSyncListClientFormats = null;
                if (ReqIsContentSync)
                {
                ContentSyncListClientFormats = new string[] { "ICEM Session" };
            }

            bool ShowSourceFormatSpecified = false;
            if (ReqIsContentSync)
            {
                ShowSourceFormatSpecified = true;
            }
            else
            {
                bool.TryParse(parameters.Where(a => String.Compare(a.Key, "ShowSourceFormat", true) == 0).Select(a => a.Value).FirstOrDefault(), out ShowSourceFormatSpecified);
            }
            // ProjectId and FolderId are taken as the same parameter; the first pair in query
            // order with either key wins.
            string ProjectId = parameters.Where(a => String.Compare(a.Key, "ProjectId", true) == 0 || String.Compare(a.Key, "FolderId", true) == 0).Select(a => a.Value).FirstOrDefault();

            string tmpIncludeExp = parameters.Where(a => String.Compare(a.Key, "IncludeExp", true) == 0).Select(a => a.Value).FirstOrDefault();
            bool includeExpress = false;
            // A missing or non-boolean IncludeExp value leaves includeExpress false.
            Boolean.TryParse(tmpIncludeExp, out includeExpress);
           

            string ResponseString = null;
            VRData model = new VRData(Encoding.UTF8);
            // The admin variant is chosen by role only, with no per-folder filtering on this side.
            if (adminRightsOverPermissionScheme)
            {
                ResponseString = model.GetVrDataFileListChecksumAdmin(curUserId, ReqType, ProjectId, includeExpress);
            }
            else
            {
                ResponseString = model.GetVrDataFileListChecksum(curUserId, ReqType, ProjectId, includeExpress);
            }
            // The checksum is sent as plain UTF-8 text with status 200.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(ResponseString, Encoding.UTF8, "text/html")

            };
            return result;
         }


        /// <summary>
        /// Serves the binary file for GET and HEAD, after checking the GUID, folder read rights,
        /// the optional external access check and the invited-session fallback, in that order.
        /// </summary>
        [HttpHead]
        [HttpGet]
        [Route("{id}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnVrFile(string id, HttpRequestMessage request)
        {
            // When the controller's User is not set, the principal is taken from the OWIN
            // authentication context.
            if(User==null){
                User=request.GetOwinContext().Authentication.User;
            }
            string curUserId = User.Identity.GetUserId();
            String InternalOnlyMessage = "";
            Guid fileIdGuid;
            // An id that is not a GUID is logged as a failed access and answered with 404 rather
            // than 400, the same as a file that is missing.
            if (!Guid.TryParse(id, out fileIdGuid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id,null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            // Normalises the id to the lowercase hyphenated form, so
            // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" becomes
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" before the lookups below.
            id = fileIdGuid.ToString();
            VRData model = new VRData(Encoding.UTF8);
            FileInfo f = model.GetCadFileBinary(id);
            // The existence check runs before any permission check, so a missing file gives 404
            // even to a caller who has no rights.
            if (f == null || !f.Exists)
            {
                var responseNotFound= new HttpResponseMessage(HttpStatusCode.NotFound);
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, f != null ? f.Name : "null","File not found");
                return responseNotFound;
            }


            bool CurUserIsAllowedViaFolder = false;
            // Admin and SubAdmin roles skip the folder check, but they still go through the
            // external check when it is enabled.
            if (User.Identity.IsAuthenticated && (User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
            {
                CurUserIsAllowedViaFolder = true;
            }
            else
            {
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    string[] folderIds = FolderHelper.GetFolderIdsUserCanReadFrom(applicationDbContext, curUserId);
                    // Only the first folder row for this content id is used; if the file has no
                    // folder row, the result is null.
                    var FileParentFolder= applicationDbContext.FolderContents.Where(a => a.ContentId == id).Select(a=>a.FolderId).FirstOrDefault();

                    CurUserIsAllowedViaFolder = folderIds.Contains(FileParentFolder);
                }
            }



            bool CurUserIsAllowed = CurUserIsAllowedViaFolder;
            bool ForceDenyDownload = false;

            bool AccessCheckJtTransfer ;
            // A missing or unparsable setting leaves the external check off.
            bool.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterAccessCheckBeforeDownload"], out AccessCheckJtTransfer);
            // The external check can only take away access that folders granted; it is never
            // reached for a caller who is already refused.
            if (CurUserIsAllowed && Global.TeamcenterApiAvailable && AccessCheckJtTransfer)
            {
                {
                    string iman = null;
                    string siteUrl = null;
                    string cdsid = null;
                    var curAspUserId = User.Identity.GetUserId();
                    using (var db = new ApplicationDbContext())
                    {
                        // Maps the ASP.NET user id to the external user id (cdsid); null when no
                        // mapping exists.
                        cdsid = db.TeamcenterUserIds.Where(a => a.UserId == curAspUserId).Select(a => a.TcUserId).FirstOrDefault();
                        var teamcenterModel = db.TeamcenterModels.Where(a => a.ModelId == id).Select(a => new { a.ImanFileUID, a.SiteUrl }).FirstOrDefault();
                        if (teamcenterModel != null)
                        {
                            iman = teamcenterModel.ImanFileUID;
                            siteUrl = teamcenterModel.SiteUrl;
                        }
                    }
                    // Models with no linked ImanFileUID skip the check and keep their folder-based
                    // access.
                    if (!String.IsNullOrWhiteSpace(iman))
                    {
                        bool CdsidHasAccess = false;
                        String access_denied_event_string = null;

                        // With no mapped cdsid, CdsidHasAccess stays false, so a linked model is
                        // refused to that user.
                        if (!String.IsNullOrWhiteSpace(cdsid))
                        {
                            bool useTc11;
                            Boolean.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterApiSupportsMultiTcSites"], out useTc11);
                            // The setting picks between a per-site session on the API server and
                            // the direct CheckJtFileAccess call.
                            if (useTc11)
                            {
                                // This can still trigger a login event so control it by calling GetOrCreateSessionForSite instead of GetSessionForSite.
                                var sessionOfTheRightUser = TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(siteUrl);
                                // With no session for the model's site, the check cannot run: a
                                // level-4 usage entry is written, and CdsidHasAccess stays false,
                                // so the download is refused.
                                if (sessionOfTheRightUser == null)
                                {
                                    string EvTxt = $"Model file Id {id} is from Teamcenter site {siteUrl} but we lack a site definition required to check access.";

                                    UsageLogHelper.AddUsageLogEntry("Teamcenter", "AccessCheck", true,
                                        4, curUserId, EvTxt);
                                }
                                else
                                {
                                    TeamcenterHelper.RequestAccessCheckFromTcApiServer(
                                        sessionOfTheRightUser.Id,
                                        iman,
                                        cdsid,
                                        ref CdsidHasAccess,
                                        ref access_denied_event_string);
                                }
                            }
                            else
                            {
                                TeamcenterHelper.CheckJtFileAccess(iman, cdsid, ref CdsidHasAccess, ref access_denied_event_string);
                            }
                        }
                        // ForceDenyDownload records that the external check refused access, and it
                        // later selects the log message.
                        ForceDenyDownload = !CdsidHasAccess;
                        // CurUserIsAllowedViaFolder is always true inside this block, so this
                        // comes down to whether the external check refused access.
                        if (CurUserIsAllowedViaFolder && ForceDenyDownload)
                        {
                            CurUserIsAllowed = false;
                            InternalOnlyMessage += ($" CDSID '{cdsid}' doesn't have read access to ImanFileUID '{iman}'.");
                        }
                        else
                        {
                            InternalOnlyMessage += ($" CDSID '{cdsid}' has read access to ImanFileUID '{iman}'.");
                        }
                    }
                }
            }


            bool rejectBecauseOfSessionViaInvite;
            // When the setting parses as true, a refused user can still be allowed if the model is
            // saved in a running session they are invited to; this also covers users refused by
            // the external check.
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadModelIfUsedInInvitedRunningSession"],out rejectBecauseOfSessionViaInvite);
            if (!CurUserIsAllowed && rejectBecauseOfSessionViaInvite)
            {
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    //check sessions that contain this model and that the user is invited to.
                    var SessIdsHavingModel = applicationDbContext.MultiUserSessionSaves.Where(a => a.ModelId == id).Select(a => a.SessionName).ToArray();
                    // The running-session list is fetched only when some saved session references
                    // the model.
                    if (SessIdsHavingModel.Length > 0)
                    {
                        var mySessions = Global.MultiUserSessionManager.GetRunningInvitedSessionList(curUserId);
                        
                        foreach (var s in mySessions.Rows)
                        {
                            var sessId = ((DataRow)s)["Name"].ToString();
                            // Session rows are matched by their Name column against the saved
                            // session names.
                            if (SessIdsHavingModel.Contains(sessId))
                            {
                                CurUserIsAllowed = true;
                                InternalOnlyMessage += " Granted by invitation to a saved session.";
                                break;
                            }
                        }
                    }
                }
            }
            // The log reason depends on which check refused access, while the client gets the same
            // 403 text in both cases.
            if (!CurUserIsAllowed)
            {

                if (ForceDenyDownload)
                {
                    UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id,f.Name, "User rejected access by Teamcenter. "+InternalOnlyMessage.Trim());
                }
                else
                {
                    UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id,f.Name, "User doesn't have access to containing folder."+InternalOnlyMessage.Trim());
                }


                return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8) };
            }



            // Private caching keeps shared caches from storing a permission-checked file.
            CacheControlHeaderValue cacheControl = new CacheControlHeaderValue();
            cacheControl.Private = true;
            String eTag = null;
            var mediaTypeHeaderValue = new MediaTypeHeaderValue("application/octet-stream");


            var Headers = new Dictionary<String, String>();
            // A PendingUpdate: True header warns the client that this model is due to be replaced.
            if (PendingUpdateHelper.Instance.IsModelPendingUpdate(id))
            {
                Headers.Add("PendingUpdate", "True");
            }
            var weGaveTheFile = WebApiHelper.ReturnFileAsHttpResponse(request, f, eTag, cacheControl, mediaTypeHeaderValue, Headers);

            // Only a success status counts as an access event, so failed or rejected file
            // responses are not logged as downloads; HEAD requests that succeed are logged as
            // well.
            if (weGaveTheFile.IsSuccessStatusCode)
            {
                UsageLogHelper.RecordModelAccessEvent(curUserId, id,f.Name);
            }
            return weGaveTheFile;
        }

        /// <summary>
        /// Serves the PNG thumbnail with the same GUID, folder and invited-session checks as the
        /// file download, but without the external check and without failure logging after the GUID
        /// step.
        /// </summary>
        [HttpHead]
        [HttpGet]
        [Route("{id}/Thumbnail")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnVrFileThumbnail(string id, HttpRequestMessage request)
        {
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }
            String curUserId = User.Identity.GetUserId();
            Guid fileIdGuid;
            if (!Guid.TryParse(id, out fileIdGuid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            id = fileIdGuid.ToString();
            
            VRData model = new VRData(Encoding.UTF8);
            FileInfo f = model.GetCadFileThumbnail(id);
            // A missing thumbnail gives 404 before any access check is made.
            if (f == null || !f.Exists)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            bool CurUserIsAllowed = false;
            if (User.Identity.IsAuthenticated && (User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
            {
                CurUserIsAllowed = true;
            }
            else    
            {
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    string[] folderIds = FolderHelper.GetFolderIdsUserCanReadFrom(applicationDbContext, curUserId);
                    var FileParentFolder = applicationDbContext.FolderContents.Where(a => a.ContentId == id).Select(a => a.FolderId).FirstOrDefault();
                    // As in ReturnVrFile, only the first folder row of the content decides folder
                    // access.
                    CurUserIsAllowed = folderIds.Contains(FileParentFolder);

                }
            }

            bool rejectBecauseOfSessionViaInvite;
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadModelIfUsedInInvitedRunningSession"], out rejectBecauseOfSessionViaInvite);
            // This is the same invited-session fallback as the download, without the extra
            // message.
            if (!CurUserIsAllowed && rejectBecauseOfSessionViaInvite)
            {
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    //check sessions that contain this model and that the user is invited to.
                    var SessIdsHavingModel = applicationDbContext.MultiUserSessionSaves.Where(a => a.ModelId == id).Select(a => a.SessionName).ToArray();
                    if (SessIdsHavingModel.Length > 0)
                    {
                        var mySessions = Global.MultiUserSessionManager.GetRunningInvitedSessionList(curUserId);

                        foreach (var s in mySessions.Rows)
                        {
                            var sessId = ((DataRow)s)["Name"].ToString();
                            if (SessIdsHavingModel.Contains(sessId))
                            {
                                CurUserIsAllowed = true;
                                break;
                            }
                        }
                    }
                }
            }




            if (!CurUserIsAllowed)
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8) };
            }


            CacheControlHeaderValue cacheControl = new CacheControlHeaderValue();
            cacheControl.Private = true;
            // Private caching for 30 days, because thumbnails are served with no ETag to
            // revalidate against.
            cacheControl.MaxAge = new TimeSpan(30, 0, 0, 0);
            String eTag = null;
            var mediaTypeHeaderValue = new MediaTypeHeaderValue("image/png");


            // A null header dictionary means no extra headers are added to the thumbnail response.
            Dictionary<String, String> Headers = null;
            return WebApiHelper.ReturnFileAsHttpResponse(request, f, eTag, cacheControl, mediaTypeHeaderValue, Headers);
        }




        /// <summary>
        /// Accepts an upload at either route and hands the whole request, with the caller's id, to
        /// VRData.ReceiveUploadSingleForm, which produces the response.
        /// </summary>
        [HttpPost]
        [Route("")]
        [Route("upload")]
        [EnableCors("*", "*", "*", "ETag")]
        public async Task<HttpResponseMessage> ReceiveInputData(HttpRequestMessage request)
        {
            // The same OWIN fallback as the download handlers, so the user id can be resolved when
            // User is not set.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
             }
            string curUserId = User.Identity.GetUserId();
                       
            return await VRData.ReceiveUploadSingleForm(request, curUserId);
            
        }

   }
}
