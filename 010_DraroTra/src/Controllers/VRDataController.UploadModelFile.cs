/*
 * Accepts a multipart upload of one model or CAD source file, sent whole or as resumable chunks,
 * and either submits it for conversion or records it directly as a model. Role checks come first;
 * the body is then streamed to disk, named side parts are split from the single main file, and
 * form fields become a process name, an options string and a target folder. A chunk that does not
 * complete its file ends the request early; a completing chunk triggers reassembly into a new
 * input directory. The file is format-checked, sent to the local or an external conversion server,
 * filed into a folder and reported through one JSON table schema.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.IO.Compression;
using System.Security.Principal;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.Controllers
{
	public partial class VRDataController : ApiController
	{
        /// <summary>
        /// Runs the whole upload pipeline in one pass and returns early at each failed check. Most
        /// error replies carry one JSON row with only errorMsg set; the "multiple files" reply is
        /// plain text. On success the JSON table holds one row describing the stored file and the
        /// conversion job, a row for a chunk still waiting for the rest of its file, or no row when
        /// the file has vanished or reassembly did not succeed. Exceptions not handled inside
        /// become a 500 reply in the two catch blocks at the end.
        /// </summary>
        public async Task<HttpResponseMessage> UploadModelFile(HttpRequestMessage request)
		{
			// This list is never filled or read; each reply is built directly from the table
			// below.
			var result = new List<HttpResponseMessage>();

            // Every reply body is this table serialized to JSON, so success rows, pending-chunk
            // rows and error rows share one set of columns. Error rows set only errorMsg and leave
            // the other columns empty, which lets clients read errorMsg first and then look for
            // id, jobId and modelId.
            DataTable dt = new DataTable("files");
            dt.Columns.Add("id", typeof(string));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("size", typeof(long));
            dt.Columns.Add("jobId", typeof(int));
            dt.Columns.Add("modelId", typeof(string));
            dt.Columns.Add("errorMsg", typeof(string));
            dt.Columns.Add("infoMsg", typeof(string));

			// The helper gives back a ready response when the request has to be answered at once
			// and null otherwise, so a non-null value ends the call before any content is read.
			var rdir = DraroTra.Logic.WebApiHelper.RedirectNullContent(request);
			if (rdir != null) return rdir;

			// Multipart parsing further down needs a multipart body; anything else is answered
			// with 415 and a plain-text message rather than the JSON table.
			if (!request.Content.IsMimeMultipartContent())
			{
				var response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
				response.Content = new StringContent("MimeType must be multipart/form-data");
				return response;
			}

			// A non-null result from this helper means the caller is not signed in. The reply is a
			// 403 with a JSON error row, and the rejection is written to the usage log.
			var redir2 = DraroTra.Logic.WebApiHelper.RedirectAnonymousUsers(User);
			if (redir2 != null)
			{
                DataRow r = dt.NewRow();
                r["errorMsg"] = "You are not logged in. Please log in with an account with sufficient privileges.";
                dt.Rows.Add(r);

                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "Forbidden", true, 1, User.Identity.GetUserId(), "Upload by anonymous user rejected.");

                string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                var response2 = new HttpResponseMessage(HttpStatusCode.Forbidden);
                response2.Content = new StringContent(json2, Encoding.UTF8);
				return response2;
			}

			// Uploading needs one of three roles: Admin, CadFileUploader or SubAdmin. Other
			// signed-in users are logged twice, once as Denied and once as Forbidden, and receive
			// a 403 JSON reply that includes their user name.
			if (!User.IsInRole("Admin") && !User.IsInRole("CadFileUploader") && !User.IsInRole("SubAdmin"))
			{
				string s = string.Format("User does not have permission to upload files.");
				DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "Denied", true, 1, User.Identity.GetUserId(), s);

                DataRow r = dt.NewRow();
                r["errorMsg"] = "Your account '" + User.Identity.GetUserName() + "' is not permitted to upload files. Please log in with an account with sufficient privileges";
                dt.Rows.Add(r);

                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "Forbidden", true, 1, User.Identity.GetUserId(), "Upload rejected due to lack of required role.");

                string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
				var response2 = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response2.Content = new StringContent(json2, Encoding.UTF8);
				return response2;
			}

            try
            {
                // Base address passed on to the conversion service. A configured value in
                // Global.ServerUrlForTpm wins; otherwise it is the scheme, host and port of this
                // request followed by the application's root path from VirtualPathUtility, which
                // ends with a slash.
                string serverUrl = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                string instDir = ConfigurationManager.AppSettings["InstDir"];
                string dataDir = ConfigurationManager.AppSettings["DataDir"];

                // InputData holds one GUID-named directory per upload, and the overwrite path
                // below looks up earlier inputs there by the same GUID. VRData is where .bin files
                // and placeholder sources are copied under their output model GUID.
                string savePathName = Path.Combine(dataDir, "InputData");
                if (!Directory.Exists(savePathName))
                {
                    Directory.CreateDirectory(savePathName);
                }

                string subSaveDirName = Path.Combine(dataDir, "VRData");
                if (!Directory.Exists(subSaveDirName))
                {
                    Directory.CreateDirectory(subSaveDirName);
                }

                if (!Directory.Exists(savePathName))
                {
                    Directory.CreateDirectory(savePathName);
                }

                // A request is handled as one chunk of a larger file only when its Content-Range
                // header carries both a byte range and a total length. A header with only one of
                // the two, or no header, sends the request down the single-shot path.
                bool isResumableChunkedUpload = false;
                System.Net.Http.Headers.ContentRangeHeaderValue contentRange = request.Content.Headers.ContentRange;
                if (contentRange != null)
                {
                    if (contentRange.HasRange && contentRange.HasLength)
                    {
                        isResumableChunkedUpload = true;
                    }
                }

                string uploadGuid = null;
                string filePath = null;
                MultipartFormDataStreamProvider provider = null;
                // Single-shot path: the file is written straight into a new InputData directory
                // whose name becomes the upload id.
                if (!isResumableChunkedUpload)
                {
                    string tmpGuid = null;
                    string tmpFilePath = null;
                    bool dirExists = false;
                    // Draws GUIDs until one names a directory that does not yet exist, so each
                    // upload gets its own folder and never writes into an earlier upload's files.
                    do
                    {
                        tmpGuid = Guid.NewGuid().ToString();
                        tmpFilePath = Path.Combine(savePathName, tmpGuid);
                        dirExists = Directory.Exists(tmpFilePath);
                    } while (dirExists);

                    Directory.CreateDirectory(tmpFilePath);
                    // The custom provider writes every multipart file part into the new directory;
                    // FileData then lists those saved parts and FormData holds the plain form
                    // fields.
                    provider = new CustomMultipartFormDataStreamProvider(tmpFilePath);

                    Task readTask = request.Content.ReadAsMultipartAsync(provider);
                    await readTask;

                    // On a faulted or cancelled read, the failure is logged along with the first
                    // saved part's name, or an empty string when no part was saved, and the reply
                    // is a 500 JSON error.
                    if (readTask.IsFaulted || readTask.IsCanceled)
                    {
                        string s = string.Format("Faulted = {0}, Canceled = {1}", readTask.IsFaulted, readTask.IsCanceled);
                        DraroTra.Logic.ExceptionUtility.LogExceptionToFile(readTask.Exception, "upload fault/cancel");

                        DraroTra.Logic.UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(), tmpGuid, provider.FileData.Count > 0 ? provider.FileData[0].LocalFileName : "");

                        //clean up failed attempt
                        try
                        {
                            // Directory.Delete without the recursive flag only removes an empty
                            // directory; any exception, including the one thrown for a non-empty
                            // directory, is swallowed so the error reply is still sent.
                            Directory.Delete(tmpFilePath);
                        }
                        catch (Exception)
                        {
                        }

                        DataRow r = dt.NewRow();
                        r["errorMsg"] = "Exception or cancelation during upload.";
                        dt.Rows.Add(r);

                        string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                        var response2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response2.Content = new StringContent(json2, Encoding.UTF8);
                        return response2;
                    }

                    // The upload id is set only on this path. For chunks it stays null until
                    // reassembly succeeds, and the submission block further down needs it to be
                    // non-null.
                    uploadGuid = tmpGuid;
                }
                else
                {
                    // Chunks are staged in PartialUploads using the standard provider, so each
                    // part gets a generated file name there. That name later becomes the chunk's
                    // database id.
                    string partialUploadDir = Path.Combine(dataDir, "PartialUploads");
                    if (!Directory.Exists(partialUploadDir))
                    {
                        Directory.CreateDirectory(partialUploadDir);
                    }

                    provider = new MultipartFormDataStreamProvider(partialUploadDir);

                    Task readTask = request.Content.ReadAsMultipartAsync(provider);
                    await readTask;

                    if (readTask.IsFaulted || readTask.IsCanceled)
                    {
                        string s = string.Format("Faulted = {0}, Canceled = {1}", readTask.IsFaulted, readTask.IsCanceled);
                        DraroTra.Logic.ExceptionUtility.LogExceptionToFile(readTask.Exception, "upload fault/cancel");

                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaveFailed", true, 2, User.Identity.GetUserId(), string.Format("Chunk of file uploaded by {0} failed to upload.", User.Identity.GetUserName()));

                        // Deletes each part that had already reached disk before the read failed,
                        // ignoring any error, so a failed chunk leaves no staged file behind.
                        foreach (var fileData in provider.FileData)
                        {
                            try
                            {
                                File.Delete(fileData.LocalFileName);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        DataRow r = dt.NewRow();
                        r["errorMsg"] = "Exception or cancelation during upload.";
                        dt.Rows.Add(r);

                        string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                        var response2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response2.Content = new StringContent(json2, Encoding.UTF8);
                        return response2;
                    }
                }
                
                // A body containing form fields but no file part is rejected with 400 before any
                // form field is looked at.
                if (provider.FileData.Count <= 0)
                {
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "InvalidRequest", true, 2, User.Identity.GetUserId(), "Request contained no files, this is not supported.");

                    DataRow r = dt.NewRow();
                    r["errorMsg"] = "Expecting one file per request.";
                    dt.Rows.Add(r);
                    string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                    var response2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response2.Content = new StringContent(json2, Encoding.UTF8);
                    return response2;
                }

                // Parts whose Content-Disposition name, with quotes, apostrophes and spaces
                // trimmed, equals SliceFile in any letter case are side files rather than the
                // model. Their paths are kept for later copying and the parts are taken out of
                // FileData. This pass runs only when more than one part is present, so a lone part
                // is always treated as the model whatever its name.
                List<string> sliceFiles = new List<string>();
                if (provider.FileData.Count > 1)
                {
                    // Iterate through can remove any other files they don't like
                    List<int> dirsToDel = new List<int>();
                    for (int i = 0; i < provider.FileData.Count(); i++)
                    {
                        if (!string.IsNullOrWhiteSpace(provider.FileData[i].Headers.ContentDisposition.Name)
                            && string.Compare(provider.FileData[i].Headers.ContentDisposition.Name.Trim(new[] { '\"', '\'', ' '}), "SliceFile", true) == 0)
                        {
                            sliceFiles.Add(provider.FileData[i].LocalFileName);
                            dirsToDel.Add(i);
                        }
                    }

                    // Indices are gathered in ascending order and removed in descending order, so
                    // each removal leaves the earlier indices valid. For SliceFile parts at
                    // indices 0 and 2, index 2 is removed first and then index 0.
                    dirsToDel.Reverse();
                    foreach (int i in dirsToDel)
                    {
                        provider.FileData.RemoveAt(i);
                    }
                    
                }

                // Same separation for parts named CommandFile. It runs on what the slice pass left
                // and again only while more than one part remains, so one model part is never
                // taken out here.
                List<string> commandFiles = new List<string>();
                if (provider.FileData.Count > 1)
                {
                    // Iterate through can remove any other files they don't like
                    List<int> dirsToDel = new List<int>();
                    for (int i = 0; i < provider.FileData.Count(); i++)
                    {
                        if (!string.IsNullOrWhiteSpace(provider.FileData[i].Headers.ContentDisposition.Name)
                            && string.Compare(provider.FileData[i].Headers.ContentDisposition.Name.Trim(new[] { '\"', '\'', ' ' }), "CommandFile", true) == 0)
                        {
                            commandFiles.Add(provider.FileData[i].LocalFileName);
                            dirsToDel.Add(i);
                        }
                    }

                    dirsToDel.Reverse();
                    foreach (int i in dirsToDel)
                    {
                        provider.FileData.RemoveAt(i);
                    }

                }

                // Same separation for parts named IcemMaterialDbFile. These are reported later
                // when an ICEM session needs a material database and are copied in as
                // database.icem.
                List<string> icemMaterialDbFile = new List<string>();
                if (provider.FileData.Count > 1)
                {
                    // Iterate through can remove any other files they don't like
                    List<int> dirsToDel = new List<int>();
                    for (int i = 0; i < provider.FileData.Count(); i++)
                    {
                        if (!string.IsNullOrWhiteSpace(provider.FileData[i].Headers.ContentDisposition.Name)
                            && string.Compare(provider.FileData[i].Headers.ContentDisposition.Name.Trim(new[] { '\"', '\'', ' ' }), "IcemMaterialDbFile", true) == 0)
                        {
                            icemMaterialDbFile.Add(provider.FileData[i].LocalFileName);
                            dirsToDel.Add(i);
                        }
                    }

                    dirsToDel.Reverse();
                    foreach (int i in dirsToDel)
                    {
                        provider.FileData.RemoveAt(i);
                    }

                }

                // After the three passes exactly one model part must remain. With two or more,
                // every remaining part file is deleted and a plain-text 400 is returned; the side
                // files already split off are left where they are.
                if (provider.FileData.Count > 1)
                {
                    // More than one source file was provided. Delete all
                    for (int i = 0; i < provider.FileData.Count; i++)
                    {
                        try
                        {
                            File.Delete(provider.FileData[i].LocalFileName);
                        }
                        catch
                        {
                        }
                    }

                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "InvalidRequest", true, 2, User.Identity.GetUserId(), "Multiple files contained within request, this is not supported.");
                    var response2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response2.Content = new StringContent("Expecting one file per request", Encoding.UTF8);
                    return response2;
                }
                else if (provider.FileData.Count == 1 && new FileInfo(provider.FileData[0].LocalFileName).Length == 0)
                {
                    // 0kb file upload
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "InvalidRequest", true, 2, User.Identity.GetUserId(), "Uploaded file is 0kb, assumed to be invalid.");

                    // A zero-byte model part is rejected with a JSON 400. The saved empty file is
                    // left on disk.
                    var dr = dt.NewRow();
                    dr["errorMsg"] = "Expecting a non-empty file in request.";
                    dt.Rows.Add(dr);
                    string s = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                    var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent(s, Encoding.UTF8);
                    return response;
                }

                // For a chunked request this path points at the staged chunk in PartialUploads,
                // not at a complete file; filePath is moved to the reassembled file further down
                // once all chunks are present.
                string strFilePath = provider.FileData[0].LocalFileName;

                filePath = strFilePath;

                NameValueCollection nvc = provider.FormData;
                {
                    // UploadFolder chooses how the result is filed: User, Project or Common,
                    // matched in any letter case, or Self. Any other value, including a missing
                    // one, is logged and treated as Self below.
                    string uploadFolder = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadFolder").FirstOrDefault();


                    string targetUser = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadToUser").FirstOrDefault();
                    if (targetUser == null)
                    {
                        // When the API field names are missing, the WebForms control names of the
                        // upload page are read, so both that page and direct API clients can name
                        // the target user and project.
                        targetUser = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ctl00$MainContent$UserDropdownList").FirstOrDefault();
                    }

                    string targetProject = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "UploadToProject").FirstOrDefault();
                    if (targetProject == null)
                    {
                        targetProject = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ctl00$MainContent$ProjectDropdownList").FirstOrDefault();
                    }

                    string subFolderGuid = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "SubFolderId").FirstOrDefault();
                    string newSubFolderName = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "NewChildSubFolderName").FirstOrDefault();
                    {
                        // Folder detection
                        Guid newSubFolderId;
                        // Only a parseable GUID is kept, rewritten in the standard lowercase
                        // hyphenated form, so a braced or uppercase id from the form matches
                        // stored ids; anything else becomes null and no parent subfolder is used.
                        if (Guid.TryParse(subFolderGuid, out newSubFolderId))
                        {
                            subFolderGuid = newSubFolderId.ToString();
                        }
                        else
                        {
                            subFolderGuid = null;
                        }
                    }

                    // This flag is never changed and is passed as false to both submission
                    // helpers.
                    bool bVarientConv = false;
                    string process = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "Process").FirstOrDefault();
                    string config = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "Config").FirstOrDefault();
                    string sUseCustom = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "UseCustomOptions").FirstOrDefault();
                    bool useCustomOptions = false;
                    // Both true/false text and the HTML checkbox value "on" turn the flag on. For
                    // example "on" fails bool.TryParse and gives false, then the second check sets
                    // it to true; "True" parses directly; a missing field stays false.
                    if (!bool.TryParse(sUseCustom, out useCustomOptions))
                    {
                        useCustomOptions = false;
                    }
                    if (sUseCustom != null && sUseCustom.ToLower() == "on")
                    {
                        useCustomOptions = true;
                    }

                    string options = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "Options").FirstOrDefault();
                    // All AdditionalOutput values are kept as an array, because a form may tick
                    // several outputs; the checks below test it with Contains, which matches exact
                    // case only.
                    string[] outputs = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutput");
                    string liveStartTime = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "StartTime").FirstOrDefault();
                    string outputPath = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "OutputPath").FirstOrDefault();
                    string libComponent = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "LIB_COMPONENT").FirstOrDefault();
                    string binContentsString = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "BIN_CONTENTS").FirstOrDefault();
                    string useMaterialMappingString = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "UseMaterialMapping").FirstOrDefault();
                    bool useMaterialMapping = false;
                    if (!bool.TryParse(useMaterialMappingString, out useMaterialMapping))
                    {
                        useMaterialMapping = false;
                    }
                    // Same parsing as UseCustomOptions: true/false text or the checkbox value "on"
                    // enables material mapping, which is appended to the options further down.
                    if (useMaterialMappingString != null && useMaterialMappingString.ToLower() == "on")
                    {
                        useMaterialMapping = true;
                    }

                    if (liveStartTime != null)
                    {
                        // Strips the six-character text made of a backslash and "u200e" before
                        // parsing. The cleaned StartTime string is also stored as the chunk's
                        // UploadInstanceId.
                        liveStartTime = liveStartTime.Replace("\\u200e", string.Empty);
                    }
                    DateTime liveStartDateTime;
                    DateTime.TryParse(liveStartTime, out liveStartDateTime);

                    // ExternalModelId and ServerUrl are only passed on to SetPropertiesForModel; a
                    // non-null ExternalModelId also triggers the notification email after a local
                    // submission.
                    string externalModelId = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ExternalModelId").FirstOrDefault();
                    string formServerUrl = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ServerUrl").FirstOrDefault();
                    string processOnExternalServerUrl = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ProcessOnExternalServerUrl").FirstOrDefault();

                    DateTime? shouldStartAfter = null;
                    bool shouldStartAfter_checked = false;
                    // A scheduled start is applied only when TpmStartDelay parses as true. The
                    // single & makes both TryParse calls run before the test, and both must
                    // succeed or the start stays null.
                    bool.TryParse(DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "TpmStartDelay").FirstOrDefault(), out shouldStartAfter_checked);
                    if (shouldStartAfter_checked)
                    {
                        string ssaTime = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "TpmStartTime").FirstOrDefault();
                        string ssaDate = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "TpmStartDate").FirstOrDefault();
                        if (ssaTime != null)
                        {
                            ssaTime = ssaTime.Replace("\\u200e", string.Empty);
                        }
                        if (ssaDate != null)
                        {
                            ssaDate = ssaDate.Replace("\\u200e", string.Empty);
                        }
                        DateTime tapTime;
                        DateTime tapDate;
                        bool bTimeParse = DateTime.TryParse(ssaTime, out tapTime);
                        if (DateTime.TryParse(ssaDate, out tapDate) & bTimeParse)
                        {
                            // Takes the calendar day from the date field and the hour and minute
                            // from the time field, with seconds zeroed. A time of 14:37:52 and any
                            // parsed date give 14:37:00 on that date.
                            shouldStartAfter = new DateTime(tapDate.Year, tapDate.Month, tapDate.Day, tapTime.Hour, tapTime.Minute, 0);
                        }
                    }

                    string overwriteModelId = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "OverwriteModelId").FirstOrDefault();
                    string overwriteString = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "Overwrite").FirstOrDefault();
                    bool wantOverwrite = false;
                    // Overwrite must be the text true or false; any other value leaves it false.
                    // ReuseSettings is read only when Overwrite is true, so it never takes effect
                    // on a new model.
                    bool.TryParse(overwriteString, out wantOverwrite);

                    string reuseSettingsString = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ReuseSettings").FirstOrDefault();
                    bool wantReuseSettings = false;
                    if (wantOverwrite)
                    {
                        bool.TryParse(reuseSettingsString, out wantReuseSettings);
                    }

                    // When true, the CreateGltfFromSource flag is added to the options once, just
                    // before submission, even when reused settings replace the options.
                    bool createGltfFromSource_checked = false;
                    bool.TryParse(DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "CreateGltfFromSource").FirstOrDefault(), out createGltfFromSource_checked);

                    // No permission
                    if (!string.IsNullOrWhiteSpace(libComponent) && !User.IsInRole("LibraryUploader") && !User.IsInRole("Admin"))
                    {
                        // A library component tag is kept only for users in LibraryUploader or
                        // Admin; for everyone else it is silently cleared and the upload carries
                        // on without it.
                        libComponent = null;
                    }

                    // Despite its name, this string gathers server-side options: the
                    // EmailNotification entry and the ARR scene graph mode. It is passed to the
                    // submission helpers in that role, and a reused log entry's ServerOptions
                    // replaces it.
                    string notificationEmail = null;

                    // Stays empty when settings are reused; otherwise filled from the form. It is
                    // passed on to SetPropertiesForModel.
                    List<KeyValuePair<String, String>> rendererRecommendations = new List<KeyValuePair<string, string>>();

                    // Set only when ARR output is requested: ARR_Only with source-data
                    // passthrough, ARR_Non_Opt without it. Otherwise null is passed on.
                    string artSceneGraphMode = null;

                    // Gathers notes on how options and names were resolved. The text goes into the
                    // FileSaved log entry and is copied into the infoMsg column of the success
                    // row.
                    StringBuilder infoStrBldr = new StringBuilder();
                    // This block builds the process, options and server options from the form.
                    // When reusing settings it is skipped, and the values come from the model's
                    // latest conversion log entry during submission, or stay as read from the form
                    // if no entry exists.
                    if (!wantReuseSettings)
                    {
                        string emailTxt = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "EmailNotification").FirstOrDefault();
                        if(!string.IsNullOrWhiteSpace(emailTxt))
                        {
                            // The result has the form "EmailNotification <address>"; further
                            // server options are appended with a leading space.
                            notificationEmail = string.Format("EmailNotification {0}", emailTxt);
                        }

                        // Additional outputs that need specifing as options
                        if (outputs.Contains("ARR"))
                        {
                            string arrSceneGraphMode = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:ARR:SceneGraphMode").FirstOrDefault();
                            if (arrSceneGraphMode != null)
                            {
                                if (notificationEmail == null)
                                {
                                    // When no email was given this starts with a space, for
                                    // example " ARR_SceneGraphMode Mode1"; otherwise it is
                                    // appended after the email entry.
                                    notificationEmail = string.Format(" {0} {1}", "ARR_SceneGraphMode", arrSceneGraphMode);
                                }
                                else
                                {
                                    notificationEmail += string.Format(" {0} {1}", "ARR_SceneGraphMode", arrSceneGraphMode);
                                }
                            }
                        }


                        rendererRecommendations = DraroTra.Logic.RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

                        using (ApplicationDbContext dbContext = new ApplicationDbContext())
                        {
                            // Process lookup falls back in steps: the process named in the form,
                            // else the first stored process, else the literal name
                            // DefaultExperience with no stored record, in which case no saved
                            // configuration can be used.
                            DraroTra.EFModels.TpmFileConversion.TpmProcess tp = dbContext.TpmProcesses.Where(a => a.Name == process).FirstOrDefault();
                            if (tp == null)
                            {
                                tp = dbContext.TpmProcesses.FirstOrDefault();
                            }
                            if (tp == null)
                            {
                                process = "DefaultExperience";
                            }
                            else
                            {
                                process = tp.Name;
                            }

                            if (!useCustomOptions)
                            {
                                if (tp != null)
                                {
                                    Guid tempId;
                                    // Config may be a configuration GUID or a configuration name;
                                    // either way only configurations of the chosen process match.
                                    // A GUID is normalised first so its text matches the stored
                                    // id.
                                    if (Guid.TryParse(config, out tempId))
                                    {
                                        string configId = tempId.ToString();
                                        options = dbContext.TpmProcessConfigurations.Where(a => a.Id == configId && a.TpmProcessId == tp.Id).Select(a => a.OptionsString).FirstOrDefault();
                                    }
                                    else
                                    {
                                        options = dbContext.TpmProcessConfigurations.Where(a => a.Name == config && a.TpmProcessId == tp.Id).Select(a => a.OptionsString).FirstOrDefault();
                                    }
                                    if (options != null)
                                    {
                                        infoStrBldr.AppendFormat("Supplied configuration '{0}' for process '{1}' resolved to options string: '{2}'.\r\n", config, tp.Name, options);
                                    }
                                    else
                                    {
                                        // When the named configuration is not found, the first
                                        // configuration of the process is used instead and the
                                        // substitution is written to the info text, so the job
                                        // still gets options.
                                        options = dbContext.TpmProcessConfigurations.Where(a => a.TpmProcessId == tp.Id).Select(a => a.OptionsString).FirstOrDefault();
                                        if (options != null)
                                        {
                                            infoStrBldr.AppendFormat("Supplied configuration '{0}' for process '{1}' wasn't found. Using first or default configuration which resolved to options string: '{2}'.\r\n", config, tp.Name, options);
                                        }
                                        else
                                        {
                                            infoStrBldr.AppendFormat("No configurations were found for process '{0}'. Couldn't resolve an options string from saved configuration.\r\n", tp.Name);
                                        }
                                    }
                                }
                                else
                                {
                                    // No process exists, so the options string is cleared even if
                                    // the form supplied one, since custom options were not
                                    // requested.
                                    options = null;
                                    infoStrBldr.AppendFormat("No configurations were found. Couldn't resolve an options string from saved configuration.\r\n");
                                }
                            }
                            else
                            {
                                // With custom options, the Options form field is passed through as
                                // typed, apart from the additions below.
                                infoStrBldr.AppendFormat("Supplied custom options string: '{0}'.\r\n", options);
                            }
                            // From here the resolved or typed string counts as custom options, so
                            // both submission helpers receive true whenever this block has run.
                            useCustomOptions = true;
                        }

                        string modelName = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "ModelName").FirstOrDefault();
                        if (modelName != null)
                        {
                            string oldModelName = modelName;
                            // Sanitising runs in two steps: characters outside printable ASCII
                            // (codes 32 to 127) become underscores, then the helper makes the
                            // result a valid Windows file name of at most 245 characters. For
                            // example a name "Caf" followed by an accented e becomes "Caf_".
                            const int MAX_NAME_LEN = 245;
                            // Remove any characters that don't show on the keyboard and are therefore hard to recreate for the user.
                            modelName = string.Join("", modelName.Select(a => (32 <= a && a < 128) ? a : '_').ToArray());
                            modelName = DraroTra.Logic.WebApiHelper.MakeValidWindowsFileName(modelName, MAX_NAME_LEN);
                            if (!string.IsNullOrWhiteSpace(modelName))
                            {
                                // The name is quoted so spaces survive inside the options string.
                                // If options was null, concatenation treats null as empty, so the
                                // result starts with a space.
                                options += string.Format(" ModelName \"{0}\"", modelName);
                                // The comparison is case-sensitive, so a change of letter case
                                // alone is also reported as sanitised.
                                if (string.Compare(oldModelName, modelName, false) != 0)
                                {
                                    infoStrBldr.AppendFormat("Supplied model name '{0}' was sanitised to '{1}'.\r\n", oldModelName, modelName);
                                }
                                else
                                {
                                    infoStrBldr.AppendFormat("Supplied model name '{0}'.\r\n", modelName);
                                }
                            }
                        }

                        if (useMaterialMapping)
                        {
                            options += " MaterialMapping True";
                        }

                        // A valid angle replaces any quads_feature_angle already in the options
                        // instead of adding a second one.
                        if (outputs.Contains("FBX_QUADS"))
                        {
                            // Need an angle specified. If not, the defaults apply
                            string quadsFeatureAngle = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:FBX_QUADS:QuadsFeatureAngle").FirstOrDefault();
                            if (quadsFeatureAngle != null)
                            {
                                string newValue = null;
                                // Should be a decimal value between 0 and 180.
                                if (DraroTra.Logic.VRData.IsValueInRange(quadsFeatureAngle, "0", "180", ref newValue))
                                {
                                    // The helper returns the accepted value through newValue, and
                                    // that returned text, not the raw form value, is written into
                                    // the options.
                                    string key = "quads_feature_angle";

                                    // Matches the key, then whitespace, then a value of letters,
                                    // digits and dots, with one space on each side where present.
                                    // For "a quads_feature_angle 30 b" the match is "
                                    // quads_feature_angle 30 ".
                                    Regex rgx = new Regex("(?:^|\\s+?)" + key + "\\s+([a-zA-Z0-9\\.]+)(?:\\s+?|$)");
                                    Match m = rgx.Match(options);

                                    // No existing arg, add new one
                                    if (!m.Success)
                                    {
                                        options += string.Format(" {0} {1}", key, newValue);
                                    }
                                    // Already contains the arg. Swap out the value for the later one.
                                    else if (m.Success)
                                    {
                                        // Replaces every copy of the matched text. In the example
                                        // above the result is "a quads_feature_angle 45 b" for a
                                        // new value of 45, with the spacing kept.
                                        options = options.Replace(m.Value, string.Format(" {0} {1} ", key, newValue));
                                    }
                                }
                            }
                        }

                        if (outputs.Contains("UnityAssetBundle"))
                        {
                            string platform = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:UnityAssetBundle:UnityPlatform").FirstOrDefault();
                            if (platform != null)
                            {
                                // The platform text is appended as sent, without checking it
                                // against a list of values.
                                options += " UABPlatform " + platform;
                            }
                        }

                        if (outputs.Contains("GLTF"))
                        {
                            string exportAsGlb = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:GLTF:ExportAsGlb").FirstOrDefault();
                            // bool.Parse throws on text other than true or false; the general
                            // catch below turns that into a 500 reply with "Upload failed.".
                            if (exportAsGlb != null && bool.Parse(exportAsGlb))
                            {
                                options += " gltf_export_as_glb";
                            }
                        }

                        if (outputs.Contains("ARR"))
                        {
                            options += " FOR_ARR";

                            bool sourceDataPassthrough = false;
                            bool.TryParse(DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:ARR:SourceDataPassthrough").FirstOrDefault(), out sourceDataPassthrough);
                            if (sourceDataPassthrough)
                            {
                                options += " ARR_SourceData_Passthrough";
                            }

                            // The scene graph mode chosen here is stored with the model later,
                            // after processing has been set up.
                            if (sourceDataPassthrough)
                            {
                                artSceneGraphMode = "ARR_Only";
                            }
                            else
                            {
                                artSceneGraphMode = "ARR_Non_Opt";
                            }
                        }

                        if (outputs.Contains("SVG"))
                        {
                            string viewAxis = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:SVG:ViewAxis").FirstOrDefault();
                            // Only X and Y add an option; any other axis value, or none, leaves
                            // the SVG view axis to the defaults.
                            switch (viewAxis)
                            {
                                case "X":
                                    {
                                        options += " SVG_ViewAxis_X";
                                        break;
                                    }
                                case "Y":
                                    {
                                        options += " SVG_ViewAxis_Y";
                                        break;
                                    }
                            }
                        }

                        if (outputs.Contains("JT"))
                        {
                            // Without a JT output license the JT entry is dropped from the outputs
                            // array in any letter case, so no JT output is requested.
                            if (!Global.FlexLicManager.CanProduceJtOutput)
                            {
                                // Remove JT "output" if unsupported
                                outputs = outputs.Where(a => string.Compare(a, "JT", true) != 0).ToArray();
                            }
                            else
                            {
                                string structureOutputType = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:JT:StructureOutputType").FirstOrDefault();
                                if (structureOutputType != null)
                                {
                                    // Only these three structure output types and, below, the
                                    // three structure options are passed on; other values are
                                    // ignored.
                                    if (structureOutputType == "PLMXML" || structureOutputType == "PLMXMLJT" || structureOutputType == "STEPBOM")
                                    {
                                        options += " JT_StructureOutputType " + structureOutputType;
                                    }
                                }

                                string structureOption = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "AdditionalOutputSettings:JT:StructureOption").FirstOrDefault();
                                if (structureOption != null)
                                {
                                    if (structureOption == "MONOLITHIC" || structureOption == "PER_PART" || structureOption == "FULL_SHATTER")
                                    {
                                        options += " JT_StructureOption " + structureOption;
                                    }
                                }
                            }
                        }

                        // Shrink wrap Axis rotation
                        if (options != null && options.Contains("ShrinkWrap"))
                        {
                            // Default renderer recommendation named "Axis Rotation" supplies the
                            // shrink-wrap rotation; it is only added when ShrinkWrap occurs
                            // anywhere in the options text.
                            using (ApplicationDbContext dbContext = new DraroTra.EFContext.Application.ApplicationDbContext())
                            {
                                DefaultRendererRecommendation sw_defaultRot1 = dbContext.DefaultRendererRecommendations.Where(a => a.Name.Equals("Axis Rotation")).FirstOrDefault();
                                if (sw_defaultRot1 != null)
                                {
                                    options += " swAxisRotation " + sw_defaultRot1.Value;
                                }
                            }
                        }

                        // Translucent grouping Axis rotation
                        using (ApplicationDbContext dbContext = new DraroTra.EFContext.Application.ApplicationDbContext())
                        {
                            // Unlike the shrink-wrap rotation, the translucent grouping rotation
                            // is added for every new upload whenever the "Axis Rotation" default
                            // exists.
                            DefaultRendererRecommendation tg_defaultRot1 = dbContext.DefaultRendererRecommendations.Where(a => a.Name.Equals("Axis Rotation")).FirstOrDefault();
                            if (tg_defaultRot1 != null)
                            {
                                options += " tgAxisRotation " + tg_defaultRot1.Value;
                            }
                        }
                    }

                    DraroTra.Models.ApplicationUser targetUserAccount = null;
                    // Case-insensitive match, so "user" is accepted. A null UploadFolder matches
                    // none of these branches and ends up as Self.
                    if (string.Compare(uploadFolder, "User", true) == 0)
                    {
                        // The target must be an existing account found by id; otherwise the saved
                        // file is deleted and a 404 JSON error names the id that was sent.
                        IQueryable<DraroTra.Models.ApplicationUser> users = request.GetOwinContext().GetUserManager<ApplicationUserManager>().Users;
                        targetUserAccount = users.FirstOrDefault(a => a.Id == targetUser);

                        if (targetUserAccount == null)
                        {
                            // File can't be assigned to a valid user. Get rid of it and return error
                            try
                            {
                                File.Delete(strFilePath);
                            }
                            catch
                            {
                            }

                            DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "InvalidUser", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but couldn't find user with the supplied id \"{2}\". Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid, User.Identity.GetUserName()));

                            DataRow r = dt.NewRow();
                            r["errorMsg"] = string.Format("No user found with id: \"{0}\", files not uploaded.", targetUser);
                            dt.Rows.Add(r);

                            string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                            var response2 = new HttpResponseMessage(HttpStatusCode.NotFound);
                            response2.Content = new StringContent(json2, Encoding.UTF8);
                            return response2;
                        }
                        else
                        {
                            string userName = targetUserAccount.UserName;
                        }
                    }
                    else if (string.Compare(uploadFolder, "Project", true) == 0)
                    {
                        bool isProject = false;
                        bool user_hasPermission = false;
                        using (ApplicationDbContext dbContext = new ApplicationDbContext())
                        {
                            // Two checks: the id must name a project folder, and the caller needs
                            // Admin or SubAdmin, or at least ReadWrite on that folder. Comparing
                            // with >= depends on the order of the permission enum.
                            isProject = DraroTra.Logic.FolderHelper.IsProjectFolder(dbContext, targetProject);
                            if (isProject)
                            {
                                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                                {
                                    user_hasPermission = true;
                                }
                                else
                                {
                                    user_hasPermission = DraroTra.Logic.FolderHelper.GetFolderUserPermission(dbContext, targetProject, User.Identity.GetUserId(), false) >= Logic.FolderHelper.FolderPermissionLevel.ReadWrite;
                                }
                            }
                        }

                        // A missing project gives 404 and a lack of write access gives 403; in
                        // both cases the saved file is deleted first.
                        if (!isProject)
                        {
                            // File can't be assigned to a valid project. Get rid of it and return error
                            try
                            {
                                File.Delete(strFilePath);
                            }
                            catch
                            {
                            }

                            DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "ProjectNotFound", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but the project \"{2}\" was not found. Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid, targetProject));

                            DataRow r = dt.NewRow();
                            r["errorMsg"] = string.Format("No project found with id: \"{0}\", file not uploaded.", targetProject);
                            dt.Rows.Add(r);

                            string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                            var response2 = new HttpResponseMessage(HttpStatusCode.NotFound);
                            response2.Content = new StringContent(json2, Encoding.UTF8);
                            return response2;
                        }
                        else if (!user_hasPermission)
                        {
                            // File can't be assigned to a project the user doesnt have write access to. Get rid of it and return error
                            try
                            {
                                File.Delete(strFilePath);
                            }
                            catch
                            {
                            }

                            DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "ProjectPermissionDenied", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but the user \"{2}\" does not have permission to write to the project \"{3}\". Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid, User.Identity.GetUserName(), targetProject));

                            DataRow r = dt.NewRow();
                            r["errorMsg"] = "No permission to write to project, file not uploaded.";
                            dt.Rows.Add(r);

                            string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                            var response2 = new HttpResponseMessage(HttpStatusCode.Forbidden);
                            response2.Content = new StringContent(json2, Encoding.UTF8);
                            return response2;
                        }
                    }
                    else if (string.Compare(uploadFolder, "Common", true) == 0)
                    {
                        // Only Admin or SubAdmin may file into the common folder, and the
                        // DisableUseOfCommonFolder setting set to true blocks it for everyone,
                        // admins included.
                        bool userIsAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
                        bool DisableUseOfCommonFolder = false;
                        bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out DisableUseOfCommonFolder);
                        if (DisableUseOfCommonFolder)
                        {
                            userIsAdmin = false;
                        }

                        if (!userIsAdmin)
                        {
                            // File can't be assigned to the common folder. Get rid of it and return error
                            try
                            {
                                File.Delete(strFilePath);
                            }
                            catch
                            {
                            }

                            DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "ProjectPermissionDenied", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but the user \"{2}\" does not have permission to write to common folder. Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid, User.Identity.GetUserName()));

                            DataRow r = dt.NewRow();
                            r["errorMsg"] = "No permission to write to common folder, file not uploaded.";
                            dt.Rows.Add(r);

                            string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                            var response2 = new HttpResponseMessage(HttpStatusCode.Forbidden);
                            response2.Content = new StringContent(json2, Encoding.UTF8);
                            return response2;
                        }
                    }
                    else if (uploadFolder == "Self" || uploadFolder == "Common")
                    {
                        // Don't treat uploadToUser as a 'User' as we aren't assigning the output to them.
                    }
                    else
                    {
                        // Unknown folder values are logged as an invalid argument and replaced
                        // with Self instead of failing the upload.
                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("Upload", "InvalidArg", true, 1, User.Identity.GetUserId(), string.Format("Unexpected value '{0}' received in 'UploadFolder' field. Using 'Self'. Project or User Ids should be sent via 'UploadToProject' or 'UploadToUser' fields with 'UploadFolder' set as 'Project' or 'User' respectively.", uploadFolder));
                        uploadFolder = "Self";
                    }

                    // Record that the chunk was received, and then potentially return an intermediate success result
                    if (isResumableChunkedUpload)
                    {
                        // The request's Content-Range gives the defaults: total length, first byte
                        // and last byte, each -1 when absent. For "bytes 0-1048575/5000000" these
                        // are 5000000, 0 and 1048575.
                        long fileContentLength = request.Content.Headers.ContentRange.Length != null ? request.Content.Headers.ContentRange.Length.Value : -1;
                        long fileChunkIdx = request.Content.Headers.ContentRange.From != null ? request.Content.Headers.ContentRange.From.Value : -1;
                        long fileChunkIdy = request.Content.Headers.ContentRange.To != null ? request.Content.Headers.ContentRange.To.Value : -1;
                        MultipartFileData chunkData = provider.FileData[0];
                        // A Content-Range header on the file part itself, when present, replaces
                        // the request-level values, so a client can describe the chunk on either
                        // the request or the part.
                        long fileSize = chunkData.Headers.ContentRange == null ? fileContentLength : (chunkData.Headers.ContentRange.Length != null ? chunkData.Headers.ContentRange.Length.Value : -1);
                        long fileChunkIdx2 = chunkData.Headers.ContentRange == null ? fileChunkIdx : (chunkData.Headers.ContentRange.From != null ? chunkData.Headers.ContentRange.From.Value : -1);
                        long fileChunkIdy2 = chunkData.Headers.ContentRange == null ? fileChunkIdy : (chunkData.Headers.ContentRange.To != null ? chunkData.Headers.ContentRange.To.Value : -1);

                        // A custom provider is used only for naming: applied to the request and to
                        // the part headers it gives the whole file's name and the chunk's name,
                        // using the same naming as single-shot uploads.
                        CustomMultipartFormDataStreamProvider nameProvider = new CustomMultipartFormDataStreamProvider(Path.Combine(dataDir, "PartialUploads"));
                        string fileName = nameProvider.GetLocalFileName(request.Content.Headers);
                        string fileChunkName = nameProvider.GetLocalFileName(chunkData.Headers);
                        string tempChunkPath = provider.FileData[0].LocalFileName;

                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "FileChunkSaved", true, 2, User.Identity.GetUserId(), string.Format("Chunk of file {0} (bytes {1} to {2} of {3}) uploaded by {4}.", fileChunkName, fileChunkIdx2, fileChunkIdy2, fileSize, User.Identity.GetUserName()));

                        // Every form field except the WebForms view-state and event fields is
                        // saved as key=value pairs joined by &, one pair per value. A field with
                        // two values therefore appears twice.
                        StringBuilder sb = new StringBuilder();
                        foreach (string k in nvc.AllKeys)
                        {
                            if (k == "__EVENTVALIDATION" || k == "__VIEWSTATEGENERATOR" || k == "__EVENTTARGET" || k == "__EVENTARGUMENT" || k == "__VIEWSTATE")
                            {
                                continue;
                            }
                            foreach (string v in nvc.GetValues(k))
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append("&");
                                }
                                sb.AppendFormat("{0}={1}", k, v);
                            }
                        }

                        using (ApplicationDbContext dbContext = new ApplicationDbContext())
                        {
                            // The staged file name becomes the chunk id, and the StartTime text is
                            // stored as UploadInstanceId. The record is saved before the
                            // completeness check so the check can see this chunk as well.
                            UploadedFileChunk newChunk = new UploadedFileChunk()
                            {
                                Id = Path.GetFileNameWithoutExtension(tempChunkPath),
                                FileName = fileChunkName,
                                FileSize = fileSize,
                                RangeFrom = fileChunkIdx2,
                                RangeTo = fileChunkIdy2,
                                ReceiveDate = DateTime.Now,
                                UserId = User.Identity.GetUserId(),
                                FormData = sb.ToString(),
                                UploadInstanceId = liveStartTime
                            };
                            dbContext.UploadedFileChunks.Add(newChunk);
                            dbContext.SaveChanges();

                            var uploadedChunks = new List<EFModels.FileConversion.UploadedFileChunk>();
                            string dataDirPath = Path.Combine(dataDir, "PartialUploads");
                            // The helper decides from the stored chunk records and the staging
                            // directory whether the file is now complete, and fills uploadedChunks
                            // with the records to join.
                            bool gotEnoughChunks = DraroTra.Logic.FileConversionHelper.HaveReceivedAllChunksOfUploadedFile(dbContext, newChunk, dataDirPath, ref uploadedChunks);
                            if (!gotEnoughChunks)
                            {
                                // The pending reply carries the chunk's file name; the size
                                // expression subtracts RangeFrom from itself, so it is always 0.
                                DataRow r = dt.NewRow();
                                r["name"] = newChunk.FileName;
                                r["size"] = newChunk.RangeFrom - newChunk.RangeFrom;
                                dt.Rows.Add(r);

                                // Cleanup previous source file
                                foreach (string path in sliceFiles)
                                {
                                    // Side files that came with an incomplete chunk are deleted;
                                    // each request must carry them again, and only those on the
                                    // completing request are kept.
                                    File.Delete(path);
                                }
                                sliceFiles.Clear();

                                foreach (string path in commandFiles)
                                {
                                    File.Delete(path);
                                }
                                commandFiles.Clear();

                                foreach (string path in icemMaterialDbFile)
                                {
                                    File.Delete(path);
                                }
                                icemMaterialDbFile.Clear();
                            }
                            else if (gotEnoughChunks)
                            {
                                // Reassemble. Don't need to let the user know this as the receiving function will update them.
                                // Though we can log
                                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "AllChunksReceived", false, 2, null, string.Format("All chunks of {0} have been received will reassemble.", fileName));

                                // We should be ok to reassemble.
                                string tmpGuid2;
                                // A new unused GUID directory in InputData receives the joined
                                // file, named after the chunk's FileName; this GUID becomes the
                                // upload id.
                                string tmpFilePath2;
                                bool dirExists2 = false;
                                do
                                {
                                    tmpGuid2 = Guid.NewGuid().ToString();
                                    tmpFilePath2 = Path.Combine(savePathName, tmpGuid2);
                                    dirExists2 = Directory.Exists(tmpFilePath2);
                                } while (dirExists2);

                                // Write new one
                                Directory.CreateDirectory(tmpFilePath2);

                                string reassembledFilePath = Path.Combine(tmpFilePath2, newChunk.FileName);
                                // Only after a successful join are the chunk files and records
                                // cleared and the upload id and path switched to the new file.
                                // After a failed join the upload id stays null, no job is created
                                // and the reply is 200 with an empty table.
                                bool successfulReassemble = DraroTra.Logic.FileConversionHelper.CreateFileFromUploadedChunks(reassembledFilePath, dataDirPath, uploadedChunks);
                                if (successfulReassemble)
                                {
                                    // Get rid of chunks
                                    DraroTra.Logic.FileConversionHelper.ClearUploadedChunks(dbContext, dataDirPath, uploadedChunks);

                                    uploadGuid = tmpGuid2;
                                    filePath = reassembledFilePath;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-shot uploads are logged here together with the resolved-settings
                        // notes; chunked uploads log chunk and reassembly events instead.
                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "FileSaved", true, 2, User.Identity.GetUserId(), string.Format("File '{0}' uploaded by '{1}' was saved. {2}", Path.GetFileName(strFilePath), User.Identity.GetUserName(), infoStrBldr.ToString()));
                    }

                    string userId = User.Identity.GetUserId();

                    // Reached with both values set for every single-shot upload and for a chunked
                    // upload whose last chunk was just reassembled; pending chunks skip to the
                    // final reply.
                    if (uploadGuid != null && filePath != null)
                    {
                        StringBuilder extraInfo = new StringBuilder();
                        string createdSubFolderId = null;
                        extraInfo.Append(infoStrBldr.ToString());
                        // New uploads may create a subfolder and take the side files from this
                        // request. Overwrites instead copy the side files kept with the model's
                        // previous input, and the side files sent on this request are not moved.
                        if (!wantOverwrite)
                        {
                            // Create Folder for Upload
                            if (!string.IsNullOrWhiteSpace(newSubFolderName) && newSubFolderName.Length >= 1)
                            {
                                // Creates the subfolder under the chosen target, passing the
                                // project id when given and the user id otherwise. On success its
                                // id takes precedence over SubFolderId when the model is filed.
                                if (DraroTra.Logic.UserUploadHelper.AddSubfolderToAppropriateFolder(userId, uploadFolder, targetProject ?? targetUser, subFolderGuid, newSubFolderName, null, out createdSubFolderId))
                                {
                                    extraInfo.AppendLine(string.Format("Created subfolder '{0}'.", newSubFolderName));
                                }
                                else
                                {
                                    extraInfo.AppendLine(string.Format("Failed to create subfolder '{0}'.", newSubFolderName));
                                }
                            }

                            // Copy source files used for import
                            foreach (string sourceFile in sliceFiles)
                            {
                                extraInfo.AppendLine("Received slice file.");
                                // Side files get fixed names next to the main file: SliceFile.csv,
                                // CommandFile.txt and database.icem. When several of one kind are
                                // sent, each overwrites the last, so the final one wins.
                                string sourceFileDestFile = Path.Combine(Path.GetDirectoryName(filePath), "SliceFile.csv");
                                // Skips the copy when the side file already has its target name
                                // and place, since File.Copy onto itself followed by File.Delete
                                // would leave no file at all.
                                if (string.Compare(sourceFile, sourceFileDestFile, true) != 0)
                                {
                                    File.Copy(sourceFile, sourceFileDestFile, true);
                                    File.Delete(sourceFile);
                                }
                            }
                            foreach (string sourceFile in commandFiles)
                            {
                                extraInfo.AppendLine("Received command file.");
                                string sourceFileDestFile = Path.Combine(Path.GetDirectoryName(filePath), "CommandFile.txt");
                                if (string.Compare(sourceFile, sourceFileDestFile, true) != 0)
                                {
                                    File.Copy(sourceFile, sourceFileDestFile, true);
                                    File.Delete(sourceFile);
                                }
                            }
                            foreach (string sourceFile in icemMaterialDbFile)
                            {
                                extraInfo.AppendLine("Received ICEM material database file.");
                                string sourceFileDestFile = Path.Combine(Path.GetDirectoryName(filePath), "database.icem");
                                if (string.Compare(sourceFile, sourceFileDestFile, true) != 0)
                                {
                                    File.Copy(sourceFile, sourceFileDestFile, true);
                                    File.Delete(sourceFile);
                                }
                            }
                        }
                        else
                        {
                            // Some extra stuff for uploads that are replacements for a previous model

                            using (ApplicationDbContext dbContext = new DraroTra.EFContext.Application.ApplicationDbContext())
                            {
                                // The previous input is found by the model's most recent
                                // conversion log entry, ordered by submit time, and its GUID names
                                // the InputData directory to copy from.
                                string lastInputId = dbContext.ConversionLogs.Where(a => a.OutputFileId == overwriteModelId).OrderByDescending(a => a.TpmSubmitDateTime).Select(a => a.InputFileId).FirstOrDefault();
                                if (lastInputId != null)
                                {
                                    string inputStorePath = Path.Combine(dataDir, "InputData", lastInputId);
                                    if (Directory.Exists(inputStorePath))
                                    {
                                        // Each of the three side files that exists in the old
                                        // input replaces any file of that name beside the new
                                        // file; missing ones are skipped without a message.
                                        string[] filesToCopy = new string[] { "SliceFile.csv", "CommandFile.txt", "database.icem" };
                                        foreach (string filename in filesToCopy)
                                        {
                                            string s = Path.Combine(inputStorePath, filename);
                                            string d = Path.Combine(Path.GetDirectoryName(filePath), filename);
                                            if (File.Exists(s))
                                            {
                                                if (File.Exists(d))
                                                {
                                                    File.Delete(d);
                                                }
                                                File.Copy(s, d);
                                                extraInfo.AppendLine(string.Format("Found '{0}' from previous model.", filename));
                                            }
                                        }

                                    }
                                }
                            }
                        }

                        if (createGltfFromSource_checked)
                        {
                            // The regex checks for the flag as a whole word, so the flag is never
                            // added twice.
                            if (!new Regex("(?:^|\\s+)CreateGltfFromSource(?:\\s+|$)").IsMatch(options))
                            {
                                options += " CreateGltfFromSource";
                            }
                        }

                        using (ApplicationDbContext dbContext = new ApplicationDbContext())
                        {
                            // Records the uploaded file under its upload id before the format
                            // check, so the record exists even when a later check rejects the
                            // file.
                            DraroTra.Logic.FileConversionHelper.SaveUploadedFileInfo(uploadGuid, User.Identity.GetUserName(), filePath);

                            DraroTra.Logic.CadFormatIdentify format = null;
                            // Errors thrown during the format and ICEM checks are logged and then
                            // ignored, so the upload still goes ahead and format may stay null.
                            // The early returns inside still end the request.
                            try
                            {
                                string errMsg2 = null;
                                string infoMsg2 = null;
                                format = DraroTra.Logic.FileConversionHelper.CheckCadInputSync(uploadGuid, filePath, ref errMsg2, ref infoMsg2);
                                // A zip with no recognisable root file cannot be converted, so it
                                // is rejected with 400; the saved file and the upload record
                                // remain.
                                if (format.IsZip && format.RootFilePathInZip == null)
                                {
                                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "Invalid TDP", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but couldn't determine the root file within TDP. Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid));

                                    DataRow r = dt.NewRow();
                                    r["errorMsg"] = "Couldn't determine the root file within TDP.";
                                    dt.Rows.Add(r);

                                    string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                                    var response2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                    response2.Content = new StringContent(json2, Encoding.UTF8);
                                    return response2;
                                }

                                // The reported format prefers the full name; otherwise main format
                                // and sub format are joined with a space, giving "A B" for format
                                // A and sub format B, or the main format alone.
                                var format_s = format.CadFormatFull;
                                if (format.CadFormatFull == null)
                                {
                                    if (format.CadFormat != null && format.CadFormatSub != null)
                                    {
                                        format_s = format.CadFormat + " " + format.CadFormatSub;
                                    }
                                    else if (format.CadFormat != null)
                                    {
                                        format_s = format.CadFormat;
                                    }
                                }
                                extraInfo.AppendFormat("File Format: {0}\r\n", format_s);

                                // A JT input without a JT read license deletes the saved file and
                                // returns 500 with the license message as the error.
                                if (format.CadFormat == "JT" && !Global.FlexLicManager.CanProcessJtInput)
                                {
                                    string s = "Server lacks license for JT read";
                                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "Removed", true, 1, userId, s);

                                    File.Delete(filePath);

                                    DataRow r = dt.NewRow();
                                    r["errorMsg"] = s;
                                    dt.Rows.Add(r);

                                    string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                                    var response2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                    response2.Content = new StringContent(json2, Encoding.UTF8);
                                    return response2;
                                }

                                // ICEM session checks only write notes and warnings into the info
                                // text, apart from the variant check, which can reject the upload.
                                if (format.CadFormat == "ICEM Session")
                                {
                                    // Pull out the session information.
                                    string variant = null;
                                    List<string> structures = new List<string>();
                                    List<string> references = new List<string>();
                                    List<string> variants = new List<string>();
                                    List<string> requiredExtensions = new List<string>();
                                    List<string> modelFilesInUpload = new List<string>();

                                    // The session file (.rms) is read from inside a zip when it is
                                    // the zip's root entry, or directly when the upload itself is
                                    // an .rms file. Only a zip fills modelFilesInUpload, so for a
                                    // lone .rms every bare file name counts as not in the upload.
                                    if (format.IsZip && format.RootFilePathInZip != null && string.Compare(Path.GetExtension(format.RootFilePathInZip), ".rms", true) == 0)
                                    {
                                        // Zip upload
                                        using (FileStream zipToOpen = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                        using (ZipArchive archive = new ZipArchive(zipToOpen))
                                        {
                                            using (var s = DraroTra.Logic.TdpHelper.GetStreamForTdpContent(archive, format.RootFilePathInZip))
                                            {
                                                DraroTra.Logic.FileConversionHelper.CheckIcemSurfReferenceManagerFile(s, ref structures, ref references, ref variants, ref variant, ref requiredExtensions);
                                            }

                                            // Entry names without folders are collected, so bare
                                            // file names in the session file are compared against
                                            // file names only.
                                            modelFilesInUpload = archive.Entries.Select(a => a.Name).ToList();
                                        }
                                    }
                                    else if (!format.IsZip && string.Compare(Path.GetExtension(filePath), ".rms", true) == 0)
                                    {
                                        // Separate rms file
                                        using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                        {
                                            DraroTra.Logic.FileConversionHelper.CheckIcemSurfReferenceManagerFile(s, ref structures, ref references, ref variants, ref variant, ref requiredExtensions);
                                        }
                                    }

                                    // Check all is ok for processing
                                    {
                                        // Explicit variant from options
                                        string optVariant = null;
                                        // Reads the variant requested in the options as a
                                        // double-quoted, single-quoted or unquoted value, taking
                                        // the first group that matched. For ICEM_Variant "Var A"
                                        // group 1 gives Var A.
                                        Match variantMatch = Regex.Match(options, "ICEM_Variant +(?:\"([^\"]+)\"|'([^']+)'|([^ ]+))");
                                        if (variantMatch.Success)
                                        {
                                            for (int i = 1; i < variantMatch.Groups.Count; i++)
                                            {
                                                if (variantMatch.Groups[i].Success)
                                                {
                                                    optVariant = variantMatch.Groups[i].Value;
                                                    break;
                                                }
                                            }
                                        }
                                        string optMaxProc = null;
                                        // ICEMREFMAN_MaxProc must be followed by digits; only the
                                        // digits are kept for the license comparison further down.
                                        Match maxProcMatch = Regex.Match(options, "ICEMREFMAN_MaxProc +(\\d+)");
                                        if (maxProcMatch.Success)
                                        {
                                            optMaxProc = maxProcMatch.Groups[1].Value;
                                        }

                                        // Check indivisable items
                                        if (optVariant != null && variants.Contains(optVariant))
                                        {
                                            extraInfo.AppendFormat("Variant: {0}\r\n", optVariant);
                                        }
                                        // A requested variant missing from the session data is
                                        // rejected with 400; the message lists the variants that
                                        // exist, or says there are none, so the user can resubmit.
                                        if (optVariant != null && !variants.Contains(optVariant))
                                        {
                                            DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "Invalid options", true, 2, User.Identity.GetUserId(), string.Format("File {0} (Id={1}) was saved but the variant '{2}' specified on the options doesnt exist in the data. Job was not started in TPM", Path.GetFileName(strFilePath), uploadGuid, optVariant));

                                            string s = string.Format("Variant '{0}' doesn't exist in data.\r\n", optVariant);
                                            if (variants.Count > 0)
                                            {
                                                s += "Please select one of the following:\r\n" + string.Join("", variants.Select(a => "  " + a + "\r\n"));
                                                s += "Surround the variant name in quotation marks if it contains spaces.";
                                            }
                                            else
                                            {
                                                s += "No variants exist in the data.";
                                            }

                                            DataRow r = dt.NewRow();
                                            r["errorMsg"] = s;
                                            dt.Rows.Add(r);

                                            string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                                            var response2 = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                            response2.Content = new StringContent(json2, Encoding.UTF8);
                                            return response2;
                                        }

                                        bool hasIcemTemplateMaterialDb = true;
                                        // The server-side template material database at
                                        // DataDir\UserData\ICEM\database.icem is the last fallback
                                        // reported when no material file was uploaded.
                                        hasIcemTemplateMaterialDb = File.Exists(Path.Combine(Path.Combine(dataDir, "UserData", "ICEM"), "database.icem"));

                                        // Optional extensions
                                        string icemDataSourceDir = DraroTra.Logic.WebApiHelper.GetValuesFromNvc(nvc, "IcemDataSourceDir").FirstOrDefault();
                                        // Blank means no source directory. A named directory that
                                        // does not exist or cannot be reached is noted and then
                                        // ignored for the lookups below.
                                        if (string.IsNullOrWhiteSpace(icemDataSourceDir))
                                        {
                                            icemDataSourceDir = null;
                                        }

                                        if (icemDataSourceDir != null)
                                        {
                                            if (Directory.Exists(icemDataSourceDir))
                                            {
                                                extraInfo.AppendFormat("A source directory for ICEM data was specified and this exists.\r\n");
                                            }
                                            else
                                            {
                                                extraInfo.AppendFormat("A source directory for ICEM data was specified but this doesn't exist (or is inaccessable)!\r\n");
                                                icemDataSourceDir = null;
                                            }
                                        }

                                        bool moreThanJustRmsDataFound = false;

                                        // Import files
                                        if (structures.Count > 0)
                                        {
                                            int localFilenameCount = 0;
                                            int localFilenameMissingCount = 0;
                                            extraInfo.AppendFormat("Found {0} import file entries in session file:\r\n", structures.Count);
                                            foreach (string a in structures)
                                            {
                                                extraInfo.AppendFormat("  {0}", a);
                                                // An entry equal to its own file name has no
                                                // directory part, so it must come from the upload or
                                                // the source directory; entries with a path are
                                                // listed without checking.
                                                if (Path.GetFileName(a) == a) // Filename
                                                {
                                                    ++localFilenameCount;

                                                    // Check if this file is in the upload
                                                    if (modelFilesInUpload.Contains(a))
                                                    {
                                                        extraInfo.AppendFormat(" (provided in upload)\r\n");
                                                    }
                                                    // Check if this file is in the specified source directory
                                                    else if (icemDataSourceDir != null && File.Exists(Path.Combine(icemDataSourceDir, a)))
                                                    {
                                                        extraInfo.AppendFormat(" (found in source directory)\r\n");
                                                    }
                                                    else
                                                    {
                                                        extraInfo.AppendFormat(" (missing from upload)\r\n");
                                                        ++localFilenameMissingCount;
                                                    }
                                                }
                                                else
                                                {
                                                    extraInfo.Append(" (existance not checked)\r\n");
                                                }
                                            }

                                            // Set only when at least one bare-name import entry
                                            // was found in neither the upload nor the source
                                            // directory; it enables the material database notes
                                            // below.
                                            if (localFilenameCount > 0 && localFilenameMissingCount > 0)
                                            {
                                                moreThanJustRmsDataFound = true;
                                            }
                                        }
                                        else
                                        {
                                            extraInfo.AppendFormat("No import file entries were found in session file.\r\n");
                                        }

                                        // Reference files
                                        if (references.Count > 0)
                                        {
                                            int localFilenameCount = 0;
                                            int localFilenameFoundInUploadCount = 0;
                                            int localFilenameFoundInCacheCount = 0;
                                            int localFilenameMissingCount = 0;
                                            int fileCount = 0;
                                            int fileFoundCount = 0;
                                            int fileMissingCount = 0;
                                            extraInfo.AppendFormat("Found {0} reference file entries in session file:\r\n", references.Count);
                                            foreach (string a in references)
                                            {
                                                // References are counted by kind: bare names looked
                                                // up in the upload and then the source directory,
                                                // and full paths checked on this server's file
                                                // system.
                                                if (Path.GetFileName(a) == a) // Filename
                                                {
                                                    ++localFilenameCount;
                                                    if (modelFilesInUpload.Contains(a))
                                                    {
                                                        ++localFilenameFoundInUploadCount;
                                                    }
                                                    else if (icemDataSourceDir != null && File.Exists(Path.Combine(icemDataSourceDir, a)))
                                                    {
                                                        ++localFilenameFoundInCacheCount;
                                                    }
                                                    else
                                                    {
                                                        ++localFilenameMissingCount;
                                                    }
                                                }
                                                else
                                                {
                                                    ++fileCount;
                                                    if (File.Exists(a))
                                                    {
                                                        ++fileFoundCount;
                                                    }
                                                    else
                                                    {
                                                        ++fileMissingCount;
                                                    }
                                                }
                                            }
                                            if (localFilenameCount > 0)
                                            {
                                                extraInfo.AppendFormat("  {0} filename references (requires data in TDP upload or TDP cache).\r\n", localFilenameCount);
                                                extraInfo.AppendFormat("    {0} files provided in TDP.\r\n", localFilenameFoundInUploadCount);
                                                extraInfo.AppendFormat("    {0} files missing from TDP.\r\n", localFilenameMissingCount);
                                            }
                                            if (fileCount > 0)
                                            {
                                                extraInfo.AppendFormat("  {0} filepath references.\r\n", fileCount);
                                                extraInfo.AppendFormat("    {0} files exist.\r\n", fileFoundCount);
                                                extraInfo.AppendFormat("    {0} files couldn't be found.\r\n", fileMissingCount);
                                            }
                                        }
                                        else
                                        {
                                            extraInfo.AppendFormat("No reference file entries were found in session file.\r\n");
                                        }

                                        if (moreThanJustRmsDataFound)
                                        {
                                            if (icemMaterialDbFile.Count > 0)
                                            {
                                                extraInfo.AppendFormat("Material database was provided during upload. Will obtain material definitions from that.\r\n");
                                            }
                                            else
                                            {
                                                // Reports which material source will be used, in
                                                // order: an uploaded material database part, a
                                                // database.icem inside the zip, any other .icem
                                                // files in the zip, the server template, or none.
                                                var icemFilesInUpload = modelFilesInUpload.Where(a => string.Compare(Path.GetExtension(a), ".icem", true) == 0).ToArray();
                                                if (icemFilesInUpload.Count() > 0)
                                                {
                                                    if (icemFilesInUpload.Where(a => string.Compare(a, "database.icem", true) == 0).Any())
                                                    {
                                                        extraInfo.AppendFormat("Found 'database.icem' file in upload. Will obtain material definitions from that.\r\n");
                                                    }
                                                    else
                                                    {
                                                        extraInfo.AppendFormat("Found {0} ICEM files in upload. Will obtain material definitions from them.\r\n", icemFilesInUpload.Count());
                                                    }
                                                }
                                                else if (hasIcemTemplateMaterialDb)
                                                {
                                                    extraInfo.AppendFormat("Found no ICEM files in upload. Will obtain material definitions from template file from server.\r\n");
                                                }
                                                else
                                                {
                                                    extraInfo.AppendFormat("Found no ICEM files in upload or template material file on server. Processing will be without material definitions.\r\n");
                                                }
                                            }
                                        }

                                        // Requirements
                                        var ext = references.Select(a => Path.GetExtension(a)).Distinct().ToArray();
                                        // Lists each distinct reference extension exactly as
                                        // written, so extensions differing only in letter case are
                                        // listed separately.
                                        extraInfo.AppendFormat("Referenced file extensions:\r\n");
                                        foreach (var e in ext)
                                        {
                                            extraInfo.AppendFormat("  {0}\r\n", e);
                                        }
                                        if (ext.Contains(".igs") || ext.Contains("iges"))
                                        {
                                            if (!Global.AvailableInputs.Contains("IGES") && !Global.AvailableInputs.Contains("CATIA V5"))
                                            {
                                                extraInfo.AppendLine("Warning: License server doesn't contain a license feature to perform read of IGES files.");
                                            }
                                        }

                                        if (ext.Contains(".edf"))
                                        {
                                            extraInfo.AppendLine("Warning: EDF files require a local ICEM SURF install to process.");
                                        }
                                        if (ext.Contains(".stl"))
                                        {
                                            extraInfo.AppendLine("Warning: STL files cannot be processed. Save an identically named IGES file next to the STL file to use this instead.");
                                        }

                                        {
                                            // Compares the license counts held in Global with the
                                            // process count parsed from the options and warns when
                                            // either count is lower.
                                            int maxProc = 1;
                                            int.TryParse(optMaxProc, out maxProc);
                                            if (Global.IcemRefMan_SurfDbReadCount < maxProc)
                                            {
                                                extraInfo.AppendFormat("Warning: Fewer ICEM Surf Reference Manager Read licenses ({0}) than specified by ICEMREFMAN_MaxProc config value ({1}).\r\n", Global.IcemRefMan_SurfDbReadCount, maxProc);
                                            }
                                            if (Global.IcemRefMan_JtWriteCount < maxProc)
                                            {
                                                extraInfo.AppendFormat("Warning: Fewer JT Write licenses ({0}) than specified by ICEMREFMAN_MaxProc config value ({1}).\r\n", Global.IcemRefMan_JtWriteCount, maxProc);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception formatEx)
                            {
                                string s = DraroTra.Logic.ExceptionUtility.WriteExceptionToString(formatEx, true);
                                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "FailureDuringFormatCheck", true, 1, User.Identity.GetUserId(), s);
                            }

                            // A new model id is drawn for every upload and is replaced only when
                            // an existing model is overwritten.
                            string outputFileGuid = Guid.NewGuid().ToString();

                            if (wantOverwrite && overwriteModelId != null)
                            {
                                // The existing model's id is reused only when a model with that id
                                // is found; otherwise the overwrite goes ahead as a new model
                                // under the fresh id.
                                var outputModel = dbContext.ModelFiles.Where(a => a.Id == overwriteModelId).FirstOrDefault();
                                if (outputModel != null)
                                {
                                    outputFileGuid = overwriteModelId;
                                    extraInfo.AppendLine(string.Format("Found model with matching id to overwrite ('{0}').", outputModel.Name));
                                }
                                else
                                {
                                    extraInfo.AppendLine("Couldn't find model with matching id to overwrite. Will process as new data.");
                                }

                                if (wantReuseSettings)
                                {
                                    // With reuse, options and server options are taken from the
                                    // model's latest conversion log, replacing everything built
                                    // from this request's form.
                                    FileConversionLog logEntry = dbContext.ConversionLogs.Where(a => a.OutputFileId == overwriteModelId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
                                    if (logEntry != null)
                                    {
                                        options = logEntry.UserSuppliedOptions;
                                        notificationEmail = logEntry.ServerOptions;
                                    }
                                    else
                                    {
                                        extraInfo.AppendLine("Couldn't find file processing settings for existing model. Will use the supplied settings.");
                                    }
                                }

                                // Look for layout experiences that reference the data about to be updated
                                if (File.Exists(Path.Combine(Path.GetDirectoryName(filePath), "SliceFile.csv")))
                                {
                                    // Layout experiences that use slices or the whole model are
                                    // only counted into the info text; none are changed here.
                                    string[] layoutExsToRemove = dbContext.LayoutExperienceSliceComponentCounts.Where(a => a.BaseModelId == outputFileGuid).Select(a => a.LayoutExperienceId).Distinct().ToArray();
                                    extraInfo.AppendLine(string.Format("Found {0} layout experiences that reference slices of this model.", layoutExsToRemove.Count()));
                                }

                                string[] layoutExsToRemove2 = dbContext.LayoutExperienceComponentCounts.Where(a => a.ComponentId == outputFileGuid).Select(a => a.LayoutExperienceId).Distinct().ToArray();
                                extraInfo.AppendLine(string.Format("Found {0} layout experiences that reference this model.", layoutExsToRemove2.Count()));
                            }
                            
                            // -1 is the job number kept when submission gives no job; the branches
                            // below test for it.
                            int outputResult = -1;
                            {

                                bool processOnLocalServer = true;
                                // Without an external processing helper, processing is always
                                // local. With one, it is local when external processing is
                                // switched off, or for JT input when the conversion service is
                                // running and the user has the LocalJtProcessing role.
                                if (Global.ExternalFileProcessingHelper != null)
                                {
                                    processOnLocalServer = Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer == false
                                                            || (format != null && format.CadFormat == "JT" && (Global.HealthAnalyser.TpmJobRunning || Global.HealthAnalyser.TpmJobRunningAsProcess)
                                                                    && Global.HealthAnalyser.TpmMasterRunning && User.IsInRole("LocalJtProcessing"));
                                }
                                
                                if (processOnLocalServer)
                                {
                                    outputResult = DraroTra.Logic.FileConversionHelper.SendUploadedFileToTpm(instDir, dataDir, serverUrl, uploadGuid, outputFileGuid, filePath, useCustomOptions, options, outputs, outputPath, bVarientConv, process, shouldStartAfter, notificationEmail);

                                    // Any result other than -1 counts as submitted, and only then
                                    // is the model id added to the pending-update list.
                                    if (outputResult != -1)
                                    {
                                        // Tell memory cache these should be in it
                                        DraroTra.Logic.PendingUpdateHelper.Instance.AddModelAndOutputs(outputFileGuid);
                                    }

                                    // A .bin file that produced no job is copied as-is into VRData
                                    // under the model id and registered as a model, unless a file
                                    // of that name is already there.
                                    if (outputResult == -1 && Path.GetExtension(filePath).ToLower() == ".bin")
                                    {
                                        // Its a prepared server artifact.
                                        string outputDirectory = Path.Combine(subSaveDirName, outputFileGuid);
                                        if (!Directory.Exists(outputDirectory))
                                        {
                                            Directory.CreateDirectory(outputDirectory);
                                        }
                                        string destPath = Path.Combine(outputDirectory, Path.GetFileName(filePath));
                                        if (!File.Exists(destPath))
                                        {
                                            File.Copy(filePath, destPath);

                                            var fi = new FileInfo(destPath);

                                            // Make entry for it
                                            ModelFile mf = new ModelFile()
                                            {
                                                Id = outputFileGuid,
                                                Name = Path.GetFileNameWithoutExtension(fi.Name),
                                                FileSize = fi.Length,
                                                CreatedDate = fi.CreationTime,
                                                ModifiedDate = fi.LastWriteTime
                                            };
                                            dbContext.ModelFiles.Add(mf);
                                            dbContext.SaveChanges();

                                            {
                                                // An empty factory layout is created only when
                                                // MakeEmptyLayoutForNewModels is true and the model
                                                // has no :Lib_Component recommendation yet.
                                                string s = System.Configuration.ConfigurationManager.AppSettings["MakeEmptyLayoutForNewModels"];
                                                bool makeEmptyLayoutsForNewModels = false;
                                                bool.TryParse(s, out makeEmptyLayoutsForNewModels);
                                                // make a good faith attempt at preventing several layouts making dupicates. May still happen but less likely
                                                bool haveLayout = DraroTra.Logic.RendererRecommendationHelper.GetModelRendererRecommendationValues(dbContext, mf.Id, ":Lib_Component", false).Any();
                                                if (makeEmptyLayoutsForNewModels && !haveLayout)
                                                {
                                                    string layoutId = null;
                                                    string layoutTemplateId = "Initial";
                                                    string name = string.Format("Factory Layout for {0}", mf.Name);
                                                    Logic.ExperienceDataHelper.CreateFactoryLayoutExperience(layoutTemplateId, name, new string[] { mf.Id }, false, null, ref layoutId);
                                                }
                                                s = string.Format("id={0} name={1}", outputFileGuid, Path.GetFileName(filePath));
                                                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "BinaryFileCopied", true, 1, userId, s);
                                            }
                                        }
                                    }
                                    // A non-.bin file that produced no job becomes a placeholder
                                    // model only when the
                                    // IfSubmissionFailsHaveSourceDataAsOutputOfModelPlaceholder
                                    // setting is true; its source file is copied into VRData under
                                    // the model id.
                                    if (outputResult == -1 && Path.GetExtension(filePath).ToLower() != ".bin")
                                    {
                                        // Its an unsupported file on the server but they've opted to record it as an artifact for display.
                                        string s = System.Configuration.ConfigurationManager.AppSettings["IfSubmissionFailsHaveSourceDataAsOutputOfModelPlaceholder"];
                                        bool createModelPlaceholdersFromFailedSubmission = false;
                                        bool.TryParse(s, out createModelPlaceholdersFromFailedSubmission);
                                        if (createModelPlaceholdersFromFailedSubmission)
                                        {
                                            string outputDirectory = Path.Combine(subSaveDirName, outputFileGuid);
                                            if (!Directory.Exists(outputDirectory))
                                            {
                                                Directory.CreateDirectory(outputDirectory);
                                            }
                                            string destPath = Path.Combine(outputDirectory, Path.GetFileName(filePath));
                                            if (!File.Exists(destPath))
                                            {
                                                File.Copy(filePath, destPath);

                                                var fi = new FileInfo(destPath);

                                                // Make entry referencing the model output
                                                ModelPlaceholder mp = dbContext.ModelPlaceholders.Where(a => a.Id == outputFileGuid).FirstOrDefault();
                                                // The placeholder row is added only when none exists
                                                // for this id, so a later overwrite upload keeps the
                                                // existing row.
                                                if (mp == null)
                                                {
                                                    mp = new EFModels.FileConversion.ModelPlaceholder()
                                                    {
                                                        Id = outputFileGuid,
                                                        Name = Path.GetFileNameWithoutExtension(fi.Name),
                                                        CreatedDate = fi.CreationTime,
                                                        ModifiedDate = fi.LastWriteTime
                                                    };
                                                    dbContext.ModelPlaceholders.Add(mp);
                                                    dbContext.SaveChanges();
                                                }

                                                // The stored output type is the upper-case extension
                                                // without its dot, so model.obj gives OBJ.
                                                string extension = Path.GetExtension(fi.Name).ToUpper();
                                                if (extension.StartsWith("."))
                                                {
                                                    extension = extension.Substring(1);
                                                }
                                                DraroTra.Logic.FileConversionHelper.SaveModelOutputFileInfo(outputFileGuid, fi.Name, fi.FullName, extension);
                                            }
                                        }
                                    }
                                    else if (outputResult != -1 && externalModelId != null)
                                    {
                                        // This else pairs with the non-.bin check and so runs only
                                        // when a job number came back and an ExternalModelId was
                                        // sent. The address comes from the request itself, not
                                        // from the configured ServerUrlForTpm.
                                        string serverUrl2 = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                                        DraroTra.Logic.FileConversionHelper.SendEmail_OnProcessingFileForExternalServer(request, serverUrl2, User.Identity.GetUserName());
                                    }
                                }
                                else
                                {
                                    // The first configured back-end server is used unless the form
                                    // names another one that matches a configured address in any
                                    // letter case; an unlisted address is ignored.
                                    string useHost = Global.ExternalFileProcessingHelper.BackEndServerUrls.FirstOrDefault();
                                    if(!string.IsNullOrWhiteSpace(processOnExternalServerUrl) && Global.ExternalFileProcessingHelper.BackEndServerUrls.Where(a => string.Compare(a, processOnExternalServerUrl, true) == 0).Any())
                                    {
                                        useHost = processOnExternalServerUrl;
                                    }
                                    outputResult = DraroTra.Logic.FileConversionHelper.SendUploadedFileToExternalServer(uploadGuid, outputFileGuid, filePath, useCustomOptions, options, outputs, bVarientConv, process, config, useHost, notificationEmail);
                                    DraroTra.Logic.FileConversionHelper.SendEmail_OnSentUploadedFileToExternalServer(request, useHost, User.Identity.GetUserName());
                                }

                                {
                                    string newSubFolder = null;
                                    string subFolderHierarchy = null;
                                    // Files the model id into the chosen folder, passing the
                                    // project id when given and the user id otherwise, and a newly
                                    // created subfolder over the requested one. A failure is only
                                    // noted in the info text and the log.
                                    if (DraroTra.Logic.UserUploadHelper.AddFileAsContentToAppropriateFolder(userId, targetProject ?? targetUser, outputFileGuid,
                                                                                      uploadFolder, createdSubFolderId ?? subFolderGuid, ref newSubFolder, ref subFolderHierarchy))
                                    {
                                        extraInfo.AppendLine(string.Format("Model will be added to folder '{0}' ({1}).", newSubFolder, subFolderHierarchy));
                                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "SetFolder", false, 2, null, string.Format("Model will be added to folder '{0}' ({1}).", newSubFolder, subFolderHierarchy));
                                    }
                                    else
                                    {
                                        extraInfo.AppendLine(string.Format("Failed to add Model to folder. targetId={0} type={1} subfolder={2}.", targetProject ?? targetUser, uploadFolder, createdSubFolderId ?? subFolderGuid));
                                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUpload", "SetFolderFail", false, 2, null, string.Format("Failed to add Model to folder. targetId={0} type={1} subfolder={2}.", targetProject ?? targetUser, uploadFolder, subFolderGuid));
                                    }
                                }

                                string userName = User.Identity.GetUserName();

                                // Stores the library, bin-contents, external-model, server,
                                // renderer and scene graph values on the model, passing the folder
                                // type in two parameters.
                                DraroTra.Logic.FileConversionHelper.SetPropertiesForModel(dbContext, outputFileGuid, uploadFolder, uploadFolder, libComponent, binContentsString, externalModelId, formServerUrl, userName, rendererRecommendations, artSceneGraphMode);

                                // The success row is added only while the stored upload file still
                                // exists, and carries the upload id, file name and size, job
                                // number, model id and the collected notes.
                                FileInfo finfo = new FileInfo(filePath);
                                if (finfo.Exists)
                                {
                                    DataRow r = dt.NewRow();
                                    r["id"] = uploadGuid;
                                    r["name"] = finfo.Name;
                                    r["size"] = finfo.Length;
                                    r["jobId"] = outputResult;
                                    r["modelId"] = outputFileGuid;
                                    r["infoMsg"] = extraInfo.ToString();
                                    dt.Rows.Add(r);
                                }
                            }
                        }
                    }
                }

                // Every path that reaches here replies 200, including pending chunks, chunked
                // uploads whose reassembly did not succeed, and runs that added no row.
                string s2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                var response3 = new HttpResponseMessage(HttpStatusCode.OK);
                response3.Content = new StringContent(s2, Encoding.UTF8);
                return response3;

            }
			catch (UnauthorizedAccessException uae)
			{
				// Logs the Windows account the process runs under, since an access error here
				// usually concerns file or directory permissions of that account rather than the
				// web user.
				string username = WindowsIdentity.GetCurrent().Name;
                string s2 = Logic.ExceptionUtility.WriteExceptionToString(uae);
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), string.Format("UnAuthorizedAccessException. WinUser={0}, {1}", username, s2));

                DataRow r = dt.NewRow();
                r["errorMsg"] = "Failed to save uploaded file(s).";
                dt.Rows.Add(r);

                string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                var response2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response2.Content = new StringContent(json2, Encoding.UTF8);
                return response2;
            }
			catch (Exception ex)
			{
                // The full exception goes to the usage log; the client gets a short message, and
                // for database-write exceptions it also warns that the file may already have been
                // submitted.
                string s2 = Logic.ExceptionUtility.WriteExceptionToString(ex, true);
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), "Exception raised during upload handling. " + s2);

                string userMessage = "Upload failed.";
                string exceptionType = ex.GetType().Name;
                // Compares the exception type's simple name only, so the three database exception
                // types are recognised without referencing their assemblies.
                if(exceptionType == "DbUpdateException" || exceptionType == "UpdateException" || exceptionType == "SqlException")
                {
                    userMessage = "Error writing file conversion information to database. File may have been submitted for processing.";
                }

                DataRow r = dt.NewRow();
                r["errorMsg"] = userMessage;
                dt.Rows.Add(r);

                string json2 = DraroTra.Logic.JsonHelper.SerializeDataTableAsJsonString(dt);
                var response2 = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response2.Content = new StringContent(json2, Encoding.UTF8);
                return response2;
            }
		}
	}

}
