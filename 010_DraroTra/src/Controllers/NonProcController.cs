/*
 * Serves the REST endpoints under the NonProc route for files that sit outside the
 * model-processing pipeline. These cover listing, single-file download, whole or byte-range
 * chunked upload, editing of name, type, folder, model links and properties, bulk folder moves,
 * deletion, and upkeep of the external directory lists that are scanned into the same table.
 * Uploads land first under DataDir/InputData, or DataDir/PartialUploads for chunks, and are then
 * copied into DataDir/NonProc/<new id>/. From there they are recorded as NonProcFile rows, linked
 * to models and placed in a folder through UserUploadHelper. Access decisions rest on the Admin
 * and SubAdmin roles and on FolderHelper permission levels, with short-lived ApplicationDbContext
 * instances for each unit of work. List-style replies are JSON or XML depending on the Accept
 * header, built by shared WebApiHelper serializers, and most outcomes, denials included, go to the
 * usage log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.IO;
using DraroTra.Models;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using System.Text;
using DraroTra.EFModels.FileConversion;
using System.Data.Entity;
using System.Configuration;
using DraroTra.EFContext.JobManager;
using System.Security.Principal;
using Microsoft.Owin;
using FileConverterManager;
using System.Web;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.Meta;
using DraroTra.EFModels.JobManager;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Routes every action under the NonProc prefix. Each action opts into CORS for any origin,
    /// header and method, and exposes the ETag response header so cross-origin browser clients can
    /// read it.
    /// </summary>
    [RoutePrefix("NonProc")]
    public class NonProcController : ApiController
    {
        // Get the list of NonProcFiles
        [HttpGet]
        [Route("")]
        // GET NonProc
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage ReturnNonProcFileList(
            System.Net.Http.HttpRequestMessage request)
        {
            // Extract out the accept format
            string acceptType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.
                    Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }

            // Extract out the user details
            string userId = User.Identity.GetUserId();
            // SubAdmin is treated exactly like Admin here. Both take the admin listing query
            // below, which receives the same arguments as the ordinary per-user query.
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");

            // Extract out the *common* DataTable additional parameters
            int startIndex = -1;
            // -1 is the "not set" marker for paging. The response code later treats the list as
            // partial only when the parsing helper replaced both startIndex and pageSize.
            int pageSize = -1;
            string sortProperty = "ModifiedDate";
            string sortOrder = "desc";
            string sortProperty2 = null;
            Dictionary<string, object> postBodyQueryValues = null;
            // Fills the paging, sort and extra filter values from the Bootstrap Table request
            // parameters through ref arguments. Any argument the helper leaves untouched keeps the
            // default assigned just above.
            WebApiHelper.ParseBootstrapTableQueryValues( request,
                 ref startIndex, ref pageSize,
                 ref sortProperty, ref sortOrder,
                 ref sortProperty2,
                 ref postBodyQueryValues);
            // The helper can hand back blank sort values, so the defaults are restored afterwards:
            // newest ModifiedDate first.
            if (string.IsNullOrWhiteSpace(sortProperty))
            {
                sortProperty = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }


            // The "GET" command we are handling is a REST standard 
            // and will thus have "query string" items that the
            // HTTP infrastructure has already parsed out for as. 
            // We need to extract the appropriate query string
            // items that we recognise and construct our response 
            // appropriately.
            KeyValuePair<string, string>[] queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();

            // Extract out the datatypes the caller is interested in
            string[] requestedDataTypes =
                queryNameValuePairs.Where(a => string.Compare(a.Key, "DataType", true) == 0).
                Select(a => a.Value).ToArray();

            // Extract out the folder details the caller is interested in
            string projectId =
                queryNameValuePairs.Where(a => string.Compare(a.Key, "ProjectId", true) == 0 ||
                    string.Compare(a.Key, "FolderId", true) == 0).Select(a => a.Value).FirstOrDefault();


            // extract out any additional filter parameters
            Boolean hideCommon = false;
            // HideCommon and AssocModels are matched case-insensitively. A missing or unparsable
            // value leaves the flag false because TryParse writes false on failure. For example,
            // HideCommon=yes gives false, HideCommon=TRUE gives true.
            Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "HideCommon", true) == 0).Select(a => a.Value).FirstOrDefault(), out hideCommon);

            Boolean assocModels = false;
            Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "AssocModels", true) == 0).Select(a => a.Value).FirstOrDefault(), out assocModels);

            // Get a list of NonProc files that the current user can read from
            VRData vrd = new VRData(Encoding.UTF8);
            // Filled by the data layer through ref with the count of all matches before paging,
            // for the total that paged replies carry.
            int totalCount = 0;

            DataTable dt = null;
            // Both branches take identical arguments and differ only in the query method chosen by
            // the role check above. All requested DataType values, the first ProjectId or FolderId
            // value and the two flags are passed straight through.
            if (isAdmin) {
                dt = vrd.GetNonProcFileListDataTableAdmin(
                     userId,
                     startIndex,
                     pageSize,
                     sortProperty,
                     sortOrder,
                     sortProperty2,
                     postBodyQueryValues,
                     requestedDataTypes,
                     projectId,
                     hideCommon,
                     assocModels,
                     ref totalCount);
            } else { 
                dt = vrd.GetNonProcFileListDataTable(
                     userId,
                     startIndex,
                     pageSize,
                     sortProperty,
                     sortOrder,
                     sortProperty2,
                     postBodyQueryValues,
                     requestedDataTypes,
                     projectId,
                     hideCommon,
                     assocModels,
                     ref totalCount);
            }

            // Check if the special CRC (special format, not literal CRC32 requested
            // as an exception)
            string queryCrcOnlyStr = queryNameValuePairs.Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            Boolean queryCrcOnly = false;
            // Unlike the other query keys, crc_only is matched case-sensitively, so CRC_ONLY=true
            // is ignored. A missing key becomes "false", and any value that does not parse as a
            // boolean also leaves the normal table reply in place.
            if (queryCrcOnlyStr == null) queryCrcOnlyStr = "false";
            if ((Boolean.TryParse(queryCrcOnlyStr, out queryCrcOnly)) && (queryCrcOnly))
            {
                // Short-circuits with whatever DataTableToSha1StringResponse builds from the table
                // already fetched, in place of the rows themselves. The Accept header is not
                // consulted for this case.
                return WebApiHelper.DataTableToSha1StringResponse(dt);
            }


            // Construct response according to accept headers
            if (acceptType.Contains("application/json"))
            {
                // Return as JSON object in format:
                // {"total":<nnn>,"rows":[{<row1>},{<row1>},..{<row1>}]}
                bool isPartialList = ((startIndex != -1) && (pageSize != -1));
                // isPartialList lets the helper emit the {total, rows} form for paged requests.
                // For example, startIndex 20 and pageSize 10 make the list partial with totalCount
                // of all matches, while a request without paging leaves both at -1 and sends the
                // list as complete.
                return WebApiHelper.DataTableToJsonResponse( dt,
                     isPartialList, totalCount);

            }
            else
            {
                // Return simple array with the requested portion.
                bool useAltType = ((startIndex != -1) && (pageSize != -1));
                // Each row becomes a NonProcFile element. useAltType mirrors the JSON partial-list
                // test, and totalCount travels along for the paged XML form.
                return WebApiHelper.DataTableToXmlResponse( dt,
                     "NonProcFile", true, useAltType,
                     totalCount);
            }

        }

        // Get an individual file by Id
        [HttpHead]
        [HttpGet]
        // Head and Get both call this method
        [Route("{id}")]
        // GET NonProc/5
        // HEAD NonProc/5
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage ReturnNonProcFile(
            string id, System.Net.Http.HttpRequestMessage request)
        {
            // Claims identity is null when not explicitly allow anonymous
            // https://stackoverflow.com/questions/31465786/getuserid-returns-null
            if (User == null)
            {
                // Serves one NonProc file for both GET and HEAD. When the controller principal is
                // unset, the OWIN authentication user is adopted so the id lookup and role checks
                // below have an identity to work with.
                User = request.GetOwinContext().Authentication.User;
            }
            string userId = User.Identity.GetUserId();

            // Check requested id is valid
            Guid guid;
            // The id must parse as a GUID. Anything else is logged as an access failure and
            // answered with 404 rather than 400, the same answer an unknown file gets.
            if (!Guid.TryParse(id, out guid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            // Normalises to the lowercase, hyphenated form used as the stored key. For example,
            // "{0A1B2C3D-0000-0000-0000-00000000000F}" becomes
            // "0a1b2c3d-0000-0000-0000-00000000000f".
            id = guid.ToString();

            VRData vrd = new VRData(Encoding.UTF8);

            FileInfo fi = null;

            // The context is disposed straight after the lookup; only the FileInfo returned by
            // GetNonProcFile is kept for streaming.
            using (var ctx = new ApplicationDbContext())
            {
                fi = vrd.GetNonProcFile(ctx, id);
            }

            // A database row whose file has vanished from disk is also reported as 404. fi?.Name
            // keeps the log call valid when no row matched at all.
            if ((fi == null) || !fi.Exists)
            {
                var result3 = new HttpResponseMessage(HttpStatusCode.NotFound);
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, fi?.Name, "File not found");
                return result3;
            }

            // Check the user can access
            bool canAccess = false;
            // Admin and SubAdmin need an authenticated identity plus the role. Everyone else is
            // granted access only when the folder holding this content id is among the folders
            // FolderHelper reports as readable for them.
            if (User.Identity.IsAuthenticated && (User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
            {
                // Admin or SubAdmin can access anything
                canAccess = true;
            }
            else
            {
                // Otherwise check if the file is in the list of folders the user has read access to.
                using (var ctx = new ApplicationDbContext())
                {
                    string[] readFolders
                        = FolderHelper.GetFolderIdsUserCanReadFrom(ctx, userId);
                    // Only the first FolderContents row for the id is consulted, so a file linked
                    // into several folders is judged by one of them.
                    string folderId = ctx.FolderContents.Where(a => a.ContentId == id).Select(a => a.FolderId).FirstOrDefault();
                    canAccess = readFolders.Contains(folderId);
                }
            }

            // Return unauthroized if the file wasn't in any of the folders
            // the current user can read from
            if (!canAccess)
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, fi.Name, "User doesn't have access to containing folder");
                // Denial is a 403 with a plain-text hint, plus a usage-log entry naming the file.
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent("Please log in with an account with sufficient privileges", System.Text.Encoding.UTF8)
                };
            }

            // Deduce media type based on file extension
            System.Net.Http.Headers.MediaTypeHeaderValue mediaType
                = new MediaTypeHeaderValue("application/octet-stream");
            // The content type comes from the file extension alone, compared case-insensitively.
            // .png, .jpg/.jpeg, .bmp, .webp and .avif map to image types, and everything else,
            // documents included, stays application/octet-stream.
            if (fi.Name.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase))
            {
                mediaType = new MediaTypeHeaderValue("image/png");
            }
            else if ((fi.Name.EndsWith(".jpeg", StringComparison.InvariantCultureIgnoreCase)) ||
                (fi.Name.EndsWith(".jpg", StringComparison.InvariantCultureIgnoreCase)))
            {
                mediaType = new MediaTypeHeaderValue("image/jpeg");                
            }
            else if (fi.Name.EndsWith(".bmp", StringComparison.InvariantCultureIgnoreCase))
            {
                mediaType = new MediaTypeHeaderValue("image/bmp");
            }
            else if (fi.Name.EndsWith(".webp", StringComparison.InvariantCultureIgnoreCase))
            {
                mediaType = new MediaTypeHeaderValue("image/webp");
            }
            else if (fi.Name.EndsWith(".avif", StringComparison.InvariantCultureIgnoreCase))
            {
                mediaType = new MediaTypeHeaderValue("image/avif");
            }


            // No attachment name is supplied; any Content-Disposition choice is left to
            // ReturnFileAsHttpResponse.
            string attachmentFileName = null;

            // Private caching lets the requesting browser keep the file while telling shared
            // caches not to store it, since access depends on who is asking.
            var cacheControlHeader = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                Private = true
            };
           
            // Send the headers and then the file to the client
            Dictionary<string, string> customHeaders = new Dictionary<string, string>();
            // The helper builds the whole reply from the request and the file. The empty
            // customHeaders dictionary adds no extra headers.
            var result = WebApiHelper.ReturnFileAsHttpResponse(
                request: request,
                filepath: fi,
                attachmentFileName: attachmentFileName,
                cacheControlHeader: cacheControlHeader,
                mediaType: mediaType,
                customHttpHeaders: customHeaders);

            // Record the "Fetch Model" as a usage log event if returning the 
            // file was successful.
            if (result.IsSuccessStatusCode)
            {
                // Only a success status from the helper is logged as an access event; any other
                // result is returned without an access record.
                UsageLogHelper.RecordModelAccessEvent(
                     userId,
                     id,
                     fi.Name,
                     null);
            }

            return result;
        }

        // Receive a new model NonProcFile
        [HttpPost]
        [Route("")]
        [Route("upload")]
        // POST NonProc -- compatible with url =  {url}/NonProc or {url}/NonProc/Upload
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<System.Net.Http.HttpResponseMessage> ReceiveNonProcFile(
             System.Net.Http.HttpRequestMessage request)
        {
            // Treat "not logged in" as a redirect event - so we don't send back the full app.
            HttpResponseMessage resp = null;
            // Accepts an upload. An anonymous caller gets a 403 carrying the same one-row JSON
            // table shape (name, size, jobId, fileId, error) that upload clients read. The
            // redirect response the helper produced is discarded in favour of this table.
            resp = WebApiHelper.RedirectAnonymousUsers(User);
            if (resp != null)
            {
                DataTable dt1 = new DataTable("files");
                dt1.Columns.Add("name", typeof(string));
                dt1.Columns.Add("size", typeof(int));
                dt1.Columns.Add("jobId", typeof(int));
                dt1.Columns.Add("fileId", typeof(string));
                dt1.Columns.Add("error", typeof(string));
                var dr1 = dt1.NewRow();
                dr1["error"] = "You are not logged in. Please log in with an account with sufficient privileges";
                dt1.Rows.Add(dr1);
                string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt1, true, true, false, true);
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden);
                resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                return resp;
            }

            // Treat submitting a null file as a redirect request (i.e. to the view page).
            resp = WebApiHelper.RedirectNullContent(request: request);
            if (resp != null)
            {
                return resp;
            }

            // On all other occasions request content 
            // must be "MultiPartFormData" mime type. Check it.
            if (!Request.Content.IsMimeMultipartContent())
            {
                // Anything that is not multipart/form-data is refused with 415 before any
                // directory is created or touched.
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                resp.Content = new StringContent("MimeType must be multipart/form-data");
                return resp;
            }

            // Check the user is logged in and has Admin or CadFileUploaded roles
            if ((!User.IsInRole("Admin")) && (!User.IsInRole("CadFileUploader")) && (!User.IsInRole("SubAdmin")))
            {
                // Uploading needs Admin, SubAdmin or CadFileUploader. A refusal is logged and
                // returned as a 403 JSON table whose error text names the account.
                string msg = string.Format("User does not have permission to upload files.");
                UsageLogHelper.AddUsageLogEntry(
                     "FileUpload",
                     "Denied",
                     true,
                     1,
                     User.Identity.GetUserId(),
                     msg);
                DataTable dt1 = new DataTable("files");
                dt1.Columns.Add("name", typeof(string));
                dt1.Columns.Add("size", typeof(int));
                dt1.Columns.Add("jobId", typeof(int));
                dt1.Columns.Add("fileId", typeof(string));
                dt1.Columns.Add("error", typeof(string));
                var dr1 = dt1.NewRow();
                dr1["error"] = "Your account '" + User.Identity.GetUserName() + "' is not permitted to upload files. Please log in with an account with sufficient privileges";
                dt1.Rows.Add(dr1);
                string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt1, true, true, false, true);
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.Forbidden);
                resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                return resp;
            }


            // Everything below runs inside one try. An exception thrown inside either awaited
            // continuation faults its task, resurfaces at the await and ends in the catch blocks'
            // generic 500 reply.
            try
            {
                // Determine the input and output directory absolute paths from the user file
                // location.
                string asDataDir = ConfigurationManager.AppSettings["DataDir"];
                // DataDir from application settings is the root for InputData, NonProc and
                // PartialUploads. Each directory is created on demand, so an empty data directory
                // works without setup.
                string inputDataDir = System.IO.Path.Combine(asDataDir, "InputData");
                // Create InputData folder if it doesn't exist yet
                if (!Directory.Exists(inputDataDir))
                {
                    Directory.CreateDirectory(inputDataDir);
                }

                // Create NonProc folder if it doesn't exist yet
                string asNonProcDir = System.IO.Path.Combine(asDataDir, "NonProc");
                if (!Directory.Exists(asNonProcDir))
                {
                    Directory.CreateDirectory(asNonProcDir);
                }

                bool isChunked = false;
                if ((Request.Content.Headers.ContentRange != null) && (Request.Content.Headers.ContentRange.HasRange)
                    && Request.Content.Headers.ContentRange.HasLength)
                {
                    isChunked = true;
                }

                // Result table returned to upload clients. The info column exists only in this
                // table, not in the early error tables, and jobId stays empty in every row this
                // action writes.
                DataTable dt = new DataTable("files");
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("size", typeof(int));
                dt.Columns.Add("jobId", typeof(int));
                dt.Columns.Add("fileId", typeof(string));
                dt.Columns.Add("error", typeof(string));
                dt.Columns.Add("info", typeof(string));

                // Whole-file path: the entire file arrives in this request and is saved under a
                // fresh InputData/<guid> directory before anything else is checked.
                if (!isChunked)
                {

                    // Get guid for the upload
                    string fileGuid;
                    string newDir;

                    // Generate a guid for the file directory
                    bool exists = false;
                    // Draws GUIDs until one does not name an existing directory, so an earlier
                    // upload's directory is never shared.
                    do
                    {
                        fileGuid = Guid.NewGuid().ToString();
                        newDir = System.IO.Path.Combine(inputDataDir, fileGuid);
                        exists = System.IO.Directory.Exists(newDir);
                    } while (exists);
                    // Make the directory
                    Directory.CreateDirectory(newDir);

                    // Create new multi form provider which saves file
                    // to the directory.
                    CustomMultipartFormDataStreamProvider streamProvider
                        = new CustomMultipartFormDataStreamProvider(newDir);

                    // Read the submitted files from the request's content and save
                    // to the streamProvider we just created.
                    return await Request.Content.ReadAsMultipartAsync(streamProvider)
                        .ContinueWith<HttpResponseMessage>(t =>
                    {
                        // The continuation runs once the multipart body has been written to disk.
                        // A faulted or cancelled read skips to the failure reply at the bottom of
                        // the lambda.
                        if ((!t.IsFaulted) && (!t.IsCanceled))
                        {
                            // Get the Form data
                            var formDataNvc = streamProvider.FormData;
                            // UploadFolder selects the destination kind: User, Project, Self or
                            // Common. Any other value, a missing field included, is replaced by
                            // Self further down.
                            string uploadFolder = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "UploadFolder").FirstOrDefault();
                            string uploadToUser = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "UploadToUser").FirstOrDefault();
                            // Each target id falls back to the WebForms dropdown field name when
                            // the plain field is absent, so both form styles can post here.
                            if (uploadToUser == null) {
                                uploadToUser = WebApiHelper.GetValuesFromNvc(
                                    formDataNvc, "ctl00$MainContent$UserDropdownList").FirstOrDefault();
                            }
                            string uploadToProject = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "UploadToProject").FirstOrDefault();
                            if (uploadToProject == null) { 
                                uploadToProject = WebApiHelper.GetValuesFromNvc(
                                    formDataNvc, "ctl00$MainContent$ProjectDropdownList").FirstOrDefault();
                            }
                            string subFolderId = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "SubFolderId").FirstOrDefault();
                            Guid subFolderGuid;
                            // SubFolderId is kept only if it parses as a GUID, and is then
                            // normalised to lowercase hyphenated form. Anything else becomes null
                            // rather than failing the upload.
                            if (Guid.TryParse(subFolderId, out subFolderGuid))
                            {
                                subFolderId = subFolderGuid.ToString();
                            }
                            else
                            {
                                subFolderId = null;
                            }

                            string dataType = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "DataType").FirstOrDefault();
                            // Model ids may come as repeated Model fields or, when none are
                            // present, as ModelId fields. Both can be empty, which leaves the file
                            // linked to no model.
                            string[] requestModels = WebApiHelper.GetValuesFromNvc(formDataNvc, "Model");
                            if (requestModels.Length == 0)
                            {
                                requestModels = WebApiHelper.GetValuesFromNvc(formDataNvc, "ModelId");
                            }
                            // Ignore any other form data e.g. "subfolders" - we don't
                            // use them.

                            // Check only did we receive a file
                            if (streamProvider.FileData.Count <= 0)
                            {
                                // A multipart body with form fields but no file part gets a
                                // plain-text 400.
                                resp = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                resp.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                                return resp;
                            }

                            // Only the first file part is used; any further parts stay in the
                            // InputData directory without a database record.
                            string destPath = streamProvider.FileData[0].LocalFileName;

                            // Report success
                            UsageLogHelper.AddUsageLogEntry(
                                 "FileUpload",
                                 "FileSaved",
                                 true,
                                 2,
                                 User.Identity.GetUserId(),
                                 string.Format("File {0} uploaded by {1} was saved with Id={2}.",
                                    System.IO.Path.GetFileName(destPath),
                                    User.Identity.GetUserName(), fileGuid));

                            // Extract wheather the file is for project or user
                            // and verify the user has write access to the project folder
                            if (uploadFolder == "User")
                            {
                                // Extract and verify the recipient user id 
                                var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                                // The recipient must exist in the identity store. The check runs
                                // after the file is already on disk, so a miss deletes the whole
                                // InputData/<guid> directory before answering.
                                ApplicationUser targetUser = userManager.Users.Where(a => a.Id == uploadToUser).FirstOrDefault();
                                if (targetUser == null)
                                {
                                    // Report failure
                                    UsageLogHelper.AddUsageLogEntry(
                                         "FileUploadError",
                                         "InvalidUser",
                                         true,
                                         2,
                                         User.Identity.GetUserId(),
                                         string.Format("File {0} (Id={1}) was saved but couldn't find user with the supplied id {2}. Job was not started in TPM",
                                        System.IO.Path.GetFileName(destPath), fileGuid, User.Identity.GetUserName()));

                                    // Attempt to clean up.
                                    Directory.Delete(newDir, true);

                                    // Return error
                                    var dr1 = dt.NewRow();
                                    // Permission failures in this path answer 500 with a one-row
                                    // JSON error table. No NonProc directory or database row has
                                    // been created at this point.
                                    dr1["error"] = "User not found, files not uploaded.";
                                    dt.Rows.Add(dr1);

                                    string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                    resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                                    resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                                    return resp;

                                }

                            }
                            else if (uploadFolder == "Project")
                            {
                                // Verify the user has "write" (level 2 or above) access
                                // to the project / folder. Admin users can write to anything.
                                bool projectWriteAccess = false;
                                // Write access means FolderHelper.FolderPermissionLevel.ReadWrite
                                // or higher on the target project folder. Admin and SubAdmin skip
                                // the lookup.
                                using (var ctx = new ApplicationDbContext())
                                {
                                    if ((User.IsInRole("Admin")) || (User.IsInRole("SubAdmin")))
                                    {
                                        projectWriteAccess = true;
                                    }
                                    else
                                    {
                                        projectWriteAccess = FolderHelper.GetFolderUserPermission(ctx,
                                            uploadToProject, User.Identity.GetUserId(), false)
                                            >= FolderHelper.FolderPermissionLevel.ReadWrite;
                                    }
                                }
                                if (!projectWriteAccess)
                                {
                                    // Report failure
                                    UsageLogHelper.AddUsageLogEntry(
                                         "FileUploadError",
                                         "ProjectPermissionDenied",
                                         true,
                                         2,
                                         User.Identity.GetUserId(),
                                         string.Format("File {0} (Id={1}) was saved but the user {2} does not have permission to write to the project {3}. Job was not started in TPM",
                                        System.IO.Path.GetFileName(destPath), fileGuid, User.Identity.GetUserName(), uploadToProject));

                                    // Attempt to clean up.
                                    Directory.Delete(newDir, true);

                                    // Return error
                                    var dr1 = dt.NewRow();
                                    dr1["error"] = "No permission to write to project, files not uploaded.";
                                    dt.Rows.Add(dr1);
                                    string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                    resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                                    resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                                    return resp;
                                }

                            }
                            else if ((uploadFolder != "Self") && (uploadFolder != "Common"))
                            {
                                // An unrecognised or missing UploadFolder is logged with the
                                // received value and coerced to Self, so the upload continues as a
                                // Self upload.
                                UsageLogHelper.AddUsageLogEntry(
                                     "Upload",
                                     "InvalidArg",
                                     true,
                                     1,
                                     User.Identity.GetUserId(),
                                     string.Format("Unexpected value '{0}' received in 'UploadFolder' field. Using 'Self'. Project or User Ids should be sent via 'UploadToProject' or 'UploadToUser' fields with 'UploadFolder' set as 'Project' or 'User' respectivly.",
                                        uploadFolder));
                                uploadFolder = "Self";
                            }


                            // Remaining form parameters are the "Models" which the NonProc file
                            // is associated with.
                            using (var ctx = new ApplicationDbContext())
                            {
                                // Create a new GUID
                                string nonProcFileGuid = Guid.NewGuid().ToString();

                                // Create the folder name from the GUID in /NonProc
                                string userId = User.Identity.GetUserId();
                                // Each stored file gets its own directory NonProc/<new guid>/
                                // holding the file under its uploaded name. The directory name is
                                // also the NonProcFile Id, which the delete action relies on to
                                // find it.
                                string nonProcFileFolderPath = System.IO.Path.Combine(asNonProcDir, nonProcFileGuid);
                                if (!Directory.Exists(nonProcFileFolderPath))
                                {
                                    Directory.CreateDirectory(nonProcFileFolderPath);
                                }

                                // Copy the uploaded file into the NonProc folder
                                string nonProcFilePath = System.IO.Path.Combine(nonProcFileFolderPath, System.IO.Path.GetFileName(destPath));
                                // The copy, the NonProcFile row, its properties and the model
                                // links are created only if the target path is free. The folder
                                // assignment after this block runs in either case with the same
                                // nonProcFileGuid.
                                if (!File.Exists(nonProcFilePath))
                                {
                                    File.Copy(destPath, nonProcFilePath);

                                    FileInfo fi = new FileInfo(nonProcFilePath);
                                    // Size and dates are read from the copied file on disk, not
                                    // from the request. Name keeps the extension here, unlike the
                                    // chunked path, which stores the name without it.
                                    NonProcFile nonProcFile = new NonProcFile()
                                    {
                                        Id = nonProcFileGuid,
                                        Name = System.IO.Path.GetFileName(fi.Name),
                                        Filepath = nonProcFilePath,
                                        FileSize = fi.Length,
                                        Type = dataType,
                                        CreatedDate = fi.CreationTime,
                                        ModifiedDate = fi.LastWriteTime
                                    };

                                    ctx.NonProcFiles.Add(nonProcFile);
                                    // The file row is committed on its own before any property or
                                    // link rows carrying its Id are added.
                                    ctx.SaveChanges();

                                    // Extract NonProc properties from uploaded forms.
                                    // AR Marker Scale size
                                    NameValueCollection npProps = new NameValueCollection();

                                    // Only ARMarkerImage uploads carry a property, ARScaleLength.
                                    // It is stored only when VRData.IsValueInRange accepts it
                                    // against the bounds 1 and 1000 and returns its normalised
                                    // form; a value it rejects is dropped silently.
                                    if (dataType == "ARMarkerImage")
                                    {
                                        string arScaleLengthStr = WebApiHelper.GetValuesFromNvc(formDataNvc, "ARScaleLength").FirstOrDefault();
                                        if (arScaleLengthStr != null)
                                        {
                                            string arScaleLengthStrNorm = null;
                                            bool arScaleLengthStrNormOk = VRData.IsValueInRange(arScaleLengthStr, "1", "1000", ref arScaleLengthStrNorm);
                                            if (arScaleLengthStrNormOk)
                                            {
                                                npProps.Add("ARScaleLength", arScaleLengthStrNorm);
                                            }
                                        }
                                    }

                                    // Enumerating a NameValueCollection yields its keys. Each key
                                    // becomes one NonProcFileProperty row with a fresh GUID id.
                                    foreach (string key in npProps)
                                    {
                                        NonProcFileProperty npProp = new NonProcFileProperty()
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            NonProcFileId = nonProcFile.Id,
                                            Name = key,
                                            Value = npProps[key]
                                        };
                                        ctx.NonProcFileProperties.Add(npProp);
                                    }

                                    ctx.SaveChanges();

                                    // Add file to zero models
                                    // Create a new DataTable
                                    List<string> modelIds = new List<string>();
                                    
                                    // An empty table with the folder-tree schema. For non-admins
                                    // the merges below fill it with the folders they may read, so
                                    // a model's folder can be matched against the Id column.
                                    DataTable userFolderTable = new DataTable("ArrayOfFolder");
                                    userFolderTable.Columns.Add("Id");
                                    userFolderTable.Columns.Add("Name");
                                    userFolderTable.Columns.Add("Description");
                                    userFolderTable.Columns.Add("ParentId");
                                    userFolderTable.Columns.Add("Type");


                                    // Only Admin bypasses the folder test here; SubAdmin goes
                                    // through the readable-folder check. Even for Admin, a model
                                    // id whose folder lookup returns null, such as a mistyped id,
                                    // is skipped.
                                    if (User.IsInRole("Admin"))
                                    {
                                        // admin can add them to any models - so no need to check folders.
                                        foreach (string modelId in requestModels)
                                        {
                                            string folderId = FolderHelper.GetItemFolderId(ctx, modelId);
                                            if (folderId != null)
                                            {
                                                modelIds.Add(modelId);
                                            }
                                        }
                                    } else { 
                                        // otherwise just add them to the models the user has read
                                        // or write access to.
                                        userFolderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(
                                            ctx, userId, FolderHelper.FolderPermissionLevel.Read));
                                        userFolderTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(
                                            ctx, userId));
                                        userFolderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(
                                            ctx, userId, FolderHelper.FolderPermissionLevel.Read));

                                        foreach (string modelId in requestModels)
                                        {
                                            string folderId = FolderHelper.GetItemFolderId(ctx, modelId);

                                            // A model is linked only when its folder appears in
                                            // the merged readable-folder table. For example, with
                                            // requestModels [m1, m2] where only m1's folder is
                                            // readable, one ModelNonProcFile row is created and
                                            // the log reports 1 model.
                                            if ((folderId != null) && userFolderTable.Rows.Cast<DataRow>().Where(a => (string)a["Id"] == folderId).Any())
                                            {
                                                modelIds.Add(modelId);
                                            }
                                        }
                                    }
                                    if (modelIds.Count > 0)
                                    {
                                        foreach (string modelId in modelIds)
                                        {
                                            ModelNonProcFile modelNonProc = new ModelNonProcFile()
                                            {
                                                ModelId = modelId,
                                                NonProcFileId = nonProcFileGuid
                                            };
                                            ctx.ModelNonProcFiles.Add(modelNonProc);
                                        }
                                        ctx.SaveChanges();
                                    }

                                    
                                    // Record success
                                    UsageLogHelper.AddUsageLogEntry( "NonProcFiles", "Upload", true,
                                         2, userId,
                                         string.Format("Associated NonProc File {0} with {1} models.", nonProcFileGuid, modelIds.Count));

                                }

                                // The folder helper takes a single target id, so a project upload
                                // with no user id passes the project id in the user slot.
                                if ((uploadToUser == null) &&  (uploadToProject != null))
                                {
                                    uploadToUser = uploadToProject;
                                }
                                // Upload the file to the right place
                                string setFolder = null;
                                string additionalLogMessage = null;
                                
                                // Places the new content id in a folder chosen from the upload
                                // kind, target id and optional subfolder. The chosen folder name
                                // and a note come back through ref for the log. Failure here is
                                // only logged, and the upload still answers 200.
                                if (UserUploadHelper.AddFileAsContentToAppropriateFolder(
                                    userId, 
                                    uploadToUser,
                                     nonProcFileGuid,
                                    uploadFolder,
                                    subFolderId,
                                    ref setFolder,
                                    ref additionalLogMessage))
                                {
                                    UsageLogHelper.AddUsageLogEntry(
                                         "NonProcFileUpload", "SetFolder", false,
                                         2, null,
                                         string.Format("NonProc will be added to folder '{0}' ({1}).", setFolder, additionalLogMessage));
                                }
                                else {
                                    UsageLogHelper.AddUsageLogEntry(
                                         "NonProcFileUpload", "SetFolderFail", false,
                                         2, null,
                                         string.Format("Failed to add NonProc to folder. targetId={0} type={1} subfolder={2}.",
                                            uploadToProject ?? uploadToUser, uploadFolder, subFolderId));
                                }

                                // Construct the partial result
                                FileInfo nonProcFileInfo = new FileInfo(destPath);
                                // The reply row describes the InputData file (destPath), which is
                                // left in place alongside the NonProc copy. fileId carries the
                                // NonProc id that clients use in later requests.
                                if (nonProcFileInfo.Exists)
                                {
                                    DataRow dr1 = dt.NewRow();
                                    dr1["name"] = nonProcFileInfo.Name;
                                    dr1["size"] = nonProcFileInfo.Length;
                                    dr1["fileId"] = nonProcFileGuid;
                                    dt.Rows.Add(dr1);
                                }

                            }

                            // Return what was processed
                            string resultJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
                            resp.Content = new StringContent(resultJsonStr, System.Text.Encoding.UTF8);
                            return resp;
                        }

                        // If it fails it returns "Faulted, Canceled --> false, true"
                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        // The failed read is logged to file and as an upload failure naming the
                        // first saved part, if any, then answered with a 500 JSON error table.
                        UsageLogHelper.RecordFileUploadFailEvent(
                                User.Identity.GetUserId(), fileGuid,
                                streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");
                        var dr = dt.NewRow();
                        dr["error"] = "Upload failed."; // json message -- we should display this on the page poperly
                        dt.Rows.Add(dr);
                        string drJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                        resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                        resp.Content = new StringContent(drJsonStr, System.Text.Encoding.UTF8);
                        return resp;

                    });

                }
                else
                {
                    // Async upload multipart with sub-File split into chunks

                    // Get temporary dir for the partially downloaded file.
                    string partialUplaodsDir = System.IO.Path.Combine(asDataDir, "PartialUploads");
                    // Chunked path: each request carries one byte range of a larger file. Parts
                    // are saved into PartialUploads and tracked as UploadedFileChunks rows until
                    // all ranges have arrived, and only then is the file rebuilt and registered.
                    if (!Directory.Exists(partialUplaodsDir))
                    {
                        Directory.CreateDirectory(partialUplaodsDir);
                    }

                     // The stock provider names each saved part itself. That local name without
                     // its extension becomes the chunk Id, which ties the database row to the
                     // temporary file.
                     MultipartFormDataStreamProvider streamProvider
                        = new MultipartFormDataStreamProvider(partialUplaodsDir);


                    return await Request.Content.ReadAsMultipartAsync(streamProvider)
                        .ContinueWith<HttpResponseMessage>(t =>
                        {

                            // Faulted or cancelled reads skip to the failure reply at the end of
                            // this lambda.
                            if ((!t.IsFaulted) && (!t.IsCanceled))
                            {
                                // Get the Form data
                                var formDataNvc = streamProvider.FormData;
                                string uploadFolder = WebApiHelper.GetValuesFromNvc(
                                    formDataNvc, "UploadFolder").FirstOrDefault();
                                string uploadToUser = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "UploadToUser").FirstOrDefault();
                                if (uploadToUser == null)
                                {
                                    uploadToUser = WebApiHelper.GetValuesFromNvc(
                                        formDataNvc, "ctl00$MainContent$UserDropdownList").FirstOrDefault();
                                }
                                string subFolderId = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "SubFolderId").FirstOrDefault();
                                Guid subFolderGuid;
                                if (Guid.TryParse(subFolderId, out subFolderGuid))
                                {
                                    subFolderId = subFolderGuid.ToString();
                                }
                                else
                                {
                                    subFolderId = null;
                                }
                                string uploadToProject = WebApiHelper.GetValuesFromNvc(
                                formDataNvc, "UploadToProject").FirstOrDefault();
                                if (uploadToProject == null)
                                {
                                    uploadToProject = WebApiHelper.GetValuesFromNvc(
                                        formDataNvc, "ctl00$MainContent$ProjectDropdownList").FirstOrDefault();
                                }

                                // StartTime is stored with each chunk as UploadInstanceId, marking
                                // which upload attempt the chunk belongs to.
                                string uploadInstanceId = WebApiHelper.GetValuesFromNvc(
                                    formDataNvc, "StartTime").FirstOrDefault();
                                string dataType = WebApiHelper.GetValuesFromNvc(
                                        formDataNvc, "DataType").FirstOrDefault();
                                string[] requestModels = WebApiHelper.GetValuesFromNvc(formDataNvc, "Model");
                                if (requestModels.Length == 0)
                                {
                                    requestModels = WebApiHelper.GetValuesFromNvc(formDataNvc, "ModelId");
                                }

                                if (uploadInstanceId != null)
                                {
                                    // Removes every occurrence of the literal six-character text
                                    // backslash-u200e from the instance id; the string literal
                                    // escapes the backslash, so this is not the single Unicode
                                    // character.
                                    uploadInstanceId = uploadInstanceId.Replace("\\u200e", string.Empty);
                                }
                                // Ignore any other form data e.g. "subfolders" - we don't
                                // use them.

                                // Check only did we receive a file
                                if (streamProvider.FileData.Count <= 0)
                                {
                                    // A chunk request with no file part is logged and answered
                                    // with a plain-text 400.
                                    UsageLogHelper.AddUsageLogEntry(
                                         "FileUploadError",
                                         "File not found in request",
                                         true,
                                         2,
                                         User.Identity.GetUserId());

                                    resp = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                    resp.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                                    return resp;
                                }
                                // Read content details
                                string file_name = null;
                                // The file name comes from the request-level Content-Disposition,
                                // preferring filename* over filename, with quotes and spaces
                                // trimmed. It is used only in log messages; each chunk row stores
                                // its own part's name.
                                if (request.Content.Headers.ContentDisposition?.FileNameStar != null)
                                {
                                    file_name = request.Content.Headers.ContentDisposition.FileNameStar.Trim(new char[] { '\'', '"', ' ' });
                                }
                                else if (request.Content.Headers.ContentDisposition?.Parameters.Where(
                                    a => string.Compare(a.Name, "filename*", true) == 0).Any() == true)
                                {
                                    // When the parsed FileNameStar property is null but a
                                    // filename* parameter is present, the raw value is decoded
                                    // through WebApiHelper.DecodeRfc5987 instead.
                                    file_name = WebApiHelper.DecodeRfc5987(request.Content.Headers.ContentDisposition.Parameters.Where(
                                    a => string.Compare(a.Name, "filename*", true) == 0).Select(a => a.Value).FirstOrDefault());
                                }
                                else if (request.Content.Headers.ContentDisposition?.FileName != null)
                                {
                                    file_name = request.Content.Headers.ContentDisposition.FileName.Trim(new char[] { '\'', '"', ' ' });
                                }

                                // Missing range parts become -1. For example, "bytes
                                // 1000000-1999999/5000000" gives start 1000000, end 1999999 and
                                // length 5000000.
                                long file_length = request.Content.Headers.ContentRange.Length ?? -1;
                                long file_start = request.Content.Headers.ContentRange.From ?? -1;
                                long file_end = request.Content.Headers.ContentRange.To ?? -1;


                                // Several file parts in one chunk request are only logged; each is
                                // still processed by the loop below.
                                if (streamProvider.FileData.Count > 1)
                                {
                                    UsageLogHelper.AddUsageLogEntry(
                                         "FileUpload",
                                         "FileChunkSaved",
                                         true,
                                         2,
                                         User.Identity.GetUserId(), 
                                        string.Format("Multiple files found in same upload request for {0}", file_name));
                                }

                                foreach (var file_data in streamProvider.FileData)
                                {
                                    // Fall back to the request range when the part has none
                                    string partial_file_name = System.IO.Path.GetFileName(file_data.Headers.ContentDisposition.FileName.Trim(new char[] { '\'', '"', ' ' }));
                                    // The part name is cut to its last path segment, so
                                    // "dir/sub/a.png" is stored as "a.png". A part with its own
                                    // Content-Range uses it; otherwise it inherits the
                                    // request-level range read above.
                                    long partial_file_length = (file_data.Headers.ContentRange == null) ? file_length : (file_data.Headers.ContentRange.Length ?? -1);
                                    long partial_file_start = (file_data.Headers.ContentRange == null) ? file_start : (file_data.Headers.ContentRange.From ?? -1);
                                    long partial_file_end = (file_data.Headers.ContentRange == null) ? file_end : (file_data.Headers.ContentRange.To ?? -1);

                                    // Record the NonProc chunked file saved event.
                                    string partialFileDestPath = file_data.LocalFileName;
                                    // Every received chunk is logged with its byte range and total
                                    // length before permissions are checked.
                                    UsageLogHelper.AddUsageLogEntry(
                                         "FileUpload",
                                         "FileChunkSaved",
                                         true,
                                         2,
                                         User.Identity.GetUserId(),
                                         string.Format("Chunk of file {0} (bytes {1} to {2} of {3}) uploaded by {4}.",
                                            partial_file_name, partial_file_start, partial_file_end, partial_file_length, User.Identity.GetUserName()));

                                    // Verify the upload type folder is valid and user has suitable 
                                    // permissions to write to the folder.
                                    if (uploadFolder == "User")
                                    {
                                        // Extract and verify the recipient user id 
                                        var userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();
                                        // Permission checks run for every chunk, since any request
                                        // may turn out to be the last. A failed User check deletes
                                        // only this part's temporary file; earlier chunks and
                                        // their rows stay.
                                        ApplicationUser targetUser = userManager.Users.Where(a => a.Id == uploadToUser).FirstOrDefault();
                                        if (targetUser == null)
                                        {
                                            // Report failure
                                            UsageLogHelper.AddUsageLogEntry(
                                                 "FileUploadError",
                                                 "InvalidUser",
                                                 true,
                                                 2,
                                                 User.Identity.GetUserId(),
                                                 string.Format("File chunk of {0} was saved but couldn't find user with the supplied id {1}. Job was not started in TPM",
                                                partial_file_name, User.Identity.GetUserName()));

                                            // Attempt to clean up.
                                            try
                                            {
                                                // Deletion errors are swallowed so the error reply
                                                // is still sent.
                                                File.Delete(partialFileDestPath);
                                            }
                                            catch
                                            {
                                            }

                                            // Return error
                                            var dr1 = dt.NewRow();
                                            dr1["error"] = "User not found, files not uploaded.";
                                            dt.Rows.Add(dr1);

                                            string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                                            resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                                            return resp;

                                        }

                                    }
                                    else if (uploadFolder == "Project")
                                    {
                                        // Verify the user has "write" (level 2 or above) access
                                        // to the project / folder. Admin users can write to anything.
                                        bool projectWriteAccess = false;
                                        using (var ctx = new ApplicationDbContext())
                                        {
                                            if ((User.IsInRole("Admin")) || (User.IsInRole("SubAdmin")))
                                            {
                                                projectWriteAccess = true;
                                            }
                                            else
                                            {
                                                // Same rule as the whole-file path: ReadWrite or
                                                // higher on the target project folder, or the Admin
                                                // or SubAdmin role.
                                                projectWriteAccess = FolderHelper.GetFolderUserPermission(ctx,
                                                    uploadToProject, User.Identity.GetUserId(), false)
                                                    >= FolderHelper.FolderPermissionLevel.ReadWrite;
                                            }
                                        }
                                        if (!projectWriteAccess)
                                        {
                                            // Report failure
                                            UsageLogHelper.AddUsageLogEntry(
                                                 "FileUploadError",
                                                 "ProjectPermissionDenied",
                                                 true,
                                                 2,
                                                 User.Identity.GetUserId(),
                                                 string.Format("File {0} (Id={1}) was saved but the user {2} does not have permission to write to the project. Job was not started in TPM",
                                                Path.GetFileName(partialFileDestPath),
                                                Path.GetFileNameWithoutExtension(partialFileDestPath), User.Identity.GetUserName()));

                                            // Attempt to clean up.
                                            File.Delete(partialFileDestPath);

                                            // Return error
                                            var dr1 = dt.NewRow();
                                            dr1["error"] = "No permission to write to project, files not uploaded.";
                                            dt.Rows.Add(dr1);
                                            string dtJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                                            resp.Content = new StringContent(dtJsonStr, System.Text.Encoding.UTF8);
                                            return resp;
                                        }


                                    }
                                    else if ((uploadFolder != "Self") && (uploadFolder != "Common"))
                                    {
                                        // An unrecognised or missing UploadFolder is logged and
                                        // treated as Self for this chunk and the registration that
                                        // may follow.
                                        UsageLogHelper.AddUsageLogEntry(
                                             "Upload",
                                             "InvalidArg",
                                             true,
                                             1,
                                             User.Identity.GetUserId(),
                                             string.Format("Unexpected value '{0}' received in 'UploadFolder' field. Using 'Self'. Project or User Ids should be sent via 'UploadToProject' or 'UploadToUser' fields with 'UploadFolder' set as 'Project' or 'User' respectivly.", uploadFolder));
                                        uploadFolder = "Self";
                                    }


                                    // Create the chunk object
                                    using (var ctx = new ApplicationDbContext())
                                    {
                                        // Serialises all form fields as key=value pairs joined by
                                        // &, one pair per value, skipping the WebForms state
                                        // fields. For example, Model=a, Model=b and
                                        // DataType=Document give
                                        // "Model=a&Model=b&DataType=Document". Values are written
                                        // as received, not URL-encoded.
                                        StringBuilder sb = new StringBuilder();
                                        foreach (String key in formDataNvc.AllKeys) {
                                            if ((key == "__EVENTVALIDATION") || (key == "__VIEWSTATEGENERATOR") || (key == "__EVENTTARGET") ||
                                                (key == "__EVENTARGUMENT") || (key == "__VIEWSTATE")) {
                                                continue;
                                            }
                                            foreach (String val in formDataNvc.GetValues(key)) 
                                            {
                                                if (sb.Length > 0) { sb.Append("&"); }
                                                sb.AppendFormat("{0}={1}", key, val);
                                            }
                                        }
                                        // One row per received part, holding its name, range,
                                        // total length, receive time, user, form data and instance
                                        // id. FileConversionHelper uses these rows to decide
                                        // whether the file is complete and to rebuild it.
                                        UploadedFileChunk chunk = new UploadedFileChunk()
                                        {
                                            Id = Path.GetFileNameWithoutExtension(partialFileDestPath),
                                            FileName = partial_file_name,
                                            FileSize = partial_file_length,
                                            RangeFrom = partial_file_start,
                                            RangeTo = partial_file_end,
                                            ReceiveDate = DateTime.Now,
                                            UserId = User.Identity.GetUserId(),
                                            FormData = sb.ToString(),
                                            UploadInstanceId = uploadInstanceId
                                        };
                                        ctx.UploadedFileChunks.Add(chunk);
                                        // Committed before the completeness check, so the check
                                        // that follows can see this chunk alongside the earlier
                                        // ones.
                                        ctx.SaveChanges();

                                        // See if we've received all the chunks
                                        List<UploadedFileChunk> uploadedChunks = new List<UploadedFileChunk>();
                                        // Returns true once the recorded chunks make up the whole
                                        // file, filling uploadedChunks with the rows to assemble.
                                        // Until then the part is acknowledged with a name-and-size
                                        // row and the loop moves to the next part.
                                        if (!FileConversionHelper.HaveReceivedAllChunksOfUploadedFile(ctx, chunk, partialUplaodsDir, ref uploadedChunks))
                                        {
                                            // Report that we've got a chunk
                                            DataRow dr1 = dt.NewRow();
                                            dr1["name"] = chunk.FileName;
                                            dr1["size"] = chunk.FileSize;
                                            dt.Rows.Add(dr1);

                                            continue; // Not the last chunk, allow the file to keep uploading.
                                        }


                                        UsageLogHelper.AddUsageLogEntry(
                                             "FileUpload",
                                             "AllChunksReceived",
                                             false,
                                             2,
                                             null, 
                                            string.Format("All chunks of {0} have been received will reassemble.", file_name));

                                        string fileGuid;
                                        string newDir;

                                        // Generate a guid for the file directory
                                        bool exists = false;
                                        // Fresh InputData/<guid> directory for the reassembled
                                        // file, drawn the same way as in the whole-file path.
                                        do
                                        {
                                            fileGuid = Guid.NewGuid().ToString();
                                            newDir = System.IO.Path.Combine(inputDataDir, fileGuid);
                                            exists = System.IO.Directory.Exists(newDir);
                                        } while (exists);
                                        // Make the directory
                                        Directory.CreateDirectory(newDir);

                                        // The stored chunk name is cut to its last segment and
                                        // placed inside newDir; a null name becomes an empty
                                        // segment.
                                        string finalFilePath = System.IO.Path.Combine(newDir, System.IO.Path.GetFileName(chunk.FileName ?? string.Empty));
                                        string finalFileDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(finalFilePath));
                                        // Rejects any name whose full path does not lie directly
                                        // in newDir, comparing case-insensitively without trailing
                                        // separators. For example, ".." resolves to InputData
                                        // itself, whose directory is DataDir rather than newDir,
                                        // so newDir is deleted and 400 returned. An empty name
                                        // resolves to newDir and is rejected the same way.
                                        if (string.Compare(finalFileDir.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                                            System.IO.Path.GetFullPath(newDir).TrimEnd(System.IO.Path.DirectorySeparatorChar), true) != 0)
                                        {
                                            try
                                            {
                                                Directory.Delete(newDir, true);
                                            }
                                            catch
                                            {
                                            }

                                            var drName = dt.NewRow();
                                            drName["error"] = "Invalid file name, files not uploaded.";
                                            dt.Rows.Add(drName);
                                            string nameJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest);
                                            resp.Content = new StringContent(nameJsonStr, System.Text.Encoding.UTF8);
                                            return resp;
                                        }

                                        // Reassemble the chunks into the original file
                                        if (FileConversionHelper.CreateFileFromUploadedChunks(finalFilePath, partialUplaodsDir, uploadedChunks))
                                        {
                                            // Delete the temporary chunk files & Database records.
                                            FileConversionHelper.ClearUploadedChunks(ctx, partialUplaodsDir, uploadedChunks);
                                        }
                                        else
                                        {
                                            // An assembly failure answers 500 with a one-row JSON
                                            // error; the new InputData directory is left as it is.
                                            var drFail = dt.NewRow();
                                            drFail["error"] = "Upload failed.";
                                            dt.Rows.Add(drFail);
                                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                                            resp.Content = new StringContent(JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true), System.Text.Encoding.UTF8);
                                            return resp;
                                        }

                                        // Create a new GUID
                                        string nonProcFileGuid = Guid.NewGuid().ToString();

                                        // Create the folder name from the GUID in /NonProc
                                        string userId = User.Identity.GetUserId();
                                        // Same layout as the whole-file path: NonProc/<new guid>/
                                        // holding the file under its name, with the directory name
                                        // doubling as the NonProcFile Id.
                                        string nonProcFileFolderPath = System.IO.Path.Combine(asNonProcDir, nonProcFileGuid);
                                        if (!Directory.Exists(nonProcFileFolderPath))
                                        {
                                            Directory.CreateDirectory(nonProcFileFolderPath);
                                        }

                                        // Copy the reassembled file into the NonProc folder
                                        string nonProcFilePath = System.IO.Path.Combine(nonProcFileFolderPath, System.IO.Path.GetFileName(finalFilePath));
                                        if (!File.Exists(nonProcFilePath))
                                            {
                                                File.Copy(finalFilePath, nonProcFilePath);
                                                
                                                FileInfo fi = new FileInfo(nonProcFilePath);
                                                // Unlike the whole-file path, Name drops the
                                                // extension here, so "plan.pdf" is stored as "plan",
                                                // while Filepath keeps the full name.
                                                NonProcFile nonProcFile = new NonProcFile()
                                            {
                                                    Id = nonProcFileGuid,
                                                    Name = System.IO.Path.GetFileNameWithoutExtension(fi.Name),
                                                    Filepath = nonProcFilePath,
                                                    FileSize = fi.Length,
                                                    Type = dataType,
                                                    CreatedDate = fi.CreationTime,
                                                    ModifiedDate = fi.LastWriteTime
                                                };

                                                ctx.NonProcFiles.Add(nonProcFile);
                                                ctx.SaveChanges();

                                                // Extract NonProc properties from uploaded forms.
                                                // AR Marker Scale and other properties)
                                                NameValueCollection npProps = new NameValueCollection();
                                                // Same ARScaleLength rule as the whole-file path:
                                                // only for ARMarkerImage, and only when accepted
                                                // against the bounds 1 and 1000.
                                                if (dataType == "ARMarkerImage")
                                                {
                                                    string arScaleLengthStr = WebApiHelper.GetValuesFromNvc(formDataNvc, "ARScaleLength").FirstOrDefault();
                                                    if (arScaleLengthStr != null)
                                                    {
                                                        string arScaleLengthStrNorm = null;
                                                        bool arScaleLengthStrNormOk = VRData.IsValueInRange(arScaleLengthStr, "1", "1000", ref arScaleLengthStrNorm);
                                                        if (arScaleLengthStrNormOk)
                                                        {
                                                            npProps.Add("ARScaleLength", arScaleLengthStrNorm);
                                                        }
                                                    }
                                                }

                                                foreach (string key in npProps)
                                                {
                                                    NonProcFileProperty npProp = new NonProcFileProperty()
                                                    {
                                                        Id = Guid.NewGuid().ToString(),
                                                        NonProcFileId = nonProcFile.Id,
                                                        Name = key,
                                                        Value = npProps[key]
                                                    };
                                                    ctx.NonProcFileProperties.Add(npProp);
                                                }

                                                // Add file to zero models
                                                // Create a new DataTable
                                            List<string> modelIds = new List<string>();
                                                
                                                DataTable userFolderTable = new DataTable("ArrayOfFolder");
                                                userFolderTable.Columns.Add("Id");
                                                userFolderTable.Columns.Add("Name");
                                                userFolderTable.Columns.Add("Description");
                                                userFolderTable.Columns.Add("ParentId");
                                                userFolderTable.Columns.Add("Type");


                                                // Model linking repeats the whole-file rules. Admin
                                                // needs only a resolvable model folder; everyone
                                                // else, SubAdmin included, needs that folder among
                                                // the readable ones.
                                                if (User.IsInRole("Admin"))
                                                {
                                                    // admin can add them to any models - so no need to check folders.
                                                    foreach (string modelId in requestModels)
                                                    {
                                                        string folderId = FolderHelper.GetItemFolderId(ctx, modelId);
                                                        if (folderId != null)
                                                        {
                                                            modelIds.Add(modelId);
                                                        }
                                                    }
                                                } else {
                                                    // otherwise just add them to the models the user has read
                                                    // or write access to.
                                                    userFolderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(
                                                        ctx, userId, FolderHelper.FolderPermissionLevel.Read));
                                                    userFolderTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(
                                                        ctx, userId));
                                                    userFolderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(
                                                        ctx, userId, FolderHelper.FolderPermissionLevel.Read));

                                                    foreach (string modelId in requestModels)
                                                    {
                                                        string folderId = FolderHelper.GetItemFolderId(ctx, modelId);

                                                        if ((folderId != null) && userFolderTable.Rows.Cast<DataRow>().Where(a => (string)a["Id"] == folderId).Any())
                                                        {
                                                            modelIds.Add(modelId);
                                                        }
                                                    }
                                                }
                                                if (modelIds.Count > 0)
                                                {
                                                    foreach (string modelId in modelIds)
                                                    {
                                                        ModelNonProcFile modelNonProc = new ModelNonProcFile()
                                                        {
                                                            ModelId = modelId,
                                                            NonProcFileId = nonProcFileGuid
                                                        };
                                                        ctx.ModelNonProcFiles.Add(modelNonProc);
                                                    }
                                                }
                                                // One SaveChanges commits the properties and model
                                                // links together, where the whole-file path saves
                                                // them in separate steps.
                                                ctx.SaveChanges();

                                                // Record success
                                                UsageLogHelper.AddUsageLogEntry( "NonProcFiles", "Upload", true,
                                                     2, userId,
                                                     string.Format("Associated NonProc File {0} with {1} models.", nonProcFileGuid, modelIds.Count));
                                            
                                        }

                                        // As in the whole-file path, a project id stands in for a
                                        // missing user id because the folder helper takes a single
                                        // target.
                                        if ((uploadToUser == null) && (uploadToProject != null))
                                        {
                                            uploadToUser = uploadToProject;
                                        }
                                        // Upload the file to the right place
                                        string setFolder = null;
                                        string additionalLogMessage = null;
                                        if (UserUploadHelper.AddFileAsContentToAppropriateFolder(
                                             userId, uploadToUser, nonProcFileGuid, uploadFolder,
                                             subFolderId, ref setFolder, ref additionalLogMessage))
                                        {
                                            UsageLogHelper.AddUsageLogEntry(
                                                 "NonProcFileUpload", "SetFolder", false,
                                                 2, null,
                                                 string.Format("NonProc will be added to folder '{0}' ({1}).", setFolder, additionalLogMessage));
                                        }
                                        else
                                        {
                                            UsageLogHelper.AddUsageLogEntry(
                                                 "NonProcFileUpload", "SetFolderFail", false,
                                                 2, null,
                                                 string.Format("Failed to add NonProc to folder. targetId={0} type={1} subfolder={2}.",
                                                    uploadToProject ?? uploadToUser, uploadFolder, subFolderId));
                                        }

                                        // Construct the partial result
                                        FileInfo nonProcFileInfo = new FileInfo(finalFilePath);
                                        // The row reports the reassembled InputData file, with
                                        // fileId set to the new NonProc id.
                                        if (nonProcFileInfo.Exists)
                                        {
                                            DataRow dr1 = dt.NewRow();
                                            dr1["name"] = nonProcFileInfo.Name;
                                            dr1["size"] = nonProcFileInfo.Length;
                                            dr1["fileId"] = nonProcFileGuid;
                                            dt.Rows.Add(dr1);
                                        }
                                    }
                                }
                                // Return whatever was processed
                                for (int i = dt.Rows.Count - 1; i > 0; i--)
                                {
                                    dt.Rows.RemoveAt(i);
                                }
                                string resultJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
                                resp.Content = new StringContent(resultJsonStr, System.Text.Encoding.UTF8);
                                return resp;


                            }

                            // If it fails it returns "Faulted, Canceled --> false, true"
                            ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                            // A failed chunk read is logged to file and to the usage log, then
                            // answered with a 500 JSON error table.
                            UsageLogHelper.AddUsageLogEntry(
                                 "FileUpload",
                                 "FileChunkSaveFailed",
                                 true,
                                 2,
                                 User.Identity.GetUserId(),
                                 string.Format("Chunk of file uploaded by {0} failed to upload.", User.Identity.GetUserName()));
                            var dr = dt.NewRow();
                            dr["error"] = "Upload failed."; // json message -- we should display this on the page poperly
                            dt.Rows.Add(dr);
                            string drJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);
                            resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                            resp.Content = new StringContent(drJsonStr, System.Text.Encoding.UTF8);
                            return resp;
                        });
                    // End download file
                }

            }
            catch (System.UnauthorizedAccessException uaex)
            {
                // Access errors on the data directories are logged with the Windows identity the
                // code runs under, alongside the full exception text. The client gets the generic
                // 500 table.
                string winUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                string msg = ExceptionUtility.WriteExceptionToString(uaex);
                UsageLogHelper.AddUsageLogEntry(
                     "FileUploadError",
                     "Error",
                     true,
                     2,
                     User.Identity.GetUserId(),
                     string.Format("UnauthorizedAccessException. WinUser={0}, {1}", winUser, msg));
                DataTable dt1 = new DataTable("files");
                dt1.Columns.Add("name", typeof(string));
                dt1.Columns.Add("size", typeof(int));
                dt1.Columns.Add("jobId", typeof(int));
                dt1.Columns.Add("fileId", typeof(string));
                dt1.Columns.Add("error", typeof(string));
                var dr = dt1.NewRow();
                dr["error"] = "Upload failed."; // json message -- we should display this on the page poperly
                dt1.Rows.Add(dr);
                string drJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt1, true, true, false, true);
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                resp.Content = new StringContent(drJsonStr, System.Text.Encoding.UTF8);
                return resp;
            }
            catch (System.Exception ex)
            {
                // Any other exception is logged with its full text and answered with the same
                // generic 500 table.
                string msg = ExceptionUtility.WriteExceptionToString(ex);
                UsageLogHelper.AddUsageLogEntry(
                     "FileUploadError",
                     "Error",
                     true,
                     2,
                     User.Identity.GetUserId(),
                     "Exception raised during upload handling. " + msg);
                DataTable dt1 = new DataTable("files");
                dt1.Columns.Add("name", typeof(string));
                dt1.Columns.Add("size", typeof(int));
                dt1.Columns.Add("jobId", typeof(int));
                dt1.Columns.Add("fileId", typeof(string));
                dt1.Columns.Add("error", typeof(string));
                var dr = dt1.NewRow();
                dr["error"] = "Upload failed."; // json message -- we should display this on the page poperly
                dt1.Rows.Add(dr);
                string drJsonStr = JsonHelper.SerializeDataTableAsJsonString(dt1, true, true, false, true);
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
                resp.Content = new StringContent(drJsonStr, System.Text.Encoding.UTF8);
                return resp;
            }
        }



        // Receive changes to the NonProc file details
        // PUT NonProc/5
        [HttpPut]
        [Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage Edit(
            string id, System.Net.Http.HttpRequestMessage request)
        {
            // Edits one NonProc file: name, type, folder, linked models and the ARScaleLength
            // property. Anonymous callers receive the helper's own response unchanged, unlike the
            // upload action.
            HttpResponseMessage resp = null;
            resp = WebApiHelper.RedirectAnonymousUsers(User);
            if (resp != null)
            {
                return resp;
            }

            // Treat submitting a null file as a redirect request (i.e. to the view page).
            resp = WebApiHelper.RedirectNullContent(request: request);
            if (resp != null)
            {
                return resp;
            }

            // All other PUT requests must be ether
            // "MultiPartFormData" or "JSON string",
            // Attempt to parse into an NVC.
            string requestContentType = request.Content.Headers.ContentType?.MediaType ?? "";
            string userId = User.Identity.GetUserId();
            NameValueCollection requestNvc = null;
            // The body is read as URL-encoded form data, as recognised by IsFormData, or as JSON
            // flattened into a NameValueCollection. Any other content type leaves requestNvc null.
            if (request.Content.IsFormData())
            {
                requestNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentType == "application/json")
            {
                requestNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string newName = WebApiHelper.GetValuesFromNvc(requestNvc, "Name").FirstOrDefault();
            string newType = WebApiHelper.GetValuesFromNvc(requestNvc, "Type").FirstOrDefault();
            // Folders may list several ids, but only the first is used, and SubFolderId takes
            // precedence over it when it parses as a GUID.
            string[] newFolderIds = WebApiHelper.GetValuesFromNvc(requestNvc, "Folders");
            string newFolderId = WebApiHelper.GetValuesFromNvc(requestNvc, "SubFolderId").FirstOrDefault();
            Guid newFolderIdGuid;
            if (Guid.TryParse(newFolderId, out newFolderIdGuid))
            {
                newFolderId = newFolderIdGuid.ToString();
            }
            else
            {
                newFolderId = null;
            }
            // Models is preferred; Model is read only when no Models value is present.
            string[] modelIds = WebApiHelper.GetValuesFromNvc(requestNvc, "Models");
            if (modelIds.Length == 0)
            {
                modelIds = WebApiHelper.GetValuesFromNvc(requestNvc, "Model");
            }
            bool changeFolder = false;
            string requestChangeFolderStr = WebApiHelper.GetValuesFromNvc(requestNvc, "ChangeFolder").FirstOrDefault();
            // bool.TryParse accepts "true" and "false" in any case. The checkbox value "on" also
            // counts as true but is compared case-sensitively, so "On" leaves changeFolder false.
            if ((!bool.TryParse(requestChangeFolderStr, out changeFolder)) && ((requestChangeFolderStr != null) && (string.Compare(requestChangeFolderStr, "on") == 0)))
            {
                changeFolder = true;
            }


            // Invalid GUIDs are replaced by null in place rather than removed, so each array keeps
            // its length. For example, ["x", "0A1B2C3D-0000-0000-0000-00000000000F"] becomes
            // [null, "0a1b2c3d-0000-0000-0000-00000000000f"].
            for (int i = 0; i < newFolderIds.Length; i++)
            {
                Guid newFolderIdsGuid;
                if (Guid.TryParse(newFolderIds[i], out newFolderIdsGuid))
                {
                    newFolderIds[i] = newFolderIdsGuid.ToString();
                }
                else
                {
                    newFolderIds[i] = null;
                }

            }
            for (int i = 0; i < modelIds.Length; i++)
            {
                Guid modelIdsGuid;
                if (Guid.TryParse(modelIds[i], out modelIdsGuid))
                {
                    modelIds[i] = modelIdsGuid.ToString();
                }
                else
                {
                    modelIds[i] = null;
                }
            }


            Guid idGuid;
            if (Guid.TryParse(id, out idGuid))
            {
                id = idGuid.ToString();
            }
            else
            {
                id = null;
            }


            // An id that is not a GUID is the only input that yields 400. Permission refusals
            // further down are logged, and the request still answers 200.
            bool requestOk = true;
            if (id == null) { requestOk = false; }


            if (requestOk)
            {
                // Use only the first folder Id provided 
                if (newFolderIds.Length > 1)
                {
                    newFolderIds = newFolderIds.Take(1).ToArray();
                }
                string newFolderIdUse = newFolderIds.FirstOrDefault();
                if (newFolderId != null)
                {
                    // Folder from upload host forms overrides the settings one.
                    newFolderIdUse = newFolderId;
                }

                // Apply updates
                using (var ctx = new ApplicationDbContext())
                {
                    // Update the parent folder via folder tree or a special routine. The
                    // move should check the user has write access to both the source and 
                    // destination folders.
                    if (changeFolder)
                    {
                        // A move needs ReadWrite on the file's current folder and on the
                        // destination. SetAsFolderContent then makes the destination its folder,
                        // and the destination name is used only in the log message.
                        string folderName = FolderHelper.GetFolderName(ctx, newFolderIdUse);
                        string folderId = FolderHelper.GetItemFolderId(ctx, id);
                        if ((FolderHelper.GetFolderUserPermission(ctx,
                            folderId, userId, false)
                            >= FolderHelper.FolderPermissionLevel.ReadWrite) &&
                            (FolderHelper.GetFolderUserPermission(ctx,
                            newFolderIdUse, userId, false)
                            >= FolderHelper.FolderPermissionLevel.ReadWrite))
                        {
                            FolderHelper.SetAsFolderContent(ctx, id, new string[] { newFolderIdUse });
                            string logMsg = string.Format(
                                "NonProcFile {0} moved to folder {1}.", id, folderName);
                            UsageLogHelper.AddUsageLogEntry(
                                 "NonProcFileEdit",
                                 "FolderChange",
                                 true,
                                 1,
                                 userId,
                                 logMsg);
                        } else
                        {
                            UsageLogHelper.AddUsageLogEntry(
                                 "NonProcFileEdit",
                                 "FolderChangeFail",
                                 true,
                                 1,
                                 userId,
                                 "Lack of permissons");
                        }
                    }

                    {
                        // Detail edits need ReadWrite on the folder the file is in now, which is
                        // the destination if the move above succeeded.
                        string folderId = FolderHelper.GetItemFolderId(ctx, id);
                        if (FolderHelper.GetFolderUserPermission(ctx,
                                folderId, userId, false)
                                >= FolderHelper.FolderPermissionLevel.ReadWrite)
                        {
                            NonProcFile npf = ctx.NonProcFiles.Where(a => a.Id == id).FirstOrDefault();
                            // The name is written only when it differs from the stored one. Type
                            // is then overwritten with the submitted value even when none was
                            // sent.
                            if ((npf != null) && (npf.Name != newName))
                            {
                                npf.Name = newName;
                                ctx.SaveChanges();
                            }

                            // Update the "Type" (e.g. Point Cloud, NURBS, etc.)
                            // - for today we don't need to add a new type if it doesn't exist,
                            // just select the one selected in the GUI.
                            npf.Type = newType;

                            ctx.SaveChanges();

                            // Update NonProcFileModel info

                            // Models
                            foreach (string modelId in modelIds)
                            {

                                // Adding a link needs only Read on the model's folder, and an
                                // existing link is not added a second time.
                                string folderIdModel = FolderHelper.GetItemFolderId(ctx, modelId);
                                if (FolderHelper.GetFolderUserPermission(ctx,
                                        folderIdModel, userId, false)
                                        >= FolderHelper.FolderPermissionLevel.Read)
                                {
                                    // Add newly seen ids to database
                                    if (ctx.ModelNonProcFiles.Where(a => a.NonProcFileId == id && a.ModelId == modelId).FirstOrDefault() == null)
                                    {
                                        ModelNonProcFile npfmc = new ModelNonProcFile()
                                        {
                                            NonProcFileId = id,
                                            ModelId = modelId
                                        };
                                        ctx.ModelNonProcFiles.Add(npfmc);
                                    }
                                }

                            }
                            // Remove unseen list Ids from db

                            foreach (ModelNonProcFile dbModelFile in ctx.ModelNonProcFiles.Where(a => a.NonProcFileId == id).ToArray())
                            {
                                // The submitted list is authoritative: any stored link whose model
                                // id is absent is removed without a permission check, and sending
                                // no model ids clears every link. For example, stored [m1, m2]
                                // with submitted [m2, m3], where m3 is readable, leaves [m2, m3].
                                if (!modelIds.Contains(dbModelFile.ModelId))
                                {
                                    ctx.ModelNonProcFiles.Remove(dbModelFile);
                                }
                            }
                            ctx.SaveChanges();


                            // Same ARScaleLength rule as upload: only for ARMarkerImage, and only
                            // when accepted against the bounds 1 and 1000.
                            NameValueCollection newPropertyValues = new NameValueCollection();
                            if (newType == "ARMarkerImage")
                            {
                                string arScaleLengthStr = WebApiHelper.GetValuesFromNvc(requestNvc, "ARScaleLength").FirstOrDefault();
                                if (arScaleLengthStr != null)
                                {
                                    string arScaleLengthStrNorm = null;
                                    bool arScaleLengthStrNormOk = VRData.IsValueInRange(arScaleLengthStr, "1", "1000", ref arScaleLengthStrNorm);
                                    if (arScaleLengthStrNormOk)
                                    {
                                        newPropertyValues.Add("ARScaleLength", arScaleLengthStrNorm);
                                    }
                                }
                            }

                            // Existing properties with a matching name are updated in place and
                            // crossed off; whatever remains in newPropertyValues is inserted as
                            // new rows.
                            NonProcFileProperty[] existingProperties = ctx.NonProcFileProperties.Where(a => a.NonProcFileId == id).ToArray();
                            List<string> appliedPropertyValues = new List<string>();
                            foreach (NonProcFileProperty property in existingProperties)
                            {
                                foreach (string key in newPropertyValues)
                                {
                                    if (property.Name.Equals(key))
                                    {
                                        property.Value = newPropertyValues[key];
                                        appliedPropertyValues.Add(key);
                                    }
                                }
                            }
                            // Removing the applied keys after the loop avoids changing
                            // newPropertyValues while it is being enumerated, which would throw.
                            foreach (string key in appliedPropertyValues)
                            {
                                newPropertyValues.Remove(key);
                            }
                            foreach (string key in newPropertyValues)
                            {
                                NonProcFileProperty npf2 = new NonProcFileProperty()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    NonProcFileId = id,
                                    Name = key,
                                    Value = newPropertyValues[key]
                                };
                                ctx.NonProcFileProperties.Add(npf2);
                            }

                            ctx.SaveChanges();


                            // For any type other than ARMarkerImage, every property that existed
                            // before this request is deleted, so moving a file off ARMarkerImage
                            // drops its ARScaleLength.
                            if (newType != "ARMarkerImage")
                            {
                                ctx.NonProcFileProperties.RemoveRange(existingProperties);
                                ctx.SaveChanges();
                            }
                        }
                    }
                }

                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
                resp.Content = new StringContent("NonProcFile edit successful", System.Text.Encoding.UTF8);
            }
            else
            {
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest);
                resp.Content = new StringContent("Invalid input");
            }
            return resp;
        }

        // Receive multiple changes to NonProc file details - but can only make changes common to all modified files
        //  PUT api/NonProc
        [HttpPut]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage EditMany(System.Net.Http.HttpRequestMessage request) {
            // Bulk edit limited to Admin and SubAdmin. Only the folder can be changed, and each
            // file is checked and moved separately.
            HttpResponseMessage resp = null;
            string[] roleNames = new string[] { "Admin", "SubAdmin" };
            resp = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleNames);
            if (resp != null)
            {
                return resp;
            }

            // Treat submitting a null file as a redirect request (i.e. to the view page).
            resp = WebApiHelper.RedirectNullContent(request: request);
            if (resp != null)
            {
                return resp;
            }

            // All other PUT requests must be ether
            // "MultiPartFormData" or "JSON string",
            // Attempt to parse into an NVC.
            string requestContentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection requestNvc = null;
            if (request.Content.IsFormData())
            {
                requestNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentType == "application/json")
            {
                requestNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string userId = User.Identity.GetUserId();
            string[] ids = WebApiHelper.GetValuesFromNvc(requestNvc, "Id");
            // The destination comes from Folders, else Folder, and is used as given. SubFolderId
            // replaces it only when it parses as a GUID, in which case it is also normalised.
            string newFolderId = WebApiHelper.GetValuesFromNvc(requestNvc, "Folders").FirstOrDefault();
            if (newFolderId == null) {
                newFolderId = WebApiHelper.GetValuesFromNvc(requestNvc, "Folder").FirstOrDefault();
            }
            string newFolderId2 = WebApiHelper.GetValuesFromNvc(requestNvc, "SubFolderId").FirstOrDefault();
            Guid newFolderId2Guid;
            if (Guid.TryParse(newFolderId2, out newFolderId2Guid))
            {
                newFolderId2 = newFolderId2Guid.ToString();
            }
            else
            {
                newFolderId2 = null;
            }
            if (newFolderId2 != null) {
                newFolderId = newFolderId2;
            }

            int idCount = ids.Count();

            bool changeFolder = false;
            string requestChangeFolderStr = WebApiHelper.GetValuesFromNvc(requestNvc, "ChangeFolder").FirstOrDefault();
            // Same parsing as the single edit: any-case true or false, or the exact checkbox value
            // "on".
            if ((!bool.TryParse(requestChangeFolderStr, out changeFolder)) && ((requestChangeFolderStr != null) && (string.Compare(requestChangeFolderStr, "on") == 0)))
            {
                changeFolder = true;
            }

            // Sanitise the id as guids or nulls
            for (int i = 0; i < idCount; i++)
            {
                // Ids that are not GUIDs become null in place and still count towards idCount.
                Guid idGuid;
                if (Guid.TryParse(ids[i], out idGuid))
                {
                    ids[i] = idGuid.ToString();
                }
                else
                {
                    ids[i] = null;
                }

            }

            // Apply updates
            if (idCount > 0)
            {
                using (var ctx = new ApplicationDbContext())
                {
                    if (changeFolder)
                    {
                        // The destination name is looked up once for the log messages. Each id
                        // still needs ReadWrite on its current folder and on the destination, and
                        // a refusal is logged without stopping the loop.
                        string folderName = FolderHelper.GetFolderName(ctx, newFolderId);
                        // The move requires write access on source and destination folders
                        foreach (string id in ids)
                        {
                            string folderId = FolderHelper.GetItemFolderId(ctx, id);
                            if ((FolderHelper.GetFolderUserPermission(ctx,
                                folderId, userId, false)
                                >= FolderHelper.FolderPermissionLevel.ReadWrite) &&
                                (FolderHelper.GetFolderUserPermission(ctx,
                                newFolderId, userId, false)
                                >= FolderHelper.FolderPermissionLevel.ReadWrite))
                            {
                                FolderHelper.SetAsFolderContent(ctx, id, new string[] { newFolderId });
                                string logMsg = string.Format(
                                    "NonProcFile {0} moved to folder {1}.", id, folderName);
                                UsageLogHelper.AddUsageLogEntry(
                                     "NonProcFileEditMany",
                                     "FolderChange",
                                     true,
                                     1,
                                     userId,
                                     logMsg);
                            } else { 
                                string logMsg = string.Format(
                                    "Lack of permissons to move NonProcFile {0} to folder {1}",
                                    id, folderName);
                                UsageLogHelper.AddUsageLogEntry(
                                     "NonProcFileEditMany",
                                     "FolderChangeFail",
                                     true,
                                     1,
                                     userId,
                                     logMsg);
                            }
                        }
                    }
                }
                // 200 whenever at least one Id was supplied, however many moves succeeded. When
                // changeFolder is false, nothing is changed at all.
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
                resp.Content = new StringContent("Multiple NonProcFile Edit successful", System.Text.Encoding.UTF8);
            }
            else
            {
                // An empty Id list is the only case answered with 400.
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest);
                resp.Content = new StringContent("Invalid input");
            }
            return resp;
        }

        // Get the properties of a specific NonProcFile
        [HttpGet]
        [Route("NonProcFileProperties/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage RetrieveNonProcFileProperties(
            string id,
            System.Net.Http.HttpRequestMessage request)
        {

            // Extract out the accept format
            string acceptType = "application/xml";
            // Returns the property rows of one NonProc file as JSON or XML. The paging values are
            // parsed but only decide the partial-list flag; the sort values go no further.
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.
                    Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }

            // Extract out the *common* DataTable additional parameters
            int startIndex = -1;
            int pageSize = -1;
            string sortProperty = "ModifiedDate";
            string sortOrder = "desc";
            {
                // Placeholders for the two outputs of the parsing helper that this action does not
                // use, scoped to this block.
                string dummy1 = null;
                Dictionary<string, object> dummy2 = null;
                WebApiHelper.ParseBootstrapTableQueryValues( request,
                     ref startIndex, ref pageSize,
                     ref sortProperty, ref sortOrder,
                     ref dummy1,
                     ref dummy2);
                if (string.IsNullOrWhiteSpace(sortProperty))
                {
                    sortProperty = "ModifiedDate";
                }

            }

            // Treat not logged in as a redirect opportunity.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

                // Check requested id is valid
                Guid guid;
            // An id that is not a GUID is logged as an access failure and answered with 404.
            if (!Guid.TryParse(id, out guid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(
                    User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            id = guid.ToString();

            // totalCount is not filled by the properties query and is passed on as 0.
            int totalCount = 0;
            VRData vrd = new VRData(Encoding.UTF8);
   
            using (var ctx = new ApplicationDbContext())
            {
                DataTable dt = vrd.GetNonProcPropertiesDataTable(id);

                // Construct response according to accept headers
                HttpResponseMessage result = null;
                if (acceptType.Contains("application/json"))
                {
                    // Return as JSON object in format:
                    // {"total":<nnn>,"rows":[{<row1>},{<row1>},..{<row1>}]}
                    bool isPartialList = ((startIndex != -1) && (pageSize != -1));
                    result = WebApiHelper.DataTableToJsonResponse( dt,
                         isPartialList, totalCount);

                }
                else
                {
                    // Return simple array with the requested portion.
                    bool useAltType = ((startIndex != -1) && (pageSize != -1));
                    // Renaming the table sets the XML root to ArrayOfNonProcessedFileProperties,
                    // with NonProcessedFileProperties as the item element.
                    dt.TableName = "ArrayOfNonProcessedFileProperties";
                    result = WebApiHelper.DataTableToXmlResponse( dt,
                         "NonProcessedFileProperties",
                         true, useAltType,
                         totalCount);
                }
                return result;

            }
        }

        // Get the associated models for a specific NonProcFile
        [HttpGet]
        [Route("{id}/AssociatedModels")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage RetrieveNonProcFileAssociatedModels(
            string id,
            System.Net.Http.HttpRequestMessage request)
        {

            // Extract out the accept format
            string acceptType = "application/xml";
            // Returns the models linked to one NonProc file as JSON or XML, with the same Accept,
            // paging and GUID handling as the properties action.
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.
                    Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }

            // Extract out the *common* DataTable additional parameters
            int startIndex = -1;
            int pageSize = -1;
            string sortProperty = "ModifiedDate";
            string sortOrder = "desc";
            {
                string dummy1 = null;
                Dictionary<string, object> dummy2 = null;
                WebApiHelper.ParseBootstrapTableQueryValues( request,
                     ref startIndex, ref pageSize,
                     ref sortProperty, ref sortOrder,
                     ref dummy1,
                     ref dummy2);
                if (string.IsNullOrWhiteSpace(sortProperty))
                {
                    sortProperty = "ModifiedDate";
                }

            }

            // Treat not logged in as a redirect opportunity.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }
            // The caller's id is passed to the associated-model query, unlike the properties
            // query, which gets only the file id.
            string userId = User.Identity.GetUserId();

                // Check requested id is valid
                Guid guid;
            if (!Guid.TryParse(id, out guid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(
                    User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            id = guid.ToString();

            int totalCount = 0;
            VRData vrd = new VRData(Encoding.UTF8);
            using (var ctx = new ApplicationDbContext())
            {
                // totalCount stays 0 here as well; the helper's table is returned as it comes.
                DataTable dt = vrd.GetNonProcAssociatedModelsDataTable(id, userId);

                // Construct response according to accept headers
                HttpResponseMessage result = null;
                if (acceptType.Contains("application/json"))
                {
                    // Return as JSON object in format:
                    // {"total":<nnn>,"rows":[{<row1>},{<row1>},..{<row1>}]}
                    bool isPartialList = ((startIndex != -1) && (pageSize != -1));
                    result = WebApiHelper.DataTableToJsonResponse( dt,
                         isPartialList, totalCount);

                }
                else
                {
                    // Return simple array with the requested portion.
                    bool useAltType = ((startIndex != -1) && (pageSize != -1));
                    // Renaming the table sets the XML root to ArrayOfAssociatedModel, with
                    // AssociatedModel as the item element.
                    dt.TableName = "ArrayOfAssociatedModel";
                    result = WebApiHelper.DataTableToXmlResponse( dt,
                         "AssociatedModel",
                         true, useAltType,
                         totalCount);
                }
                return result;

            }
        }

        // Scan for new files in the External Directories
        [HttpPost]
        [Route("RescanExternalDirectories")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage Refresh(
            System.Net.Http.HttpRequestMessage request)
        {
            // Rescans the configured external directories and registers the files found there as
            // NonProc entries; only Admin and SubAdmin may run it.
            HttpResponseMessage resp = null;
            string[] roleNames = new string[] { "Admin", "SubAdmin" };
            resp = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleNames);
            if (resp != null)
            {
                return resp;
            }


            // All PUT requests must be ether
            // "MultiPartFormData" or "JSON string",
            // Attempt to parse into an NVC.
            string requestContentType = request.Content.Headers.ContentType?.MediaType ?? "";
            string userId = User.Identity.GetUserId();
            NameValueCollection requestNvc = null;
            if (request.Content.IsFormData())
            {
                requestNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentType == "application/json")
            {
                requestNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            bool removeNotFound = false;
            string removeNotFoundStr = WebApiHelper.GetValuesFromNvc(requestNvc, "RemoveNotFound").FirstOrDefault();
            // RemoveNotFound follows the same rule as ChangeFolder: any-case true or false, or the
            // exact checkbox value "on".
            if ((!bool.TryParse(removeNotFoundStr, out removeNotFound)) && ((removeNotFoundStr != null) && (string.Compare(removeNotFoundStr, "on") == 0)))
            {
                removeNotFound = true;
            }

            // Extract out the filter datatype 
            string filterDataType =
                request.GetQueryNameValuePairs().ToArray().Where(a => string.Compare(a.Key, "DataType", true) == 0).Select(a => a.Value).FirstOrDefault();

            // Perform the request
            List<string> scanSummaryBits = new List<string>();

            // Turning on off as requested
            bool isIdtLimited = true;

            if (isIdtLimited)
            {

                int addCount = 0;
                int addedCount = 0;
                int updatedCount = 0;
                int inaccessibleCnt = 0;
                // Extract out which directories to rescan
                string[][] rescanTypes = new string[0][];
                // Without a DataType filter all four setting keys are scanned, and the untyped key
                // stores files with a null Type. A filter builds a single key from its name:
                // DataType=ScanData reads NonProcExternalScanDataDirectories and tags files as
                // ScanData.
                if (string.IsNullOrWhiteSpace(filterDataType))
                {
                    rescanTypes = new string[][] {
                        new string[] { "NonProcExternalDirectories", null },
                        new string[] { "NonProcExternalDocumentDirectories", "Document" },
                        new string[] { "NonProcExternalScanDataDirectories", "ScanData" },
                        new string[] { "NonProcExternalGuideMediaDirectories", "GuideMedia" }
                    };
                } else {
                    rescanTypes = new string[][] {
                        new string[] { "NonProcExternal" + filterDataType + "Directories", filterDataType },
                    };
                }

                using (var ctx = new ApplicationDbContext())
                {
                    foreach (string[] rescanType in rescanTypes)
                    {
                        string cfgKey = rescanType[0];
                        string dt = rescanType[1];

                        string cfgVal = null;
                        // The per-type counters reset for each setting key, so each summary line
                        // counts only that type.
                        addedCount = updatedCount = inaccessibleCnt = 0;
                        // A key missing from settings adds no summary lines. A present key is
                        // split on commas with empty entries dropped, so "dirA,,dirB" gives two
                        // paths.
                        if (TesSettingsHelper.GetValueByName(ctx, cfgKey, ref cfgVal))
                        {
                            string[] paths = (cfgVal ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            scanSummaryBits.Add(string.Format("{0} {1} directories are saved in settings", paths.Length, dt));
                            foreach (string path in paths)
                            {

                                System.Collections.Generic.IEnumerable<string> allEntries = null;
                                try
                                {
                                    // ToArray forces the lazy enumeration inside the try. An
                                    // unreadable subdirectory anywhere in the tree therefore makes
                                    // the whole path count as inaccessible; it is logged with the
                                    // exception type name and skipped.
                                    allEntries = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToArray();
                                }
                                catch (Exception ex)
                                {
                                    string typeName = ex.GetType().Name;
                                    string msg = string.Format("{0} on get files in '{1}'", typeName, path);
                                    UsageLogHelper.AddUsageLogEntry(
                                         "NonProcFile",
                                         "ExternalDirectoryAccessFail",
                                         true,
                                         1,
                                         userId,
                                         msg);
                                    inaccessibleCnt++;
                                    continue;
                                }

                                foreach (string filepath in allEntries)
                                {
                                    if (filepath == null)
                                    {
                                        break;
                                    }
                                    FileInfo fi = new FileInfo(filepath);
                                    if (fi.Exists)
                                    {
                                        addCount++;
                                        // Existing entries are matched by exact Filepath. A new
                                        // path gets a row with a fresh GUID, is placed in the
                                        // common folder and is saved at once, with one SaveChanges
                                        // per file.
                                        NonProcFile existingnpf = ctx.NonProcFiles.Where(a => string.Compare(a.Filepath, filepath, false) == 0).FirstOrDefault();
                                        if (existingnpf == null)
                                        {
                                            NonProcFile nonProcFile = new NonProcFile()
                                            {
                                                Id = Guid.NewGuid().ToString(),
                                                Name = System.IO.Path.GetFileName(fi.Name),
                                                Filepath = filepath,
                                                FileSize = fi.Length,
                                                Type = dt,
                                                CreatedDate = fi.CreationTime,
                                                ModifiedDate = fi.LastWriteTime
                                            };
                                            ctx.NonProcFiles.Add(nonProcFile);

                                            // Add file to the common folder
                                            string folderId = FolderHelper.GetCommonFolderId(ctx);
                                            FolderHelper.SetAsFolderContent(ctx, nonProcFile.Id, new string[] { folderId });

                                            ctx.SaveChanges();
                                            addedCount++;
                                        }
                                        else
                                        {
                                            // Known files have their dates and size refreshed from
                                            // disk and are saved only when one of them differs.
                                            // They count as found whether or not anything changed.
                                            bool hasChanged = false;
                                            if (existingnpf.CreatedDate != fi.CreationTime)
                                            {
                                                existingnpf.CreatedDate = fi.CreationTime;
                                                hasChanged = true;
                                            }
                                            if (existingnpf.ModifiedDate != fi.LastWriteTime)
                                            {
                                                existingnpf.ModifiedDate = fi.LastWriteTime;
                                                hasChanged = true;
                                            }
                                            if (existingnpf.FileSize != fi.Length)
                                            {
                                                existingnpf.FileSize = fi.Length;
                                                hasChanged = true;
                                            }
                                            if (hasChanged)
                                            {
                                                ctx.SaveChanges();
                                            }
                                            updatedCount++;
                                        }
                                    }
                                }

                            }
                            if (inaccessibleCnt > 0)
                            {
                                scanSummaryBits.Add(string.Format("Failed to access {0} {1} directories", inaccessibleCnt, dt));
                            }
                            scanSummaryBits.Add(string.Format("Added {0} new {1} entries", addedCount, dt));
                            scanSummaryBits.Add(string.Format("Found {0} existing {1} entries", updatedCount, dt));
                        }
                    }

                    // With RemoveNotFound, every NonProc row of any type whose Filepath no longer
                    // exists on disk is removed, uploaded files included, while rows without a
                    // Filepath are kept. This step removes only NonProcFiles rows.
                    if (removeNotFound)
                    {
                        int ctr2 = 0;
                        int ctrRemoved = 0;
                        foreach (NonProcFile npf in ctx.NonProcFiles)
                        {
                            if (npf.Filepath != null)
                            {
                                FileInfo fi = new FileInfo(npf.Filepath);
                                if (!fi.Exists)
                                {
                                    ctr2++;
                                    ctx.NonProcFiles.Remove(npf);
                                    ctrRemoved++;
                                }
                            }
                        }
                        if (ctrRemoved > 0)
                        {
                            ctx.SaveChanges();
                        }
                        scanSummaryBits.Add(string.Format("Removed {0} entries", ctrRemoved));
                    }

                }
            }

            // Generate response
            if (isIdtLimited)
            {
                // The summary lines become an HTML list for the reply and one joined sentence for
                // the log. For example, ["Added 2 new ScanData entries", "Found 5 existing
                // ScanData entries"] gives "<ul><li>Added 2 new ScanData entries</li><li>Found 5
                // existing ScanData entries</li></ul>".
                string htmlStr = "<ul>" + string.Join("", scanSummaryBits.Select(a => "<li>" + a + "</li>")) + "</ul>";

                UsageLogHelper.AddUsageLogEntry(
                 "NonProcFile",
                 "RescanExternalDirectory",
                 true,
                 1,
                 userId,
                 string.Join(". ", scanSummaryBits));

                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK);
                resp.Content =new StringContent(htmlStr, System.Text.Encoding.UTF8);
                return resp;

            }
            else
            {
                resp = new System.Net.Http.HttpResponseMessage(HttpStatusCode.BadRequest);
                resp.Content = new StringContent("Invalid input");
                return resp;
            }
        }

        // Get the external directories settings
        [HttpGet]
        [Route("ExternalDirectories")]
        // GET api/NonProc/ExternalDirectories
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage ReturnNonProcExternalDirList(
            System.Net.Http.HttpRequestMessage request)
        {
            // Extract out the accept format
            string acceptType = "application/xml";
            // Lists each configured external directory with its type, reachability, recursive file
            // count and error name, as JSON or XML. It applies the same Accept and paging handling
            // as the file list.
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.
                    Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }

            // Extract out the *common* DataTable additional parameters
            int startIndex = -1;
            int pageSize = -1;
            string sortProperty = "ModifiedDate";
            string sortOrder = "desc";
            string sortProperty2 = null;
            Dictionary<string, object> postBodyQueryValues = null;
            // Only startIndex and pageSize matter for this action; the sort values and extra
            // filters are parsed but not applied.
            WebApiHelper.ParseBootstrapTableQueryValues( request,
                 ref startIndex, ref pageSize,
                 ref sortProperty, ref sortOrder,
                 ref sortProperty2,
                 ref postBodyQueryValues);
            if (string.IsNullOrWhiteSpace(sortProperty))
            {
                sortProperty = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            // The "GET" command we are handling is a REST standard 
            // and will thus have "query string" items that the
            // HTTP infrastructure has already parsed out for us. 
            // We need to extract the appropriate query string
            // items that we recognise and construct our response 
            // appropriately.
            KeyValuePair<string, string>[] queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();

            // Extract out the datatypes the caller is interested in
            string filterDataType =
                queryNameValuePairs.Where(a => string.Compare(a.Key, "DataType", true) == 0).Select(a => a.Value).FirstOrDefault();


            // Get the list of external directories
            DataTable dt = null;

            // Construct the data table schema myself.
            dt = new DataTable();
            dt.Columns.Add("DataType", typeof(string));
            dt.Columns.Add("Path", typeof(string));
            dt.Columns.Add("Accessable", typeof(bool));
            dt.Columns.Add("FileCount", typeof(Int64));
            dt.Columns.Add("Error", typeof(string));

            // Get the parts of the data table hat are directly derived from the 
            // database table
            int totalCount = 0;
            {
                using (var ctx = new ApplicationDbContext())
                {
                    // Extract out which directories to list
                    string[][] rescanTypes = new string[0][];
                    // Same key selection as the rescan: all four setting keys, or one key built
                    // from the DataType filter.
                    if (string.IsNullOrWhiteSpace(filterDataType))
                    {
                        rescanTypes = new string[][] {
                            new string[] { "NonProcExternalDirectories", null },
                            new string[] { "NonProcExternalDocumentDirectories", "Document" },
                            new string[] { "NonProcExternalScanDataDirectories", "ScanData" },
                            new string[] { "NonProcExternalGuideMediaDirectories", "GuideMedia" }
                        };
                    } else {
                        rescanTypes = new string[][] {
                            new string[] { "NonProcExternal" + filterDataType + "Directories", filterDataType },
                        };
                    }

                    foreach (string[] rescanType in rescanTypes)
                    {
                        string cfgKey = rescanType[0];
                        string dataType = rescanType[1];
                        string cfgVal = null;

                        if (TesSettingsHelper.GetValueByName(ctx, cfgKey, ref cfgVal))
                        {
                            string[] paths = (cfgVal ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string path in paths)
                            {

                                bool accessable = false;
                                Int64 fileCount = 0;
                                string errMsg = null;
                                try
                                {
                                    // Count() walks the whole tree. Any exception leaves
                                    // accessable false and fileCount 0 and records only the
                                    // exception type name, such as DirectoryNotFoundException.
                                    fileCount = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Count();
                                    accessable = true;
                                }
                                catch (Exception ex)
                                {
                                    errMsg = ex.GetType().Name;
                                }
                                dt.Rows.Add(new object[] { dataType, path, accessable, fileCount, errMsg });
                            }
                        }
                    }
                }
            }

            // Extract out total record count before applying start,count restrictions.
            totalCount = dt.Rows.Count;

            // Apply start,count

            bool isPartialList = ((startIndex != -1) && (pageSize != -1));
            // Paging is applied to the built table rather than to a query. Rows are copied into a
            // clone of the schema with Skip and Take, so startIndex 4 with pageSize 2 keeps the
            // fifth and sixth rows, while totalCount keeps the full count.
            if (isPartialList)
            {
                System.Data.DataTable dt2 = dt.Clone();
                foreach (System.Data.DataRow d in dt.Rows.Cast<System.Data.DataRow>().Skip(startIndex).Take(pageSize))
                {
                    dt2.ImportRow(d);
                }
                dt.Dispose();
                dt = dt2;
            }

            // Return as JSON object in format:
            // {"total":<nnn>,"rows":[{<row1>},{<row1>},..{<row1>}]}
            if (acceptType.Contains("application/json"))
            {
                // The same partial-list flag drives both reply forms, so a paged request gets the
                // {total, rows} JSON form or the paged XML form.
                return WebApiHelper.DataTableToJsonResponse(dt, isPartialList, totalCount);

            } else
            // Return simple array with the requested portion.
            {
                return WebApiHelper.DataTableToXmlResponse( dt,
                     "ExternalDirectory", true, isPartialList,
                     totalCount);
            }


        }

        // Update the: external directories settings
        [HttpPost]
        [Route("ExternalDirectories")]
        // POST api/NonProc/ExternalDirectories
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage UpdateNonProcExternalDirList(
            System.Net.Http.HttpRequestMessage request)
        {
            // Replaces the external directory settings from indexed form fields; Admin and
            // SubAdmin only.
            HttpResponseMessage resp = null;
            string[] roleNames = new string[] { "Admin", "SubAdmin" };
            resp = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleNames);
            if (resp != null)
            {
                return resp;
            }

            // Treat submitting a null file as a redirect request (i.e. to the view page).
            resp = WebApiHelper.RedirectNullContent(request: request);
            if (resp != null)
            {
                return resp;
            }

            // Extract out the accept format
            string requestContentType = request.Content.Headers.ContentType?.MediaType ?? "";

            // The "POST" command we are handling is a REST standard 
            // and will thus have "query string" items that the
            // HTTP infrastructure has already parsed out for us. 
            // We need to extract the appropriate query string
            // items that we recognise and construct our response 
            // appropriately.
            KeyValuePair<string, string>[] queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();

            // Extract out the filter datatype if any
            string filterDataType =
                queryNameValuePairs.Where(a => string.Compare(a.Key, "DataType", true) == 0).Select(a => a.Value).FirstOrDefault();

            // Extract out the update details.
            NameValueCollection requestNvc = null;
            if (request.Content.IsFormData())
            {
                requestNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentType == "application/json")
            {
                requestNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Split out the update details into a List, skipping null/empty
            // path lists (which signifies an instruction to delete the 
            // path list).
            List<System.Collections.Generic.KeyValuePair<string, string>> updatePaths = new List<KeyValuePair<string, string>>();
            // Indices come from field names of the form ExternalDirectory_Path_<n>. Each index
            // pairs its path with ExternalDirectory_DataType_<n>, and a blank type becomes null so
            // that it matches the untyped setting key.
            foreach (int i in WebApiHelper.GetIndicesFromNvc(requestNvc, "ExternalDirectory_Path_")) {
                string typeKey = String.Format("ExternalDirectory_DataType_{0}", i);
                string pathKey = String.Format("ExternalDirectory_Path_{0}", i);

                string dataType = WebApiHelper.GetValuesFromNvc(requestNvc,
                                typeKey).FirstOrDefault();
                string dataVal = WebApiHelper.GetValuesFromNvc(requestNvc,
                                pathKey).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(dataType)) {
                    dataType = null;
                }
                // Commas are removed from each path because the setting stores the list
                // comma-joined; a path "share\a,b" is saved as "share\ab".
                if (dataVal != null) {
                    if (dataVal.Contains(",")) {
                        dataVal = dataVal.Replace(",", "");
                    }
                }
                KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(dataType, dataVal);
                updatePaths.Add(kvp);
            }


            // Update the setting keys as required.

            using (var ctx = new ApplicationDbContext())
            {
                // Extract out which settings to udpate
                string[][] rescanTypes = new string[0][];
                // Without a DataType query filter all four keys are rewritten; with one, only the
                // key built from its name is.
                if (string.IsNullOrWhiteSpace(filterDataType))
                {
                    rescanTypes = new string[][] {
                        new string[] { "NonProcExternalDirectories", null },
                        new string[] { "NonProcExternalDocumentDirectories", "Document" },
                        new string[] { "NonProcExternalScanDataDirectories", "ScanData" },
                        new string[] { "NonProcExternalGuideMediaDirectories", "GuideMedia" }
                    };
                } else {
                    rescanTypes = new string[][] {
                        new string[] { "NonProcExternal" + filterDataType + "Directories", filterDataType },
                    };
                }

                // For each key to update.
                foreach (string[] rescanType in rescanTypes)
                {
                    string cfgKey = rescanType[0];
                    string dataType = rescanType[1];

                    // Each targeted key is overwritten with the comma-joined non-blank paths of
                    // its type, so a type with no submitted paths is cleared to an empty string.
                    // For example, Document paths p1 and p2 give "p1,p2".
                    string[] ct = updatePaths.Where(a => a.Key == dataType && !string.IsNullOrWhiteSpace(a.Value)).Select(a => a.Value).ToArray();
                    string allVals = string.Join(",", ct);
                    TesSettingsHelper.UpdateValueByName(ctx, cfgKey, allVals);
                }
            }

            // 200 with no body once every targeted key has been written.
            resp = new HttpResponseMessage(HttpStatusCode.OK);
            return resp;
        }

        // Delete a list of files by Model ID
        // DELETE api/NonProc
        [HttpDelete]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public System.Net.Http.HttpResponseMessage DeleteNonProcFiles(
            System.Net.Http.HttpRequestMessage request)
        {
            HttpResponseMessage result = null;

            // Deletes NonProc files listed as repeated Id fields. Any signed-in user may call it,
            // but for each file a non-admin needs ReadWrite on the containing folder, and files
            // failing that check are skipped without a message.
            result = WebApiHelper.RedirectAnonymousUsers(User);
            if (result != null)
            {
                return result;
            }

            // Treat submitting a null file as a redirect request (i.e. to the view page).
            result = WebApiHelper.RedirectNullContent(request: request);
            if (result != null)
            {
                return result;
            }

            // All PUT requests must be ether
            // "MultiPartFormData" or "JSON string",
            // Attempt to parse into an NVC.
            string requestContentType = request.Content.Headers.ContentType?.MediaType ?? "";
            NameValueCollection requestNvc = null;
            if (request.Content.IsFormData())
            {
                requestNvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (requestContentType == "application/json")
            {
                requestNvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }



            string[] Ids = WebApiHelper.GetValuesFromNvc(requestNvc, "Id");
            // Ids that are not GUIDs are nulled in place and skipped in the loop, yet still count
            // towards noOfFiles, so a request holding only bad ids answers 200.
            int noOfFiles = Ids.Count();

            // Sanitise the id as guids or nulls
            for (int i = 0; i < noOfFiles; i++)
            {
                Guid idGuid;
                if (Guid.TryParse(Ids[i], out idGuid))
                {
                    Ids[i] = idGuid.ToString();
                }
                else
                {
                    Ids[i] = null;
                }
            }

            // Extract out user requesting to perform action.
            string userId = User.Identity.GetUserId();

            // Apply updates
            if (noOfFiles > 0)
            {
                using (var ctx = new ApplicationDbContext())
                {
                    // Determine the NonProc directory under data dir
                    string dataDir = System.IO.Path.Combine(System.Configuration.ConfigurationManager.AppSettings["DataDir"], "NonProc");

                    for (int i = 0; i < noOfFiles; i++) {
                        string id = Ids[i];
                        if (id != null)
                        {
                            // Ensure the user has write access to the folder containing the file.
                            bool canManage = true;
                            if ((!User.IsInRole("Admin")) && (!User.IsInRole("SubAdmin")))
                            {
                                 string folderId = FolderHelper.GetItemFolderId(ctx, id);
                                if (FolderHelper.GetFolderUserPermission(ctx,
                                    folderId, userId, false) < FolderHelper.FolderPermissionLevel.ReadWrite) {
                                    canManage = false;
                                }
                            }

                            if (canManage) { 
                                // Removal order is folder links, then the NonProcFile row, then
                                // model links, each committed separately, and finally the files on
                                // disk.
                                FolderContent[] fcs = ctx.FolderContents.Where(a => a.ContentId == id).ToArray();
                                if (fcs.Length > 0)
                                {
                                    ctx.FolderContents.RemoveRange(fcs);
                                    fcs = null;
                                    ctx.SaveChanges();
                                }

                                // Remove the NonProc files list if it is there
                                NonProcFile[] npfs = ctx.NonProcFiles.Where(a => a.Id == id).ToArray();
                                if (npfs.Length > 0)
                                {
                                    ctx.NonProcFiles.RemoveRange(npfs);
                                    npfs = null;
                                    ctx.SaveChanges();
                                }

                                // Remove the NonProc-Model entries list
                                ModelNonProcFile[] mnpfs = ctx.ModelNonProcFiles.Where(a => a.NonProcFileId == id).ToArray();
                                if (mnpfs.Length > 0)
                                {
                                    ctx.ModelNonProcFiles.RemoveRange(mnpfs);
                                    mnpfs = null;
                                    ctx.SaveChanges();
                                }

                                // Remove the file / directory from the NonProc folder if it is there.
                                string nonProcFileFolder = System.IO.Path.Combine(dataDir, Ids[i]);
                                // Files registered by the external rescan have no such directory,
                                // so for them only the database rows are removed and the source
                                // file stays where it is.
                                if (Directory.Exists(nonProcFileFolder))
                                {
                                    // Record the full path filename we are deleting so it is 
                                    // in the audit log and we can "rescan" (re-create as "new" files)
                                    // later if need be.
                                    string lastFilename = Directory.GetFiles(nonProcFileFolder).FirstOrDefault();

                                    // Deleting the directory removes the stored file with it, and
                                    // only a successful delete is logged with the first file name
                                    // found there. A failure aborts the whole request with 500,
                                    // leaving earlier ids deleted and this id's database rows
                                    // already gone.
                                    try { 
                                        Directory.Delete(nonProcFileFolder, true);
                                        UsageLogHelper.RecordModelDeleteEvent(User.Identity.GetUserId(), Ids[i], lastFilename);
                                    } catch (Exception ex) {
                                        string exceptionStr = ExceptionUtility.WriteExceptionToString(ex);
                                        string logMsg = string.Format("id={0} {1}", Ids[i], exceptionStr);
                                        UsageLogHelper.AddUsageLogEntry(
                                             "NonProcDelete",
                                             "DeleteFailed",
                                             true,
                                             3,
                                             User.Identity.GetUserId(),
                                             logMsg);
                                        result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                        result.Content = new StringContent("NonProc deletion failed", System.Text.Encoding.UTF8);
                                        return result;
                                    }
                                }
                            }
                        }
                    }
                }
                // 200 once the loop finishes, whether or not each id passed its permission check.
                result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new StringContent("NonProc  deletion successful", System.Text.Encoding.UTF8);
            }
            else
            {
                result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                result.Content = new StringContent("Invalid input");
            }
            return result;
        }
    }
}
