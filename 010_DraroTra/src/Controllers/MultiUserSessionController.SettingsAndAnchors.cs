/*
 * Serves two features over Web API. The first is create, read, update and delete endpoints for
 * default multi-user session settings, stored through ApplicationDbContext. The second is
 * endpoints that download or upload the anchor file of a multi-user session. The settings
 * endpoints share one pattern: an Admin role check first, then the body parsed as form data or
 * JSON into a NameValueCollection, then a short-lived database context per request. The anchor
 * endpoints find a session through Global.MultiUserSessionManager, by instance id or by name, and
 * use the session's ReceivingAnchor flag to turn away downloads and further uploads while an
 * upload is being written. Successful changes and downloads are recorded with UsageLogHelper.
 */
using System;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Microsoft.AspNet.Identity;
using System.Web.Http.Cors;
using DraroTra.Logic;
using System.Text;
using DraroTra.EFContext.Application;
using System.IO;
using System.Configuration;
using System.Net.Http.Formatting;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Threading.Tasks;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        #region CRUD webapi for MultiUserSession DefaultSettings objects

        /// <summary>
        /// Returns every default setting as JSON sorted by Name, for Admin users only. Each route
        /// is also reachable under the absolute MultiUserSession prefix, and CORS exposes the ETag
        /// header to browsers.
        /// </summary>
        [HttpGet, Route("Settings"), Route("~/MultiUserSession/Settings"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetSettings(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // A non-null result means the caller lacks the Admin role. That response is returned
            // as-is, before any database access.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            // The rows are copied into a DataTable so that its DefaultView can sort them and
            // JsonHelper can serialize the table.
            var dt = new DataTable("Settings");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Value", typeof(string));

            using (var context = new ApplicationDbContext())
            {
                foreach (var s in context.DefaultMultiUserSessionSettings.Select(r => r))
                {
                    var row = dt.Rows.Add();
                    row["Id"] = s.Id;
                    row["Name"] = s.Name;
                    row["Value"] = s.Value;
                    // AcceptChanges marks each new row as unchanged, so the table holds no
                    // pending-add state when it is copied and serialized.
                    row.AcceptChanges();
                }
            }


            // Setting Sort on the view does not reorder the table itself. ToTable copies the rows
            // into a new table in view order, so the serialized output is ordered by Name.
            var dv = dt.DefaultView;
            dv.Sort = "Name asc";
            dt = dv.ToTable();

            string jsonString = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            return response;
        }

        /// <summary>
        /// Adds a DefaultMultiUserSessionSettings object to server
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost, Route("Settings"), Route("~/MultiUserSession/Settings"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AddSetting(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            // The media type falls back to an empty string when the Content-Type header or its
            // MediaType is missing, so the JSON comparison below never dereferences null.
            var requestContentTypeMtype = request.Content.Headers.ContentType;
            var requestContentMediaType = requestContentTypeMtype != null
                && requestContentTypeMtype.MediaType != null
                    ? requestContentTypeMtype.MediaType : "";

            NameValueCollection parsedFormData = null;

            // Form-encoded and JSON bodies are both reduced to a NameValueCollection. Any other
            // content type leaves parsedFormData null.
            if (request.Content.IsFormData())
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentMediaType == "application/json")
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value of each field is used when the body repeats a key.
            var name = WebApiHelper.GetValuesFromNvc(parsedFormData, "Name").FirstOrDefault();
            var value = WebApiHelper.GetValuesFromNvc(parsedFormData, "Value").FirstOrDefault();

            bool svInput = true;
            // Both Name and Value must be non-blank. Invalid input still reaches the lookup below
            // but never creates a row, and the request ends as 400.
            if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(value))
            {
                svInput = false;
            }

            bool addedSetting = true;
            using (var context = new ApplicationDbContext())
            {
                // Duplicates are judged on the exact Name and Value pair, so one Name may hold
                // several rows with different Values. Example: with (Timeout, 30) stored, posting
                // (Timeout, 30) adds nothing and returns 404, while (Timeout, 60) adds a second
                // row with a new Guid Id.
                var setting = context.DefaultMultiUserSessionSettings
                    .Where(a => a.Name == name && a.Value == value)
                    .FirstOrDefault();

                if (setting == null && svInput)
                {
                    // The Id is generated on the server as a Guid string, so any Id sent in the
                    // request body is ignored here.
                    setting = new DefaultMultiUserSessionSetting
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = name,
                        Value = value
                    };
                    context.DefaultMultiUserSessionSettings.Add(setting);
                    context.SaveChanges();
                }
                else
                {
                    addedSetting = false;
                }
            }

            // Outcomes: a created row gives 200 and a usage log entry, blank input gives 400, and
            // an existing identical pair gives 404 with no body.
            if (addedSetting)
            {
                UsageLogHelper.AddUsageLogEntry(
                    "DefaultMultiUserSessionSettings", "Add", true, 2, User.Identity.GetUserId(), 
                    $"Added setting: Name={name}, Value={value}"
                );

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("DefaultMultiUserSessionSettings add successful", Encoding.UTF8);
            }
            else if(!svInput)
            { 
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }

        /// <summary>
        /// Updates one or more DefaultMultiUserSetting objects on server to have same Name and Value as DefaultMultiUserSetting object in request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut, Route("Settings"), Route("~/MultiUserSession/Settings"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditSettings(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }


            var requestContentTypeMtype = request.Content.Headers.ContentType;
            var requestContentMediaType = requestContentTypeMtype != null
                && requestContentTypeMtype.MediaType != null
                    ? requestContentTypeMtype.MediaType : "";

            NameValueCollection parsedFormData = null;

            if (request.Content.IsFormData())
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentMediaType == "application/json")
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // The row is selected by Id alone. Name and Value are copied onto it exactly as
            // received, so a field absent from the body is written as null.
            var id = WebApiHelper.GetValuesFromNvc(parsedFormData, "Id").FirstOrDefault();
            var name = WebApiHelper.GetValuesFromNvc(parsedFormData, "Name").FirstOrDefault();
            var value = WebApiHelper.GetValuesFromNvc(parsedFormData, "Value").FirstOrDefault();

            bool svInput = true;
            // A blank Id marks the input invalid. When no row matches, this flag decides between
            // 400 for a blank Id and 404 for an unknown one.
            if (String.IsNullOrWhiteSpace(id))
            {
                svInput = false;
            }

            bool editedSetting = true;
            using (var context = new ApplicationDbContext())
            {
                var setting = context.DefaultMultiUserSessionSettings
                    .Where(a => a.Id == id)
                    .FirstOrDefault();

                if (setting != null)
                {
                    setting.Name = name;
                    setting.Value = value;
                    // The context tracks the entity it just loaded, so changing its properties and
                    // calling SaveChanges issues the update without attaching it again.
                    context.SaveChanges();
                }
                else
                {
                    editedSetting = false;
                }
            }

            // The usage log entry for an edit records the Name and Value that were written.
            if (editedSetting)
            {
                UsageLogHelper.AddUsageLogEntry(
                    "DefaultMultiUserSessionSettings", "Edit", true, 2, User.Identity.GetUserId(),
                    $"Added setting: Name={name}, Value={value}"
                );

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("DefaultMultiUserSessionSettings edit successful", Encoding.UTF8);
            }
            else if (!svInput)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }

        /// <summary>
        /// Deletes the DefaultMultiUserSetting object that matches the request object
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpDelete, Route("Settings"), Route("~/MultiUserSession/Settings"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteSettings(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
            {
                return response;
            }

            var requestContentTypeMtype = request.Content.Headers.ContentType;
            var requestContentMediaType = requestContentTypeMtype != null
                && requestContentTypeMtype.MediaType != null
                    ? requestContentTypeMtype.MediaType : "";

            NameValueCollection parsedFormData = null;

            if (request.Content.IsFormData())
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentMediaType == "application/json")
            {
                parsedFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // All values of the Id field are taken, so one request can delete several settings;
            // for example, a form body Id=a&Id=b removes both rows.
            var idValues = WebApiHelper.GetValuesFromNvc(parsedFormData, "Id");

            bool svInput = true;

            bool deletedSetting = true;
            using (var context = new ApplicationDbContext())
            {
                var setting = new List<DefaultMultiUserSessionSetting>();
                // Each id is looked up separately, and ids with no matching row are skipped rather
                // than failing the request.
                foreach (var id in idValues)
                {
                    var objectToDelete = context.DefaultMultiUserSessionSettings
                        .Where(a => a.Id == id)
                        .FirstOrDefault();
                    if (objectToDelete != null)
                    {
                        setting.Add(objectToDelete);
                    }
                }
                // RemoveRange with an empty list followed by SaveChanges deletes nothing. The
                // response is therefore OK whenever no exception escapes, even when none of the
                // ids matched.
                context.DefaultMultiUserSessionSettings.RemoveRange(setting);
                context.SaveChanges();
                deletedSetting = true;
            }

            if (deletedSetting)
            {
                UsageLogHelper.AddUsageLogEntry(
                    "DefaultMultiUserSessionSettings", "Delete", true, 2, User.Identity.GetUserId(), null
                );

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("DefaultMultiUserSessionSettings delete successful", Encoding.UTF8);
            }
            else if (!svInput)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return response;
        }

        #endregion
        #region API for managing MultiUserSession Anchors

        /// <summary>
        /// Download anchor using instanceId to identify the MultiUserSession
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpHead, HttpGet, Route("{instanceId}/Anchor"), Route("~/MultiUserSession/{instanceId}/Anchor")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAnchorForSession1(string instanceId, HttpRequestMessage request)
        {
            // When the controller's User is not populated, the principal is taken from the OWIN
            // authentication context so the logging calls below can read the user id.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

            // An unknown instance id gives 404 before any file system access.
            var mus = Global.MultiUserSessionManager.GetSessionInstance(instanceId);
            if (mus == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            string sessionName = mus.Name;

            // While an upload for this session is in progress the anchor file may be only partly
            // written. The caller gets 202 instead of the file.
            if (mus.ReceivingAnchor)
            {
                return new HttpResponseMessage(HttpStatusCode.Accepted);
            }

            var anchorFilepath = mus.GetAnchorFilepath();
            FileInfo anchorFi = null;
            string anchorFileName = null;

            // A null path or a missing file leaves anchorFi null, which leads to the 204 branch
            // below.
            if (anchorFilepath != null && File.Exists(anchorFilepath))
            {
                anchorFileName = Path.GetFileName(anchorFilepath);
                anchorFi = new FileInfo(anchorFilepath);
            }

            // A missing anchor is answered with 204 and a DownloadFail usage log entry rather than
            // an error status.
            if (anchorFi == null || !anchorFi.Exists)
            {
                var response = new HttpResponseMessage(HttpStatusCode.NoContent);
                var message = $"Couldn't find anchor file in session data for {sessionName}.";
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "DownloadFail", true, 1, User.Identity.GetUserId(), message);
                return response;
            }

            #region assemble arguments for early validation and response caching

            string eTag = null;
            // The response is marked private for caching and the body is sent as a generic octet
            // stream. No ETag value and no extra headers are passed to the helper.
            var cacheControl = new CacheControlHeaderValue
            {
                Private = true,
            };
            var contentType = new MediaTypeHeaderValue("application/octet-stream");
            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();

            #endregion

            // The helper receives the controller's Request together with the FileInfo and header
            // settings, and its response serves both the HEAD and GET verbs of this action.
            var response1 = WebApiHelper.ReturnFileAsHttpResponse(Request, anchorFi, eTag, cacheControl, contentType, additionalHeaders);

            // Only successful responses are logged as downloads. Failures from the helper are
            // returned without a log entry.
            if (response1.IsSuccessStatusCode)
            {
                var message = $"User {User.Identity.GetUserId()} downloaded session anchor {anchorFileName} for {sessionName}.";
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "Download", true, 1, User.Identity.GetUserId(), message);
            }

            return response1;
        }

        /// <summary>
        /// Download anchor using SessionName to identify MultiUserSession instance
        /// </summary>
        /// <param name="SessionName"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpHead, HttpGet, Route("Anchor/{SessionName}"), Route("~/MultiUserSession/Anchor/{SessionName}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAnchorForSession2(string SessionName, HttpRequestMessage request)
        {
            // The principal is filled in from the OWIN context when missing, as in
            // ReturnAnchorForSession1, so the logging below can read the user id.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

            // GetSession finds the session by its name. From here on the steps match
            // ReturnAnchorForSession1, including 202 during an upload and 204 when no anchor file
            // exists.
            var mus = Global.MultiUserSessionManager.GetSession(SessionName);
            if (mus == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            if (mus.ReceivingAnchor)
            {
                return new HttpResponseMessage(HttpStatusCode.Accepted);
            }

            var anchorFilepath = mus.GetAnchorFilepath();
            FileInfo anchorFi = null;
            string anchorFileName = null;

            if (anchorFilepath != null && File.Exists(anchorFilepath))
            {
                anchorFileName = Path.GetFileName(anchorFilepath);
                anchorFi = new FileInfo(anchorFilepath);
            }

            if (anchorFi == null || !anchorFi.Exists)
            {
                var response = new HttpResponseMessage(HttpStatusCode.NoContent);
                var message = $"Couldn't find anchor file in session data for {SessionName}.";
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "DownloadFail", true, 1, User.Identity.GetUserId(), message);
                return response;
            }

            #region assemble arguments for early validation and response caching

            string eTag = null;
            var cacheControl = new CacheControlHeaderValue
            {
                Private = true,
            };
            var contentType = new MediaTypeHeaderValue("application/octet-stream");
            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();

            #endregion

            var response1 = WebApiHelper.ReturnFileAsHttpResponse(Request, anchorFi, eTag, cacheControl, contentType, additionalHeaders);

            if (response1.IsSuccessStatusCode)
            {
                var message = $"User {User.Identity.GetUserId()} downloaded session anchor {anchorFileName} for {SessionName}.";
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionAnchor", "Download", true, 1, User.Identity.GetUserId(), message);
            }

            return response1;
        }

        /// <summary>
        /// Uploads a anchor and associates it with MultiUserSession indicated by instanceId parameter
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost, Route("{instanceId}/Anchor"), Route("~/MultiUserSession/{instanceId}/Anchor")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveAnchorForSession1(string instanceId, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // A non-null result from RedirectNullContent ends the request before the multipart
            // check or any session lookup.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            // Only multipart bodies are accepted, because the file parts are read with
            // MultipartFormDataStreamProvider. Other content types get 415.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            MultiUserSession mus = Global.MultiUserSessionManager.GetSessionInstance(instanceId);

            if (mus == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                return response;
            }

            // A second upload for the same session while one is running is refused with 202 rather
            // than queued.
            if (mus.ReceivingAnchor)
            {
                response = new HttpResponseMessage(HttpStatusCode.Accepted);
                return response;
            }

            // The flag is set before any disk work and cleared on every exit after it: fault or
            // cancel, no files, success, and the catch block. An exit path that skipped clearing
            // it would leave downloads of this session answering 202.
            mus.ReceivingAnchor = true;
            try
            {
                // Path.Combine throws when the DataDir app setting is missing. That lands in the
                // catch block, which returns 500 and clears the flag.
                var dataDir = Path.Combine(
                    System.Configuration.ConfigurationManager.AppSettings["DataDir"],
                    "MultiUserSessionData");
                if (!String.IsNullOrEmpty(dataDir) && !Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }


                var anchorDir = Path.Combine(dataDir, "Anchors");
                if (!Directory.Exists(anchorDir))
                {
                    Directory.CreateDirectory(anchorDir);
                }
                // The provider writes each uploaded file part to a temporary file in the Anchors
                // directory and records its local path in FileData.
                var streamProvider = new MultipartFormDataStreamProvider(anchorDir);

                // The awaited continuation runs inside the try block, so an exception thrown while
                // moving the file propagates through await to the catch block below.
                return await request.Content.ReadAsMultipartAsync(streamProvider)
                    .ContinueWith<HttpResponseMessage>(t =>
                {
                    // A faulted or cancelled read is logged both to the exception file and to the
                    // usage log. The client gets 500 with both flags shown in the message.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        mus.ReceivingAnchor = false;

                        string faultString = $"Faulted = {t.IsFaulted}, Canceled = {t.IsCanceled}";
                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        UsageLogHelper.AddUsageLogEntry(
                            "MultiUserSessionAnchorUpload",
                            "FileUploadFailed", true, 1, User.Identity.GetUserId(),
                            null);

                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent(
                            $"Upload failed.{faultString}", Encoding.UTF8);
                        return response;
                    }

                    var fileData = streamProvider.FileData;

                    // A multipart body that holds no file part gives 400.
                    if(fileData.Count <= 0)
                    {
                        mus.ReceivingAnchor = false;

                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("No files received", Encoding.UTF8);
                        return response;
                    }

                    // Only the first file part becomes the anchor.
                    var localFileName = fileData[0].LocalFileName;

                    // Move Anchor file into place with MUS reference for file name
                    var anchorFile = Path.Combine(anchorDir, mus.InstanceId);
                    // File.Copy without the overwrite flag throws when the target exists, so the
                    // previous anchor for this instance is deleted first. The temporary upload
                    // file is removed after the copy.
                    if (File.Exists(anchorFile))
                    {
                        File.Delete(anchorFile);
                    }
                    File.Copy(localFileName, anchorFile);
                    File.Delete(localFileName);

                    mus.ReceivingAnchor = false;

                    var message = $"User {User.Identity.GetUserId()} uploaded an Anchor for MultiUserSession {mus.Name}.";
                    UsageLogHelper.AddUsageLogEntry(
                        "MultiUserSessionAnchor",
                        "FileUpload", true, 1, User.Identity.GetUserId(), message);
                    // The arrival is also recorded in the session's own event log, in addition to
                    // the usage log.
                    mus.LogAnEvent("Anchor","Received",null,false, null);

                    var responseString = "Ok";
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(
                        responseString, Encoding.UTF8);
                    return response;
                });
            }
            catch(Exception e)
            {
                // Clearing the flag here covers failures anywhere after it was set, including
                // exceptions from the continuation. Details go to the usage log at level 2, and
                // the client sees only a generic 500 message.
                mus.ReceivingAnchor = false;

                var exceptionMessage = ExceptionUtility.WriteExceptionToString(e, true);
                UsageLogHelper.AddUsageLogEntry(
                    "MultiUserSessionAnchor",
                    "UploadError", true, 2, User.Identity.GetUserId(),
                    $"Exception raised during upload handling. {exceptionMessage}");

                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(
                    "Server side error", Encoding.UTF8);
                return response;
            }
        }


        #endregion
     }
}
