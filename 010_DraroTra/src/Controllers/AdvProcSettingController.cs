/*
 * Web API controller that lists, serves, uploads, edits and deletes advanced processing setting
 * files. Each file is stored on disk under DataDir/AdvProcSetting/<id> and described by an
 * AdvProcSettingFile database record whose Id names that folder. Listing and download admit the
 * Admin, SubAdmin and CadFileUploader roles, while upload, edit and delete admit only Admin and
 * SubAdmin. Uploads arrive as multipart form data, either whole or as Content-Range chunks. Whole
 * files land in a fresh InputData/<guid> folder; chunks collect in PartialUploads until a helper
 * reports the set complete and reassembles them; either way the result is then copied into a new
 * setting folder and recorded. The download, edit and delete actions normalise route or body ids
 * through Guid parsing before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    /// <summary>
    /// All actions share the AdvProcSetting prefix. POST is reachable both at the bare prefix and
    /// at upload, while GET, HEAD and PUT on {id} address a single record.
    /// </summary>
    [RoutePrefix("AdvProcSetting")]
    public class AdvProcSettingController : ApiController
    {
        /// <summary>
        /// Returns the setting file list as a table, either one page or all of it. The response is
        /// a SHA-1 string of the table when crc_only is true, JSON when the client accepts
        /// application/json, and XML otherwise. The query always runs, whichever of the three forms
        /// is chosen.
        /// </summary>
        [HttpGet]
        [Route("")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnAdvProcSettingFileList(HttpRequestMessage request)
        {
            string acceptType = "application/xml";

            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    acceptType = "application/json";
                }
            }

            // The caller's user id is handed to the list query below as its first argument.
            string id = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();

            // A non-null result is returned straight away as the whole response, so nothing below
            // runs for callers the helper turns away.
            HttpResponseMessage retVal = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin", "CadFileUploader" });
            if (retVal != null)
            {
                return retVal;
            }

            // -1 marks start and count as not supplied. The parser may set them by ref, and paging
            // is reported only when both end up other than -1.
            int start = -1;
            int count = -1;
            string sort = "ModifiedDate";
            string order = "desc";
            string searchString = null;
            Dictionary<string, object> searchColumnValues = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref start, ref count, ref sort, ref order, ref searchString, ref searchColumnValues);

            // The parser receives these defaults by ref and may blank them, so they are restored
            // here. The list then falls back to newest ModifiedDate first.
            if (string.IsNullOrWhiteSpace(sort))
            {
                sort = "ModifiedDate";
            }

            if (string.IsNullOrWhiteSpace(order))
            {
                order = "desc";
            }

            // The DataType key is matched case-insensitively, so datatype=x and DATATYPE=x both
            // reach the query. When the key is absent, type is null.
            var queryParams = request.GetQueryNameValuePairs().ToArray();
            string type = queryParams.Where(a => string.Compare(a.Key, "DataType", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault();

            // totalCount is filled by ref and passed to the JSON and XML writers together with the
            // paging flag.
            VRData data = new VRData(Encoding.UTF8);
            int totalCount = 0;
            DataTable table = data.GetAdvProcSettingFileListDataTable(id, start, count, sort, order, searchString, searchColumnValues, type, ref totalCount);

            // Unlike DataType, this key is compared case-sensitively, so only the lower-case
            // crc_only name is read.
            string crcOnlyStr = queryParams.Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();

            bool crcOnly = false;
            // A missing value becomes "false". bool.TryParse accepts true or false in any letter
            // case; text such as 1 or yes fails to parse and leaves crcOnly false.
            if (crcOnlyStr == null)
            {
                crcOnlyStr = "false";
            }

            // The hash form takes precedence over the Accept header whenever crc_only parses as
            // true.
            if (bool.TryParse(crcOnlyStr, out crcOnly) && crcOnly)
            {
                return WebApiHelper.DataTableToSha1StringResponse(table);
            }
            else if (acceptType.Contains("application/json"))
            {
                // For example, start=0 and count=10 turn paging on. If either value was not
                // supplied it stays -1, and the full table is sent without paging data.
                bool isPaging = (start != -1) && (count != -1);
                return WebApiHelper.DataTableToJsonResponse(table, isPaging, totalCount, true);
            }
            else
            {
                bool isPaging = (start != -1) && (count != -1);
                return WebApiHelper.DataTableToXmlResponse(table, "AdvProcSettingFile", true, isPaging, totalCount);
            }
        }

        /// <summary>
        /// Serves one setting file's bytes for GET or HEAD. It checks in turn that id is a GUID,
        /// that the file exists on disk and that the caller holds an allowed role. Each refusal is
        /// recorded as a model access fail event with its reason.
        /// </summary>
        [HttpHead]
        [HttpGet]
        [Route("{id}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnAdvProcSettingFile(string id, HttpRequestMessage request)
        {
            // When User is null, the principal is taken from the OWIN authentication context
            // instead. Every later Identity and role call reads it.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

            string userId = User.Identity.GetUserId();

            Guid guid;

            // Ids that are not GUIDs get a 404 without reaching the data layer.
            if (!Guid.TryParse(id, out guid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "Id is not a valid GUID");
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Guid.ToString() yields the lower-case hyphenated form. An upper-case or
            // brace-wrapped spelling of the same GUID therefore maps to the same stored id.
            id = guid.ToString();
            VRData data = new VRData(Encoding.UTF8);
            FileInfo fi = null;
            // The context lives only for the lookup; the FileInfo it returns is used after
            // disposal.
            using (var db = new EFContext.Application.ApplicationDbContext())
            {
                fi = data.GetAdvProcSettingFile(db, id);
            }

            {
                // A null result and a record whose file is gone from disk both give 404.
                if (fi == null || !fi.Exists)
                {
                    var response = new HttpResponseMessage(HttpStatusCode.NotFound);
                    UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, null, "File not found");
                    return response;
                }
                else
                {
                    bool userHasPermission = false;

                    // Anonymous callers never gain permission. Authenticated callers need one of
                    // the same three roles that the list action passes to the role helper.
                    if (User.Identity.IsAuthenticated)
                    {
                        if (User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader"))
                        {
                            userHasPermission = true;
                        }
                    }

                    if (!userHasPermission)
                    {
                        UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), id, fi.Name, "User doesn\'t have access to containing folder");
                        return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8) };
                    }

                    // A null name leaves the download name to the helper. The response is marked
                    // private for caches and sent as application/octet-stream.
                    string serveAsFileName = null;

                    var cachePolicy = new System.Net.Http.Headers.CacheControlHeaderValue() { Private = true };
                    var contentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    var headers = new Dictionary<string, string>();
                    // The controller's Request property is passed, not the request parameter. Only
                    // a success status is logged as an access event.
                    var response = WebApiHelper.ReturnFileAsHttpResponse(Request, fi, serveAsFileName, cachePolicy, contentType, headers);
                    if (response.IsSuccessStatusCode)
                    {
                        UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), id, fi.Name);
                    }
                    return response;
                }
            }
        }

        /// <summary>
        /// Accepts an upload, for Admin and SubAdmin only. A request whose Content-Range has both a
        /// range and a total length is handled as one chunk of a larger file; any other request is
        /// handled as a whole file. Outcomes are returned as a JSON table named files, with status
        /// 403, 415 or 500 on refusal or failure.
        /// </summary>
        [HttpPost]
        [Route("")]
        [Route("upload")]
        [EnableCors("*", "*", "*", "ETag")]
        public async Task<HttpResponseMessage> ReceiveAdvProcSettingFile(HttpRequestMessage request)
        {
            // Both paths are set inside the try and captured by the continuation lambdas below.
            string inputDataDir;
            string AdvProcSettingDir;

            HttpResponseMessage response = null;
            List<HttpResponseMessage> responses = new List<HttpResponseMessage>();

            // Only the helper's non-null result is used as the signal. Anonymous callers get a 403
            // carrying a JSON error row instead of the helper's own response.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                // The 403 body is a one-row table in the same files layout the upload returns on
                // success, with only the error column filled.
                var errorDT = new DataTable("files");
                errorDT.Columns.Add("name", typeof(string));
                errorDT.Columns.Add("size", typeof(int));
                errorDT.Columns.Add("jobId", typeof(int));
                errorDT.Columns.Add("error", typeof(string));

                DataRow newRow = errorDT.NewRow();
                newRow["error"] = "You are not logged in. Please log in with an account with sufficient privileges";
                errorDT.Rows.Add(newRow);

                string results = JsonHelper.SerializeDataTableAsJsonString(errorDT);

                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                response.Content = new StringContent(results, Encoding.UTF8);

                return response;
            }

            // Null content is checked before IsMimeMultipartContent, which reads request.Content.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            // Non-multipart bodies are refused with 415 before any folder is created.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            // Upload admits fewer roles than listing and download: a CadFileUploader without Admin
            // or SubAdmin is refused here. The refusal is logged as a Denied FileUpload entry.
            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin"))
            {
                string msg = string.Format("User does not have permission to upload files.");
                UsageLogHelper.AddUsageLogEntry("FileUpload", "Denied", true, 1, userId: User.Identity.GetUserId(), msg);

                var errorDT = new DataTable("files");
                errorDT.Columns.Add("name", typeof(string));
                errorDT.Columns.Add("size", typeof(int));
                errorDT.Columns.Add("jobId", typeof(int));
                errorDT.Columns.Add("error", typeof(string));

                DataRow newRow = errorDT.NewRow();
                newRow["error"] = "Your account \'" + User.Identity.GetUserName() + "\' is not permitted to upload files. Please log in with an account with sufficient privileges";
                errorDT.Rows.Add(newRow);

                string results = JsonHelper.SerializeDataTableAsJsonString(errorDT);

                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                response.Content = new StringContent(results, Encoding.UTF8);

                return response;
            }

            // Exceptions raised inside the ContinueWith callbacks fault the continuation task.
            // await rethrows them, so they also land in the two catch blocks below.
            try
            {
                string uploadingHost = request.RequestUri.GetLeftPart(UriPartial.Authority);

                // The working folders all sit under DataDir and are created on first use:
                // InputData for received files, AdvProcSetting for stored settings, and
                // PartialUploads for chunks.
                string instDir = ConfigurationManager.AppSettings["InstDir"];
                string dataDir = ConfigurationManager.AppSettings["DataDir"];

                inputDataDir = Path.Combine(dataDir, "InputData");
                if (!Directory.Exists(inputDataDir))
                {
                    Directory.CreateDirectory(inputDataDir);
                }

                AdvProcSettingDir = Path.Combine(dataDir, "AdvProcSetting");
                if (!Directory.Exists(AdvProcSettingDir))
                {
                    Directory.CreateDirectory(AdvProcSettingDir);
                }

                bool isFileChunk = false;
                var contentRange = request.Content.Headers.ContentRange;

                if (contentRange != null && contentRange.HasRange && contentRange.HasLength)
                {
                    isFileChunk = true;
                }

                if (!isFileChunk)
                {
                    string fileGuid;
                    string userFileDir;

                    bool retry = false;

                    // A new GUID is drawn until its folder does not exist yet. Each upload
                    // therefore gets its own InputData folder, and files with the same name never
                    // collide.
                    do
                    {
                        // Generate a unique guid based folder name

                        fileGuid = Guid.NewGuid().ToString();
                        userFileDir = Path.Combine(inputDataDir, fileGuid);
                        retry = Directory.Exists(userFileDir);

                    } while (retry);

                    // Create file upload directory

                    Directory.CreateDirectory(userFileDir);

                    // On success only name and size are filled in this table; on failure only
                    // error is.
                    DataTable dt = new DataTable("files");

                    dt.Columns.Add("name", typeof(string));
                    dt.Columns.Add("size", typeof(int));
                    dt.Columns.Add("jobId", typeof(int));
                    dt.Columns.Add("error", typeof(string));
                    dt.Columns.Add("info", typeof(string));

                    List<string> acceptedExtensions = new List<string>();
                    List<string> rejectedExtensions = new List<string>();

                    // The provider is rooted at userFileDir. Its FileData entries point at the
                    // saved file parts, and its FormData holds the plain fields read below.
                    CustomMultipartFormDataStreamProvider streamProvider = new CustomMultipartFormDataStreamProvider(userFileDir);

                    // The continuation runs once the body has been read. A faulted or canceled
                    // read goes to the else branch and returns 500 instead of throwing.
                    return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
                    {
                        if (!t.IsFaulted && !t.IsCanceled)
                        {
                            var formData = streamProvider.FormData;

                            string startTime = WebApiHelper.GetValuesFromNvc(formData, "StartTime").FirstOrDefault();

                            // DataType becomes the record's Type, while Id and Overwrite decide
                            // whether an existing record is reused. Overwrite accepts true or
                            // false in any case; a missing value or other text leaves it false.
                            string dataType = WebApiHelper.GetValuesFromNvc(formData, "DataType").FirstOrDefault();
                            string existingId = WebApiHelper.GetValuesFromNvc(formData, "Id").FirstOrDefault();
                            string overwrite = WebApiHelper.GetValuesFromNvc(formData, "Overwrite").FirstOrDefault();
                            bool doOverwrite = false;
                            bool.TryParse(overwrite, out doOverwrite);

                            // A request with no file part gets a bad request reply.
                            if (streamProvider.FileData.Count <= 0)
                            {
                                response = WebApiHelper.RedirectBadRequestInvalidInput(request, "No files received");
                                return response;
                            }

                            // Only the first file part is stored and recorded; any further parts
                            // stay in userFileDir with no record.
                            string fullPath = streamProvider.FileData[0].LocalFileName;

                            UsageLogHelper.AddUsageLogEntry("FileUpload", "FileSaved", true, 2, User.Identity.GetUserId(), string.Format("File {0} uploaded by {1} was saved with Id={2}.", Path.GetFileName(fullPath), User.Identity.GetUserName(), fileGuid));

                            using (var db = new EFContext.Application.ApplicationDbContext())
                            {
                                string sourcePath = fullPath;

                                // This fresh GUID names the new setting folder. It also becomes
                                // the new record's Id when no existing record is reused.
                                string newSystemFileId = Guid.NewGuid().ToString();
                                string userId = User.Identity.GetUserId();
                                string destFolder = Path.Combine(AdvProcSettingDir, newSystemFileId);

                                if (!Directory.Exists(destFolder))
                                {
                                    Directory.CreateDirectory(destFolder);
                                }

                                string destPath = Path.Combine(destFolder, Path.GetFileName(sourcePath));
                                // destFolder was just created under a new GUID, so this check
                                // normally passes. If the file already exists, the copy, the
                                // record change and the copy log are all skipped, and only the
                                // response row is written.
                                if (!File.Exists(destPath))
                                {
                                    File.Copy(sourcePath, destPath);
                                    var fi = new FileInfo(destPath);

                                    AdvProcSettingFile advProcSettingFile = null;

                                    // The overwrite lookup tries an explicit Id first. Without
                                    // one, it takes the most recently modified record with the
                                    // same file name and DataType. If nothing matches, doOverwrite
                                    // is reset so the upload is stored as a new record.
                                    if (doOverwrite)
                                    {
                                        if (existingId != null)
                                        {
                                            // existingId is compared exactly as sent, without the
                                            // GUID normalisation that the download, edit and
                                            // delete actions apply.
                                            advProcSettingFile = db.AdvProcSettingFiles.Where(a => a.Id == existingId).FirstOrDefault();
                                            if (advProcSettingFile != null)
                                            {
                                                UsageLogHelper.AddUsageLogEntry("Adv Proc Setting Upload", "Overwrite", true, 1, userId: User.Identity.GetUserId(), "Found existing file with given id");
                                            }
                                            else
                                            {
                                                UsageLogHelper.AddUsageLogEntry("Adv Proc Setting Upload", "Overwrite", true, 1, userId: User.Identity.GetUserId(), "Existing file not found with given Id, will save as new");
                                                doOverwrite = false;
                                            }
                                        }
                                        else
                                        {
                                            advProcSettingFile = db.AdvProcSettingFiles.Where(a => a.Name == fi.Name && a.Type == dataType).OrderByDescending(m => m.ModifiedDate).FirstOrDefault();
                                            if (advProcSettingFile != null)
                                            {
                                                UsageLogHelper.AddUsageLogEntry("Adv Proc Setting Upload", "Overwrite", true, 1, userId: User.Identity.GetUserId(), "Found existing file with given name/type combo");
                                            }
                                            else
                                            {
                                                UsageLogHelper.AddUsageLogEntry("Adv Proc Setting Upload", "Overwrite", true, 1, userId: User.Identity.GetUserId(), "Existing file not found with given Id or name/type combo, will save as new");
                                                doOverwrite = false;
                                            }
                                        }
                                    }

                                    // For a new record, the Id, the folder name and Filepath all
                                    // derive from newSystemFileId, and Name keeps the file
                                    // extension.
                                    if (advProcSettingFile == null)
                                    {
                                        advProcSettingFile = new AdvProcSettingFile()
                                        {
                                            Id = newSystemFileId,
                                            Name = Path.GetFileName(fi.Name),
                                            Filepath = destPath,
                                            FileSize = fi.Length,
                                            Type = dataType,
                                            CreatedDate = fi.CreationTime,
                                            ModifiedDate = fi.LastWriteTime
                                        };

                                        db.AdvProcSettingFiles.Add(advProcSettingFile);
                                        db.SaveChanges();
                                    }
                                    else
                                    {
                                        // For a reused record, metadata is refreshed from the new
                                        // copy, but Id, Filepath and CreatedDate are kept. The
                                        // block below then places the uploaded file in the
                                        // record's own folder.
                                        advProcSettingFile.Name = Path.GetFileName(fi.Name);
                                        advProcSettingFile.Type = dataType;
                                        advProcSettingFile.ModifiedDate = fi.LastWriteTime;
                                        advProcSettingFile.FileSize = fi.Length;
                                        db.SaveChanges();
                                    }

                                    // This block runs only when a record was reused under
                                    // overwrite. The record's old folder is replaced wholesale by
                                    // one holding the uploaded file, and then the newSystemFileId
                                    // folder is removed.
                                    if(doOverwrite && advProcSettingFile != null && advProcSettingFile.Id != fileGuid)
                                    {
                                        // The existing record's folder sits directly under
                                        // AdvProcSettingDir.
                                        string overwriteFileFolder = Path.Combine(AdvProcSettingDir, advProcSettingFile.Id);
                                        string overwriteFilePath = Path.Combine(overwriteFileFolder, Path.GetFileName(fullPath));

                                        // copyRetry is the success flag. The loop stops at the
                                        // first full delete, create and copy, or after 10 failed
                                        // tries spaced 250 ms apart, which is about 2.5 seconds of
                                        // waiting.
                                        int copyTries = 0;
                                        int copyMaxTries = 10;
                                        bool copyRetry = false;

                                        while(!copyRetry && copyTries < copyMaxTries)
                                        {
                                            try
                                            {
                                                if(Directory.Exists(overwriteFileFolder))
                                                {
                                                    Directory.Delete(overwriteFileFolder, true);
                                                }

                                                Directory.CreateDirectory(overwriteFileFolder);
                                                File.Copy(fullPath, overwriteFilePath);
                                                copyRetry = true;
                                            }
                                            catch
                                            {
                                                copyTries++;
                                                System.Threading.Thread.Sleep(250);

                                            }
                                        }

                                        // The newSystemFileId folder is removed only after a
                                        // successful copy; if every try failed, it stays on disk.
                                        // Errors while deleting it are swallowed.
                                        if (copyRetry)
                                        {
                                            try
                                            {
                                                Directory.Delete(destFolder, true);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    // The log entry names newSystemFileId, even when an existing
                                    // record was overwritten.
                                    string actionInfo = string.Format("id={0} name={1}", newSystemFileId, Path.GetFileName(sourcePath));
                                    UsageLogHelper.AddUsageLogEntry("FileUpload", "AdvProcSettingFileCopied", true, 1, userId: userId, actionInfo);
                                }

                                // The response row describes the file in the InputData folder,
                                // which is kept. It is added whenever that file exists, including
                                // when the copy step was skipped.
                                FileInfo fi2 = new FileInfo(sourcePath);

                                if (fi2.Exists)
                                {
                                    var row = dt.NewRow();
                                    row["name"] = fi2.Name;
                                    row["size"] = fi2.Length;
                                    dt.Rows.Add(row);
                                }

                            }

                            // On success the reply is 200 with the table serialised as JSON.
                            string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                            response = new HttpResponseMessage(HttpStatusCode.OK);
                            response.Content = new StringContent(results, Encoding.UTF8);

                            return response;
                        }
                        else
                        {
                            // The fail event gets the upload folder GUID and, when a part was
                            // saved, its local path; otherwise it gets an empty string.
                            string errorInfo = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                            ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                            UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(), fileGuid, (streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : ""));

                            var row = dt.NewRow();
                            row["error"] = "Upload failed.";
                            dt.Rows.Add(row);

                            string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                            HttpResponseMessage failResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            failResponse.Content = new StringContent(results, Encoding.UTF8);

                            return failResponse;
                        }
                    });
                }
                else
                {
                    // This section of the if block stores each chunk separately until all chunks of the uploaded file have been received
                    // then reassembles the chunks

                    string partialUploadsDir = Path.Combine(dataDir, "PartialUploads");
                    // Chunks from every user and every upload share this one PartialUploads
                    // folder.
                    if (!Directory.Exists(partialUploadsDir))
                    {
                        Directory.CreateDirectory(partialUploadsDir);
                    }

                    // In this table size is a long, unlike the int column used elsewhere, so sizes
                    // above int.MaxValue still fit.
                    DataTable dt = new DataTable("files");
                    dt.Columns.Add("name", typeof(string));
                    dt.Columns.Add("size", typeof(long));
                    dt.Columns.Add("error", typeof(string));

                    // The stock provider saves each chunk part under PartialUploads with a
                    // generated file name. That name later becomes the chunk record's Id.
                    MultipartFormDataStreamProvider streamProvider = new MultipartFormDataStreamProvider(partialUploadsDir);

                    return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
                    {
                        if (!t.IsFaulted && !t.IsCanceled)
                        {
                            var formData = streamProvider.FormData;

                            string startTimeString = WebApiHelper.GetValuesFromNvc(formData, "StartTime").FirstOrDefault();

                            string dataType = WebApiHelper.GetValuesFromNvc(formData, "DataType").FirstOrDefault();

                            // The replace removes the literal six-character escape text (a
                            // backslash followed by u200e), not a single invisible character.
                            if (startTimeString != null)
                            {
                                startTimeString = startTimeString.Replace("\\u200e", string.Empty);
                            }

                            // If parsing fails, startTime stays DateTime.MinValue. Each chunk
                            // record stores the cleaned raw string as its UploadInstanceId.
                            DateTime startTime;
                            DateTime.TryParse(startTimeString, out startTime);

                            if (streamProvider.FileData.Count <= 0)
                            {
                                response = WebApiHelper.RedirectBadRequestInvalidInput(request, "No files received");
                                return response;
                            }

                            string fileName = null;

                            // The name comes from the request's own Content-Disposition: first the
                            // parsed filename* value, then a raw filename* parameter decoded as
                            // RFC 5987, then the plain filename; without that header it stays
                            // null. The result is used only in log messages.
                            if (request.Content.Headers.ContentDisposition?.FileNameStar != null)
                            {
                                fileName = request.Content.Headers.ContentDisposition.FileNameStar.Trim(new[] { '\'', '"', ' ' });
                            }
                            else if (request.Content.Headers.ContentDisposition?.Parameters.Where(a => string.Compare(a.Name, "filename*", ignoreCase: true) == 0).Any() == true)
                            {
                                fileName = WebApiHelper.DecodeRfc5987(request.Content.Headers.ContentDisposition.Parameters.Where(a => string.Compare(a.Name, "filename*", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault());
                            }
                            else if (request.Content.Headers.ContentDisposition?.FileName != null)
                            {
                                fileName = request.Content.Headers.ContentDisposition.FileName.Trim(new[] { '\'', '"', ' ' });
                            }

                            // These are the request-level Content-Range values, with -1 for any
                            // value that is missing. For example, bytes 1000-1999/5000 gives
                            // rangeFrom 1000, rangeTo 1999 and rangeLength 5000. They serve as
                            // defaults for parts that carry no range header of their own.
                            long? contentRangeLengthValue = request.Content.Headers.ContentRange.Length;
                            long rangeLength = (contentRangeLengthValue != null ? contentRangeLengthValue.GetValueOrDefault() : -1);

                            long? contentRangeFromValue = request.Content.Headers.ContentRange.From;
                            long rangeFrom = (contentRangeFromValue != null ? contentRangeFromValue.GetValueOrDefault() : -1);

                            long? contentRangeToValue = request.Content.Headers.ContentRange.To;
                            long rangeTo = (contentRangeToValue != null ? contentRangeToValue.GetValueOrDefault() : -1);

                            // Several file parts in one chunk request are logged here, but each of
                            // them is still processed below.
                            if (streamProvider.FileData.Count > 1)
                            {
                                UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaved", true, 2, userId: User.Identity.GetUserId(), string.Format("Multiple files found in same upload request for {0}", fileName));
                            }

                            foreach (MultipartFileData fileData in streamProvider.FileData)
                            {
                                // The name stored on the chunk record comes from each part's own
                                // Content-Disposition. fileName above feeds only the log messages.
                                string fileName2 = fileData.Headers.ContentDisposition.FileName.Trim(new[] { '\'', '"', ' ' });

                                // A part with its own Content-Range uses it, with -1 for any
                                // missing value; otherwise the request-level values apply.
                                // chunkSize takes the header's total length, so bytes
                                // 1000-1999/5000 gives 5000.
                                long chunkSize = (fileData.Headers.ContentRange != null ? (fileData.Headers.ContentRange.Length != null ? fileData.Headers.ContentRange.Length.GetValueOrDefault() : -1) : rangeLength);

                                long rangeFrom3 = (fileData.Headers.ContentRange != null ? (fileData.Headers.ContentRange.From != null ? fileData.Headers.ContentRange.From.GetValueOrDefault() : -1) : rangeFrom);

                                long rangeTo2 = (fileData.Headers.ContentRange != null ? (fileData.Headers.ContentRange.To != null ? fileData.Headers.ContentRange.To.GetValueOrDefault() : -1) : rangeTo);

                                string fullPath = fileData.LocalFileName;

                                UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaved", true, 2, userId: User.Identity.GetUserId(), string.Format("Chunk of file {0} (bytes {1} to {2} of {3}) uploaded by {4}.",
                                    fileName2, rangeFrom3, rangeTo2, chunkSize, User.Identity.GetUserName()));

                                // FormData is flattened into key=value pairs joined by &, skipping
                                // the ASP.NET WebForms hidden fields. Values are not URL-encoded.
                                // For example, DataType=a and StartTime=b become
                                // DataType=a&StartTime=b.
                                StringBuilder sb = new StringBuilder();

                                foreach (string key in formData.AllKeys)
                                {
                                    if (key == "__EVENTVALIDATION")
                                        continue;
                                    if (key == "__VIEWSTATEGENERATOR")
                                        continue;
                                    if (key == "__EVENTTARGET")
                                        continue;
                                    if (key == "__EVENTARGUMENT")
                                        continue;
                                    if (key == "__VIEWSTATE")
                                        continue;

                                    foreach (string value in formData.GetValues(key))
                                    {
                                        if (sb.Length > 0)
                                        {
                                            sb.Append("&");
                                        }

                                        sb.AppendFormat("{0}={1}", key, value);
                                    }
                                }

                                // Each part uses its own context. The chunk row is saved first, so
                                // the completeness check below already sees it.
                                using (var db = new EFContext.Application.ApplicationDbContext())
                                {
                                    // The Id is the provider's temporary file name without its
                                    // extension, which ties the row to its file in PartialUploads.
                                    var current = new UploadedFileChunk()
                                    {
                                        Id = Path.GetFileNameWithoutExtension(fullPath),
                                        FileName = fileName2,
                                        FileSize = chunkSize,
                                        RangeFrom = rangeFrom3,
                                        RangeTo = rangeTo2,
                                        ReceiveDate = DateTime.Now,
                                        UserId = User.Identity.GetUserId(),
                                        FormData = sb.ToString(),
                                        UploadInstanceId = startTimeString
                                    };

                                    db.UploadedFileChunks.Add(current);
                                    db.SaveChanges();

                                    // Check if all file chunks have been received

                                    var uploadedItems = new List<UploadedFileChunk>();

                                    // While chunks are still missing, this chunk is acknowledged
                                    // with its name and size. Once the set is complete,
                                    // uploadedItems comes back filled by ref with the chunks to
                                    // reassemble.
                                    if (!FileConversionHelper.HaveReceivedAllChunksOfUploadedFile(db, current, partialUploadsDir, ref uploadedItems))
                                    {
                                        var row = dt.NewRow();
                                        row["name"] = current.FileName;
                                        row["size"] = current.FileSize;
                                        dt.Rows.Add(row);
                                    }
                                    else
                                    {
                                        // This entry is logged with a null userId, and fileName is
                                        // the request header name, which may itself be null.
                                        UsageLogHelper.AddUsageLogEntry("FileUpload", "AllChunksReceived", false, 2, userId: null, string.Format("All chunks of {0} have been received will reassemble.", fileName));

                                        string fileGuid;
                                        string userFileDir;

                                        bool retry = false;

                                        do
                                        {
                                            // Generate a unique guid based folder name for the file upload and create it

                                            fileGuid = Guid.NewGuid().ToString();

                                            userFileDir = Path.Combine(inputDataDir, fileGuid);

                                            retry = Directory.Exists(userFileDir);

                                        } while (retry);

                                        Directory.CreateDirectory(userFileDir);

                                        // Reassemble chunks one by one into re-created original file

                                        var reassembledFile = Path.Combine(userFileDir, Path.GetFileName(current.FileName));

                                        // Chunks are cleared only after a successful reassembly.
                                        // If reassembly fails, the chunks stay on disk and in the
                                        // database, and an error response is returned.
                                        if (FileConversionHelper.CreateFileFromUploadedChunks(reassembledFile, partialUploadsDir, uploadedItems))
                                        {
                                            // Clear database and file system of chunks since the file has been restored

                                            FileConversionHelper.ClearUploadedChunks(db, partialUploadsDir, uploadedItems);
                                        }
                                        else
                                        {
                                            var failRow = dt.NewRow();
                                            failRow["error"] = "Upload failed.";
                                            dt.Rows.Add(failRow);

                                            // The early return leaves the continuation at once,
                                            // skipping any remaining parts and the row trimming.
                                            response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                            response.Content = new StringContent(JsonHelper.SerializeDataTableAsJsonString(dt), Encoding.UTF8);
                                            return response;
                                        }

                                        // From here the flow follows the whole-file path, with two
                                        // differences: a new record is always added, with no
                                        // overwrite lookup, and Name drops the extension.
                                        string sourcePath = reassembledFile;

                                        string newSystemFileId = Guid.NewGuid().ToString();
                                        string userId = User.Identity.GetUserId();
                                        string destFolder = Path.Combine(AdvProcSettingDir, newSystemFileId);

                                        if (!Directory.Exists(destFolder))
                                        {
                                            Directory.CreateDirectory(destFolder);
                                        }

                                        string destPath = Path.Combine(destFolder, Path.GetFileName(sourcePath));
                                        if (!File.Exists(destPath))
                                        {
                                            File.Copy(sourcePath, destPath);
                                            var fi = new FileInfo(destPath);

                                            var advProcSettingFile = new AdvProcSettingFile()
                                            {
                                                Id = newSystemFileId,
                                                Name = Path.GetFileNameWithoutExtension(fi.Name),
                                                Filepath = destPath,
                                                FileSize = fi.Length,
                                                Type = dataType,
                                                CreatedDate = fi.CreationTime,
                                                ModifiedDate = fi.LastWriteTime
                                            };

                                            db.AdvProcSettingFiles.Add(advProcSettingFile);
                                            db.SaveChanges();

                                            string actionInfo = string.Format("id={0} name={1}", newSystemFileId, Path.GetFileName(sourcePath));
                                            UsageLogHelper.AddUsageLogEntry("FileUpload", "AdvProcSettingFileFileCopied", true, 1, userId: userId, actionInfo);
                                        }

                                        // The reassembled file stays in its InputData folder and
                                        // is reported in the response.
                                        var fi2 = new FileInfo(sourcePath);

                                        if (fi2.Exists)
                                        {
                                            DataRow row = dt.NewRow();
                                            row["name"] = fi2.Name;
                                            row["size"] = fi2.Length;
                                            dt.Rows.Add(row);
                                        }
                                    }
                                }
                            }

                            // Only return one successfully processed reassembled file, remove the other rows

                            for (int i = dt.Rows.Count - 1; i > 0; i--)
                            {
                                // For example, rows at indexes 0, 1 and 2 lose index 2 and then
                                // index 1, so row 0 is kept. That is the first row added, whether
                                // it is a chunk acknowledgement or the reassembled file.
                                dt.Rows.RemoveAt(i);
                            }

                            string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                            response = new HttpResponseMessage(HttpStatusCode.OK);
                            response.Content = new StringContent(results, Encoding.UTF8);

                            return response;
                        }
                        else
                        {
                            // A failed read is logged with its exception and a FileChunkSaveFailed
                            // entry. No chunk record was written.
                            string errorInfo = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                            ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");

                            UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaveFailed", true, 2, userId: User.Identity.GetUserId(), string.Format("Chunk of file uploaded by {0} failed to upload.", User.Identity.GetUserName()));

                            var row = dt.NewRow();
                            row["error"] = "Upload failed.";
                            dt.Rows.Add(row);

                            string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                            HttpResponseMessage failResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                            failResponse.Content = new StringContent(results, Encoding.UTF8);

                            return failResponse;
                        }
                    });
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // The Windows identity the code runs under is logged with the exception, so the
                // failure can be compared with the folder rights under DataDir.
                string winUser = WindowsIdentity.GetCurrent().Name;

                string exString = ExceptionUtility.WriteExceptionToString(ex);
                UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), string.Format("UnauthorizedAccessException. WinUser={0} {1}", winUser, exString));

                DataTable dt = new DataTable("files");
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("size", typeof(int));
                dt.Columns.Add("jobId", typeof(int));
                dt.Columns.Add("error", typeof(string));

                DataRow row = dt.NewRow();
                row["error"] = "Upload failed.";
                dt.Rows.Add(row);

                string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(results, Encoding.UTF8);

                return response;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace, while the client sees only a
                // generic Upload failed row.
                string failInfo = ExceptionUtility.WriteExceptionToString(ex, includeStackTrace: true);

                UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), "Exception raised during upload handling. " + failInfo);

                DataTable dt = new DataTable("files");
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("size", typeof(int));
                dt.Columns.Add("jobId", typeof(int));
                dt.Columns.Add("error", typeof(string));

                DataRow row = dt.NewRow();
                row["error"] = "Upload failed.";
                dt.Rows.Add(row);

                string results = JsonHelper.SerializeDataTableAsJsonString(dt);

                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(results, Encoding.UTF8);

                return response;
            }
        }

        /// <summary>
        /// Updates the Name and Type of one record, for Admin and SubAdmin, reading both from a
        /// form or JSON body. Only the database row changes; the folder and file on disk are left
        /// as they are.
        /// </summary>
        [HttpPut]
        [Route("{id}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage Edit(string id, HttpRequestMessage request)
        {
            HttpResponseMessage retVal = null;

            retVal = WebApiHelper.RedirectAnonymousUsers(User);
            if (retVal != null)
            {
                return retVal;
            }

            retVal = WebApiHelper.RedirectNullContent(request);
            if (retVal != null)
            {
                return retVal;
            }

            retVal = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (retVal != null)
            {
                return retVal;
            }

            var contentType = request.Content.Headers.ContentType;
            string mediaType = ((contentType != null && contentType.MediaType != null) ? contentType.MediaType : "");

            string userId = User.Identity.GetUserId();

            NameValueCollection pairs = null;

            // Form data is tried first, and JSON only when the content type is exactly
            // application/json. Any other type leaves pairs null.
            if (request.Content.IsFormData())
            {
                pairs = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                pairs = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            string name = WebApiHelper.GetValuesFromNvc(pairs, "Name").FirstOrDefault();
            string fileType = WebApiHelper.GetValuesFromNvc(pairs, "Type").FirstOrDefault();

            // An id that is not a GUID becomes null, so it fails the required check below and gets
            // 400.
            Guid guid;
            if (Guid.TryParse(id, out guid))
            {
                id = guid.ToString();
            }
            else
            {
                id = null;
            }

            List<String> errors = new List<string>();
            bool doEdit = true;
            if (id == null)
            {
                errors.Add("Id is required");
                doEdit = false;
            }

            if (doEdit)
            {
                using (var db = new EFContext.Application.ApplicationDbContext())
                {
                    // A missing record is not an error, and the action still returns 200. When the
                    // body lacks Name or Type, the stored value is replaced with null.
                    AdvProcSettingFile settingFile = db.AdvProcSettingFiles.Where(a => a.Id == id).FirstOrDefault();
                    if(settingFile != null)
                    {
                        // Name is saved only when it differs, but Type is always assigned, and the
                        // second SaveChanges commits it either way.
                        if (settingFile.Name != name)
                        {
                            settingFile.Name = name;
                            db.SaveChanges();
                        }
                        settingFile.Type = fileType;
                        db.SaveChanges();
                    }
                }
                retVal = new HttpResponseMessage(HttpStatusCode.OK);
                retVal.Content = new StringContent("NonProcFile edit successful", Encoding.UTF8);
            }
            else
            {
                retVal = WebApiHelper.RedirectBadRequestInvalidInput(request, errors);
                return retVal;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes the records named by the Id values in a form or JSON body, for Admin and
        /// SubAdmin. For each id, the database rows go first and then the id's folder under
        /// DataDir/AdvProcSetting.
        /// </summary>
        [HttpDelete]
        [Route("")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteAdvProcSettingFiles(HttpRequestMessage request)
        {
            HttpResponseMessage retVal = null;

            retVal = WebApiHelper.RedirectAnonymousUsers(User);
            if (retVal != null)
            {
                return retVal;
            }

            retVal = WebApiHelper.RedirectNullContent(request);
            if (retVal != null)
            {
                return retVal;
            }

            retVal = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (retVal != null)
            {
                return retVal;
            }

            var contentType = request.Content.Headers.ContentType;
            string mediaType = ((contentType != null && contentType.MediaType != null) ? contentType.MediaType : "");

            NameValueCollection pairs = null;

            if (request.Content.IsFormData())
            {
                pairs = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                pairs = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Ids that are not GUIDs become null and are skipped later without error. They still
            // count toward idCount, so a body holding only bad ids still gets 200.
            string[] ids = WebApiHelper.GetValuesFromNvc(pairs, "Id");
            int idCount = ids.Count();
            for (int i = 0; i < idCount; i++)
            {
                Guid guid;
                if (Guid.TryParse(ids[i], out guid))
                {
                    ids[i] = guid.ToString();
                }
                else
                {
                    ids[i] = null;
                }
            }

            string id = User.Identity.GetUserId();
            string dataDir = ConfigurationManager.AppSettings["DataDir"];

            string setttingDir = Path.Combine(dataDir, "AdvProcSetting");

            int deletedFilesCount = 0;
            // Only an empty Id list gets 400.
            if (idCount > 0)
            {
                using (var db = new EFContext.Application.ApplicationDbContext())
                {
                    for (int i = 0; i < idCount; i++)
                    {
                        string currentAdvProcSettingFileId = ids[i];

                        if (currentAdvProcSettingFileId != null)
                        {
                            bool userHasPermissionToDelete = true;

                            // The folder permission check applies only to users in neither role.
                            // Such a user needs ReadWriteManage or higher on the item's folder;
                            // otherwise the id is skipped silently.
                            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin"))
                            {
                                // Get the folder that this file is in
                                // see what the permissions on the folder are for this user

                                string folderId = FolderHelper.GetItemFolderId(db, currentAdvProcSettingFileId);
                                FolderHelper.FolderPermissionLevel permission = FolderHelper.GetFolderUserPermission(db, folderId, id, false);
                                if (permission < FolderHelper.FolderPermissionLevel.ReadWriteManage)
                                {
                                    userHasPermissionToDelete = false;
                                }
                            }

                            if (userHasPermissionToDelete)
                            {
                                // Rows are removed and saved before the folder is touched. A
                                // failed folder delete therefore leaves the row gone while the
                                // files remain on disk.
                                var advProcSettingFile = db.AdvProcSettingFiles.Where(a => a.Id == currentAdvProcSettingFileId).ToArray();

                                if (advProcSettingFile.Count() > 0)
                                {
                                    db.AdvProcSettingFiles.RemoveRange(advProcSettingFile);
                                    advProcSettingFile = null;
                                    db.SaveChanges();
                                }

                                // The folder is deleted even when no row matched, so a folder left
                                // behind for that id is still removed.
                                var folderPath = Path.Combine(setttingDir, ids[i]);
                                if (Directory.Exists(folderPath))
                                {
                                    // The first file's path is captured before the deletion, for
                                    // the delete event log.
                                    var fileInFolder = Directory.GetFiles(folderPath).FirstOrDefault();

                                    try
                                    {
                                        Directory.Delete(folderPath, true);
                                        UsageLogHelper.RecordModelDeleteEvent(User.Identity.GetUserId(), ids[i], fileInFolder);
                                    }
                                    catch (Exception ex)
                                    {
                                        string failInfo = ExceptionUtility.WriteExceptionToString(ex, includeStackTrace: true);
                                        string actionInfo = string.Format("id={0} {1}", ids[i], failInfo);

                                        UsageLogHelper.AddUsageLogEntry("AdvProcSettingDelete", "DeleteFailed", true, 3, userId: User.Identity.GetUserId(), actionInfo);

                                        // The first failed folder delete stops the loop with 500.
                                        // Ids handled before it stay deleted, and later ids are
                                        // not processed.
                                        retVal = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                        retVal.Content = new StringContent("AdvProcSetting deletion failed", Encoding.UTF8);

                                        return retVal;
                                    }
                                }
                            }
                        }
                    }
                }

                // 200 is returned whether or not any id matched a record or a folder.
                retVal = new HttpResponseMessage(HttpStatusCode.OK);
                retVal.Content = new StringContent("AdvProcSetting deletion successful", Encoding.UTF8);
            }
            else
            {
                retVal = WebApiHelper.RedirectBadRequestInvalidInput(request, "Deleted 0 AdvProcSettings");
            }

            return retVal;
        }
    }
}
