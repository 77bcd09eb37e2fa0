/*
 * Moves model files between this server and external processing servers, and keeps the list of
 * those servers, through a Web API under the ESP route prefix. Send reads a model id and data type
 * from a posted form and finds the matching CAD or experience file. It adds renderer
 * recommendations and experience metadata as numbered name/value pairs and passes everything to
 * FileConversionHelper. Receive takes multipart uploads back, either whole or as ranged chunks
 * that are recorded in the database and rebuilt once complete, then sends the file to BIN, output
 * or experience processing according to its DataType. Two more endpoints list the configured
 * servers with optional paging and submit a new list built from posted numbered entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Global;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    /// <summary>
    /// A web API controller that handles getting cad files back from external file processing and management of configured external file processing servers
    /// </summary>
    [RoutePrefix("ESP")]
    public class ExternalServerProcessingController : ApiController
    {
        /// <summary>
        /// Transfer a file to an external file processing program
        /// </summary>
        /// <param name="id">Model id (guid)</param>
        /// <param name="request">contains values Id, DataType, ExternalServerUrl and ExternalModelId in the form data.</param>
        /// <returns>OK if successful, otherwise not</returns>
        [HttpPost]
        [Route("Send/{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage SendToExternalServer(string id, HttpRequestMessage request)
        {
            // The response stays null while each guard passes; any guard that returns a non-null
            // response ends the request with that response unchanged.
            HttpResponseMessage response = null;

            // A non-null result means the caller is in neither the Admin nor the SubAdmin role,
            // and that redirect response is returned as is.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (response != null)
            {
                return response;
            }

            string callerUserId = User.Identity.GetUserId();
            Guid modelGuid;
            // A malformed URL id is logged as a failed model access and answered with 404 before
            // any form content is read.
            if (!Guid.TryParse(id, out modelGuid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(callerUserId, id, null, "Id is not a valid GUID");
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                return response;
            }
            // Rewrites the id in the Guid's default lowercase, hyphenated form, so
            // "{1A2B3C4D-0000-0000-0000-00000000ABCD}" becomes
            // "1a2b3c4d-0000-0000-0000-00000000abcd" for the lookups and the send below.
            id = modelGuid.ToString();
            MediaTypeHeaderValue contentTypeHeader = Request.Content.Headers.ContentType;
            // With no Content-Type header the media type becomes an empty string, so the JSON
            // branch below matches only an explicit application/json body.
            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";
            // If the body is not urlencoded form data, multipart or JSON, formData stays null and
            // the lookups below receive that null collection.
            NameValueCollection formData = null;
            if (Request.Content.IsFormData())
            {
                // HTML (old deprecated html post)
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (Request.Content.IsMimeMultipartContent())
            {
                // new post with multipart mime
                formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // JSON
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
                // hack for spin
                string modelId = WebApiHelper.GetValuesFromNvc(formData, "Id").FirstOrDefault();
                // The value "SpinFire XR Model" is mapped to BIN, so the file lookup, the renderer
                // recommendation step and the external send all treat it as a BIN file.
                string dataType = WebApiHelper.GetValuesFromNvc(formData, "DataType").FirstOrDefault();
                if (dataType == "SpinFire XR Model")
                {
                    dataType = "BIN";
                }
                string externalServerUrl = WebApiHelper.GetValuesFromNvc(formData, "ExternalServerUrl").FirstOrDefault();
                // The external server URL and external model id from the form are only starting
                // values; both are passed by reference to the send helper, which can replace them.
                string externalModelId = WebApiHelper.GetValuesFromNvc(formData, "ExternalModelId").FirstOrDefault();
                // The file is found using the form's Id field, not the URL id, while the BIN
                // renderer recommendations and the external send use the URL id.
                VRData hcd = new VRData(System.Text.Encoding.UTF8);
                FileInfo fi = null;
                // Any data type other than "Experience", including a missing one, is looked up as
                // a CAD binary.
                if (dataType != "Experience")
                {
                    fi = hcd.GetCadFileBinary(modelId);
                }
                else
                {
                    fi = hcd.GetExperienceFile(modelId);
                }
                // A missing file record or a path that no longer exists on disk is logged and
                // answered with 404, and nothing is sent or emailed.
                if ((fi == null) || !fi.Exists)
                {
                    string statusMessage = string.Format("Couldn't find file of type {0} for model \"{1}\" not sent.", dataType, id);
                    UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, statusMessage);
                    response = new HttpResponseMessage(HttpStatusCode.NotFound);
                    return response;
                }

                // Collects the extra fields that go with the file to the external server; it stays
                // empty for data types other than BIN and Experience.
                NameValueCollection or = new NameValueCollection();

                // BIN recommendations are read for the URL id, while the Experience branch below
                // reads them for the form Id.
                if (dataType == "BIN")
                {
                    using (var dc = new ApplicationDbContext())
                    {
                        DataTable rrDataTable = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(dc, id, false);
                        // Each row gets two indexed keys. Two recommendation rows give
                        // RendererRecommendation_Name_0, RendererRecommendation_Value_0,
                        // RendererRecommendation_Name_1 and RendererRecommendation_Value_1.
                        for (int i=0; i<rrDataTable.Rows.Count; i++)
                        {
                            DataRow row = rrDataTable.Rows[i];
                            string nameKey = $"RendererRecommendation_Name_{i}";
                            string valueKey = $"RendererRecommendation_Value_{i}";
                            // The as-string cast gives null for DBNull or non-string cells, so the
                            // key is still added but with a null value.
                            or.Add(nameKey, (row["Name"] as string));
                            or.Add(valueKey, (row["Value"] as string));
                        }
                    }
                }
                // This is a separate if rather than an else-if, but a single dataType value cannot
                // match both checks, so at most one block runs.
                if (dataType == "Experience")
                {
                    using (var dc = new ApplicationDbContext())
                    {
                        // When no ExperienceFile row has the given Id, the three Experience_ keys
                        // are left out, but the renderer recommendations are still collected.
                        ExperienceFile expfile = dc.ExperienceFiles.Where(a => a.Id == modelId).FirstOrDefault();
                        if (expfile != null)
                        {
                            or.Add("Experience_Name", expfile.Name);
                            or.Add("Experience_Type", expfile.Type);
                            or.Add("Experience_Desc", expfile.Description);
                        }

                        DataTable rrDataTable = RendererRecommendationHelper.GetExperienceRendererRecommendationsDataTable(dc, modelId, false);
                        for (int i = 0; i < rrDataTable.Rows.Count; i++)
                        {
                            DataRow row = rrDataTable.Rows[i];
                            string nameKey = $"RendererRecommendation_Name_{i}";
                            string valueKey = $"RendererRecommendation_Value_{i}";
                            or.Add(nameKey, (row["Name"] as string));
                            or.Add(valueKey, (row["Value"] as string));
                        }
                    }
                }

                // Both ref arguments may come back changed. The returned external model id becomes
                // the response body, and the returned URL is the one named in the notification
                // email.
                bool Succeeded = FileConversionHelper.SendModelToExternalServer(id, dataType, fi.FullName, or, ref externalModelId, ref externalServerUrl);
                // The notification email is sent whether or not the transfer succeeded.
                FileConversionHelper.SendEmail_OnSentModelFileToExternalServer(this.Request, externalServerUrl, User.Identity.GetUserName());
                if (Succeeded)
                {
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    // Success returns 200, with the external model id as a UTF-8 text body when
                    // one is known, and otherwise with no body.
                    if (externalModelId != null)
                    {
                        response.Content = new StringContent(externalModelId, System.Text.Encoding.UTF8);
                    }
                }
                else
                {
                    // A failed transfer returns 500 with no body; the reason is not passed back to
                    // the caller.
                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            
            return response;
        }

        /// <summary>
        /// Receive a CAD file from an external server
        /// </summary>
        /// <param name="request">The http request message from which content is fetched</param>
        /// <param name="id">(optional) the model id, will be present for searching of data type and filename from database table ModelFiles</param>
        /// <returns>OK if received.</returns>
        [HttpPost]
        [HttpPut]
        [Route("Receive/{id?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveFromExternalServer(HttpRequestMessage request, string id = null)
        {
            // These directories are assigned inside the try block, so any configuration or
            // filesystem failure while setting them up goes to the catch handlers.
            string dataDir, vrDataDir, expDataDir;
            HttpResponseMessage response = null;

            // Unlike Send, this endpoint also admits the ExternalProcessing role, so a processing
            // server can post its results back.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin", "ExternalProcessing" });
            if (response != null)
            {
                return response;
            }

            string userId = User.Identity.GetUserId();
            string userEmail = User.Identity.GetUserName();
            // Requests without content are turned away here, before the multipart check reads the
            // content headers.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            // Non-multipart bodies get 415 with a plain explanation, before any directory is
            // created.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            bool modelIdSupplied = false;
            Guid modelGuid;
            // Guid.TryParse returns false for a null id, so a missing id and a malformed id both
            // leave modelIdSupplied false; neither is rejected here.
            if (Guid.TryParse(id, out modelGuid))
            {
                modelIdSupplied = true;
                id = modelGuid.ToString();
            }
            // Set only in the BIN branches. When set, it is returned as the OK response body so
            // the sender learns which model id this server used.
            string hackToProvideModelIdBack = null;

            // Read the form data and return an async task.
            try
            {
                // Load application configuration
                dataDir = ConfigurationManager.AppSettings["DataDir"];
                // The VRData and ExperienceData subfolders are created under the configured
                // DataDir if missing. A missing DataDir setting makes Path.Combine throw, which
                // the general catch turns into a 500.
                vrDataDir = Path.Combine(dataDir, "VRData");
                if (!Directory.Exists(vrDataDir))
                {
                    Directory.CreateDirectory(vrDataDir);
                }
                expDataDir = Path.Combine(dataDir, "ExperienceData");
                if (!Directory.Exists(expDataDir))
                {
                    Directory.CreateDirectory(expDataDir);
                }

                bool detectedPartialUpload = false;
                if (request.Content.Headers.ContentRange != null)
                {
                    ContentRangeHeaderValue crhv = request.Content.Headers.ContentRange;
                    if (crhv.HasRange && crhv.HasLength)
                    {
                        detectedPartialUpload = true;
                    }
                }

                // old upload that was rejigged that somehow
                if (detectedPartialUpload == false)
                {

                    string fileGuid;
                    string rootPath;
                    bool directoryExists = false;
                    // New GUIDs are drawn until one names a folder that does not yet exist under
                    // VRData. That GUID is the provisional model id for a new BIN model.
                    do
                    {
                        fileGuid = Guid.NewGuid().ToString();
                        rootPath = Path.Combine(vrDataDir, fileGuid);
                        directoryExists = Directory.Exists(rootPath);
                    } while (directoryExists == true);
                    Directory.CreateDirectory(rootPath);  // potential race condition?

                    // hacked to save in BIN based on form data and existing directory
                    CustomMultipartFormDataStreamProvider provider = new CustomMultipartFormDataStreamProvider(rootPath);

                    // Read the files
                    return await request.Content.ReadAsMultipartAsync(provider).ContinueWith(t =>
                    {
                        // This continuation runs after the multipart body has been written to
                        // rootPath. An exception thrown inside it faults the awaited task and is
                        // rethrown within the try, so it reaches the catch blocks below.
                        if (!t.IsFaulted && !t.IsCanceled)
                        {
                            NameValueCollection formData = provider.FormData;
                            string dataType = WebApiHelper.GetValuesFromNvc(formData, "DataType").FirstOrDefault();
                            string experienceName = WebApiHelper.GetValuesFromNvc(formData, "Experience_Name").FirstOrDefault();
                            string experienceType = WebApiHelper.GetValuesFromNvc(formData, "Experience_Type").FirstOrDefault();
                            string experienceDesc = WebApiHelper.GetValuesFromNvc(formData, "Experience_Desc").FirstOrDefault();
                            List<KeyValuePair<string, string>> rendererRecommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
                            // An upload with form fields but no file parts gets 400 before any
                            // DataType check.
                            if (provider.FileData.Count <= 0)
                            {
                                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                                return response;
                            }

                            // output and experience files must belong to a known model
                            if (!modelIdSupplied && (dataType != "BIN"))
                            {
                                // Output and experience files need an existing model. Here only
                                // the first saved part is deleted before the 400, while a BIN
                                // upload without an id goes on to create a model under the
                                // provisional GUID.
                                File.Delete(provider.FileData[0].LocalFileName);
                                UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "FileRejected", true, 1, userId, "DataType was not 'BIN' but model id was not supplied");
                                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                response.Content = new StringContent("Model Id must be supplied in URL for output files and experience files", System.Text.Encoding.UTF8);
                                return response;
                            }

                            // With DataType "BIN" and a supplied id this produces: Request states
                            // that file is of type "BIN" and relates to model id "<id>" on this
                            // server. Without an id the sentence ends after the type.
                            string requestInfo = string.Format(" Request states that file is of type \"{0}\"", dataType ?? "(null)");
                            if (modelIdSupplied)
                            {
                                requestInfo += string.Format(" and relates to model id \"{0}\" on this server.", id);
                            }
                            else
                            {
                                requestInfo += ".";
                            }
                            // Only the first file part is processed from here on; any other parts
                            // stay where the provider saved them.
                            string savedFile = provider.FileData[0].LocalFileName;
                            UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "FileSaved", true, 2, User.Identity.GetUserId(), string.Format("File \"{0}\" uploaded by {1} was saved with model Id=\"{2}\".{3}", Path.GetFileName(savedFile), User.Identity.GetUserName(), fileGuid, requestInfo));

                            string targetFile = savedFile;
                            string modelId = (modelIdSupplied && (id != null)) ? id : null;
                            // With a model id, every type except Experience is moved into that
                            // model's folder, and MoveToModelFolder returns the new path by
                            // reference. BIN and Thumbnail then take the model id as fileGuid, so
                            // BIN processing updates the existing model instead of the provisional
                            // one.
                            if ((modelId != null) && (dataType != "Experience"))
                            {
                                string destFile = null;
                                FileConversionHelper.MoveToModelFolder(modelId, vrDataDir, targetFile, ref destFile);
                                targetFile = destFile;
                                if ((dataType == "BIN") || (dataType == "Thumbnail"))
                                {
                                    fileGuid = modelId;
                                }
                            }

                            string modelname = null;
                            using (var dc = new ApplicationDbContext())
                            {
                                // Dispatch by DataType: BIN goes to BIN processing under fileGuid,
                                // and Experience goes to experience processing with the
                                // ExperienceData folder. A Thumbnail is only moved and logged. Any
                                // other value, including null (which can only get here when an id
                                // was supplied), is processed as an output file of that type.
                                if (dataType == "BIN")
                                {
                                    FileConversionHelper.ProcessBinResultFileFromExternalServer(dc, fileGuid, targetFile, userId, rendererRecommendations, userEmail);
                                    hackToProvideModelIdBack = fileGuid;
                                }
                                else if ((dataType != "Thumbnail") && (dataType != "Experience"))
                                {
                                    FileConversionHelper.ProcessOutputResultFileFromExternalServer(dc, modelId, targetFile, dataType);
                                }
                                else if ((dataType == "Experience"))
                                {
                                    FileConversionHelper.ProcessExperienceResultFileFromExternalServer(dc, modelId, targetFile, experienceName, experienceType, experienceDesc, rendererRecommendations, expDataDir);
                                }

                                // This entry is written for every type, including a Thumbnail that
                                // had no processing step; the model id shows as empty when none
                                // was supplied.
                                UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "DataReceived", false, 2, null, $"{dataType} file '{Path.GetFileName(targetFile)}' received for model {modelId}");
                            }

                            // The processing helpers' results are not checked, so the caller gets
                            // 200 once dispatch returns without throwing.
                            response = new HttpResponseMessage(HttpStatusCode.OK);
                            if (hackToProvideModelIdBack != null)
                            {
                                response.Content = new StringContent(hackToProvideModelIdBack, System.Text.Encoding.UTF8);
                            }
                            // The received-file email is sent after every successful whole upload,
                            // just before the response is returned.
                            FileConversionHelper.SendEmail_OnModelReceivedFromExternalServer(this.Request, User.Identity.GetUserName(), modelname);
                            return response;
                        }

                        // Reached when the multipart read faulted or was cancelled. t.Exception is
                        // null for a cancellation, and the failure event records the first part's
                        // local file name, or an empty string if no part was saved.
                        DraroTra.Logic.ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(), fileGuid, provider.FileData.Count > 0 ? provider.FileData[0].LocalFileName : "");

                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        return response;
                    });
                }
                else
                {

                    // looks like a chunked file (Uploading large files - https://docs.microsoft.com/en-us/aspnet/web-api/overview/advanced/sending-html-form-data,-part-1)


                    // http://stackoverflow.com/questions/12436699/upload-large-file-in-asp-net-web-api

                    string partialUploadsDir = Path.Combine(dataDir, "PartialUploads");
                    // Chunks from separate requests are collected in one shared PartialUploads
                    // folder under DataDir, not in a folder per upload.
                    if (!Directory.Exists(partialUploadsDir))
                    {
                        Directory.CreateDirectory(partialUploadsDir);
                    }
                    // The standard provider gives each saved part a generated local name. That
                    // name without its extension becomes the chunk record's Id.
                    var provider = new MultipartFormDataStreamProvider(partialUploadsDir);

                    // Read the files
                    return await request.Content.ReadAsMultipartAsync(provider).ContinueWith(t =>
                    {
                        if (!t.IsFaulted && !t.IsCanceled)
                        {
#pragma warning disable CS0219 // Variable is assigned but its value is never used
                            NameValueCollection formData = provider.FormData;
                            string dataType = WebApiHelper.GetValuesFromNvc(formData, "DataType").FirstOrDefault();
                            string experienceName = WebApiHelper.GetValuesFromNvc(formData, "Experience_Name").FirstOrDefault();
                            string experienceType = WebApiHelper.GetValuesFromNvc(formData, "Experience_Type").FirstOrDefault();
                            string experienceDesc = WebApiHelper.GetValuesFromNvc(formData, "Experience_Desc").FirstOrDefault();
                            // StartTime is stored as the chunk's UploadInstanceId, beside the file
                            // name and byte range.
                            string uploadStartTime = WebApiHelper.GetValuesFromNvc(formData, "StartTime").FirstOrDefault();
#pragma warning restore CS0219 // Variable is assigned but its value is never used

                            List<KeyValuePair<string, string>> rendererRecommendations = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);

                            // Without file parts the request falls through to the 400 "No files
                            // received" response below.
                            if (provider.FileData.Count > 0)
                            {
// some javascript file uploaders send file name misformatted
                                string chunkName = null;
                                // The request-level file name is tried in this order: a parsed
                                // filename* value, a raw filename* parameter decoded as RFC 5987,
                                // then the plain filename, each with quotes and spaces trimmed.
                                // The result is used only in the all-chunks-received log entry.
                                if (request.Content.Headers.ContentDisposition?.FileNameStar != null)
                                {
                                    chunkName = request.Content.Headers.ContentDisposition.FileNameStar.Trim('\'', '"', ' ');
                                }
                                else if (request.Content.Headers.ContentDisposition?.Parameters.Where(a => String.Compare(a.Name, "filename*", true) == 0).Any() == true)
                                {
                                    chunkName = WebApiHelper.DecodeRfc5987(request.Content.Headers.ContentDisposition.Parameters.Where(a => String.Compare(a.Name, "filename*", true) == 0).Select(a => a.Value).FirstOrDefault());
                                }
                                else if (request.Content.Headers.ContentDisposition?.FileName != null)
                                {
                                    chunkName = request.Content.Headers.ContentDisposition.FileName.Trim('\'', '"', ' ');
                                }
                                // Missing request-level range values become -1. They are used only
                                // for parts that carry no Content-Range of their own.
                                long contentLength = request.Content.Headers.ContentRange.Length ?? -1;
                                long rangeFrom = request.Content.Headers.ContentRange.From ?? -1;
                                long rangeTo = request.Content.Headers.ContentRange.To ?? -1;
                                string modelname = null;
                                foreach (MultipartFileData file in provider.FileData)
                                {
                                    // Each part's own Content-Disposition file name and
                                    // Content-Range take precedence over the request-level values
                                    // taken above.
                                    string localName = file.Headers.ContentDisposition.FileName.Trim('\'', '"', ' ');
                                    long fileLength = file.Headers.ContentRange != null ? file.Headers.ContentRange.Length ?? -1 : contentLength;
                                    long rangeStart = file.Headers.ContentRange != null ? file.Headers.ContentRange.From ?? -1 : rangeFrom;
                                    long rangeEnd = file.Headers.ContentRange != null ? file.Headers.ContentRange.To ?? -1 : rangeTo;
                                    string localChunkName = file.LocalFileName;

                                    UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "FileChunkSaved", true, 2, User.Identity.GetUserId(), string.Format("Chunk of file {0} (bytes {1} to {2} of {3}) uploaded by {4}.", localName, rangeStart, rangeEnd, fileLength, User.Identity.GetUserName()));

                                    // make post data available
                                    StringBuilder kvpSB = new StringBuilder();
                                    // Rebuilds the posted fields as key=value pairs joined by
                                    // ampersands, skipping ASP.NET WebForms state fields.
                                    // DataType=BIN and StartTime=42 give
                                    // "DataType=BIN&StartTime=42", with values written as-is,
                                    // without encoding.
                                    foreach (string key in formData.AllKeys)
                                    {
                                        if ((key == "__EVENTVALIDATION") || (key == "__VIEWSTATEGENERATOR") || 
                                            (key == "__EVENTTARGET") || (key == "__EVENTARGUMENT") || (key == "__VIEWSTATE"))
                                        {
                                            continue;
                                        }
                                        
                                        // A key posted more than once yields one pair for each of
                                        // its values.
                                        string[] vals = formData.GetValues(key);
                                        foreach (string val in vals)
                                        {
                                            if (kvpSB.Length > 0)
                                            {
                                                kvpSB.Append("&");
                                            }
                                            kvpSB.AppendFormat("{0}={1}", key, val);
                                        }
                                    }

                                    using (var dc = new ApplicationDbContext())
                                    {
                                        // ReceiveDate is local server time. FileSize and the range
                                        // come from the part's header or from the request-level
                                        // fallback, so they may be -1.
                                        var chunk = new UploadedFileChunk
                                        {
                                            Id = Path.GetFileNameWithoutExtension(localChunkName),
                                            FileName = localName,
                                            FileSize = fileLength,
                                            RangeFrom = rangeStart,
                                            RangeTo = rangeEnd,
                                            ReceiveDate = System.DateTime.Now,
                                            UserId = User.Identity.GetUserId(),
                                            FormData = kvpSB.ToString(),
                                            UploadInstanceId = uploadStartTime,
                                        };
                                        dc.UploadedFileChunks.Add(chunk);
                                        // The chunk is saved before the completeness check, so it
                                        // is already stored when that check runs on the same
                                        // context.
                                        dc.SaveChanges();

                                        // search and attempt to reassemble
                                        List<UploadedFileChunk> foundChunks = new List<UploadedFileChunk>();
                                        // When the check returns true, it has filled foundChunks
                                        // by reference with the chunks to rebuild from. Otherwise
                                        // this request stops here and still gets 200, with no
                                        // body.
                                        if (FileConversionHelper.HaveReceivedAllChunksOfUploadedFile(dc, chunk, partialUploadsDir, ref foundChunks))
                                        {
                                            UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "AllChunksReceived", false, 2, null, string.Format("All chunks of {0} have been received will reassemble.", chunkName));

                                            // reassemble file here in a new directory

                                            string fileGuid;
                                            string rootPath;
                                            bool directoryExists = false;
                                            // Chooses a fresh, unused VRData folder for the
                                            // rebuilt file, in the same way as the whole-upload
                                            // path.
                                            do
                                            {
                                                fileGuid = Guid.NewGuid().ToString();
                                                rootPath = Path.Combine(vrDataDir, fileGuid);
                                                directoryExists = Directory.Exists(rootPath);
                                            } while (directoryExists == true);
                                            Directory.CreateDirectory(rootPath);  // potential race condition?

                                            // The rebuilt file keeps the chunk's recorded file
                                            // name, with Path.GetFileName removing any directory
                                            // part the client sent.
                                            string targetFile = Path.Combine(rootPath, Path.GetFileName(chunk.FileName));
                                            // Stored chunks are cleared only after a successful
                                            // rebuild. A failed rebuild returns 500 straight away
                                            // and leaves the chunk records and files in place.
                                            if (FileConversionHelper.CreateFileFromUploadedChunks(targetFile, partialUploadsDir, foundChunks))
                                            {
                                                // clear out uploaded chunks
                                                FileConversionHelper.ClearUploadedChunks(dc, partialUploadsDir, foundChunks);
                                            }
                                            else
                                            {
                                                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                                response.Content = new StringContent("Upload failed.", System.Text.Encoding.UTF8);
                                                return response;
                                            }

                                            // if the URL contains a model Id then use it, this model id is relevant for those 
                                            //   whose models are known but external server won't send back

                                            string modelId = (modelIdSupplied && (id != null)) ? id : null;
                                            // Same move rule as for whole uploads: with a model
                                            // id, non-experience files go into the model's folder,
                                            // and BIN and Thumbnail take that id as fileGuid.
                                            if ((modelId != null) && (dataType != "Experience"))
                                            {
                                                string destFile = null;
                                                FileConversionHelper.MoveToModelFolder(modelId, vrDataDir, targetFile, ref destFile);
                                                targetFile = destFile;
                                                if ((dataType == "BIN") || (dataType == "Thumbnail"))
                                                {
                                                    fileGuid = modelId;
                                                }
                                            }

                                            if (dataType == "BIN")
                                            {
                                                FileConversionHelper.ProcessBinResultFileFromExternalServer(dc, fileGuid, targetFile, userId, rendererRecommendations, userEmail);
                                                hackToProvideModelIdBack = fileGuid;
                                                // The model name comes from ModelFiles by the
                                                // supplied id, so it is null when no id was given or
                                                // no row matches; it is used only in the email.
                                                modelname = dc.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();
                                            }
                                            else if ((dataType != "Thumbnail") && (dataType != "Experience"))
                                            {
                                                FileConversionHelper.ProcessOutputResultFileFromExternalServer(dc, modelId, targetFile, dataType);
                                            }
                                            else if ((dataType == "Experience"))
                                            {
                                                FileConversionHelper.ProcessExperienceResultFileFromExternalServer(dc, modelId, targetFile, experienceName, experienceType, experienceDesc, rendererRecommendations, expDataDir);
                                            }

                                            // Logged once per rebuilt file, after the
                                            // type-specific processing has finished.
                                            UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "DataReceived", false, 2, null, $"{dataType} file '{Path.GetFileName(targetFile)}' received for model {modelId}");
                                        }
                                    }
                                }

                                // this is really crap legacy handling as it inhibits receiving a model file to replace
                                //   send to processing then un-named result posting (need new Xapi)
                                response = new HttpResponseMessage(HttpStatusCode.OK);
                                // Every accepted chunk request ends with 200. Only the request
                                // that completes a BIN file carries the model id in the body.
                                if (hackToProvideModelIdBack != null)
                                {
                                    response.Content = new StringContent(hackToProvideModelIdBack, System.Text.Encoding.UTF8);
                                }
                                // This email is sent for every accepted chunk request, including
                                // those that did not complete the file, with modelname null unless
                                // a BIN file was rebuilt.
                                FileConversionHelper.SendEmail_OnModelReceivedFromExternalServer(this.Request, User.Identity.GetUserName(), modelname);
                                return response;
                            }

                            // A successful multipart read that contained no file parts gets 400.
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                            return response;
                        }

                        // Reached when reading the chunk's multipart body faulted or was
                        // cancelled; t.Exception is null in the cancelled case.
                        DraroTra.Logic.ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");

                        // Unlike the whole-upload path, this failure entry has no file name or
                        // chunk id, only the uploading user.
                        UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "FileChunkSaveFailed", true, 2, User.Identity.GetUserId(), $"Chunk of file uploaded by {User.Identity.GetUserName()} failed to upload.");

                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        return response;
                    });

                }
            }
            catch (UnauthorizedAccessException ua)
            {
                // Records the Windows account the process runs under, next to the exception text,
                // for this access failure.
                string account = WindowsIdentity.GetCurrent().Name;
                string exceptionMessage = ExceptionUtility.WriteExceptionToString(ua);
                UsageLogHelper.AddUsageLogEntry("FileUploadError", "Error", true, 2, User.Identity.GetUserId(), $"UnAuthorizedAccessException. WinUser={account} {exceptionMessage}");

                // The error body is a one-row "files" table serialized to JSON with only the error
                // column filled; the general handler below returns the same shape.
                DataTable dataTable = new DataTable("files");
                dataTable.Columns.Add("name", typeof(string));
                dataTable.Columns.Add("size", typeof(int));
                dataTable.Columns.Add("jobId", typeof(int));
                dataTable.Columns.Add("error", typeof(string));
                DataRow row = dataTable.NewRow();
                row["error"] = "Upload failed.";
                dataTable.Rows.Add(row);
                string responseString = JsonHelper.SerializeDataTableAsJsonString(dataTable, true, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(responseString, System.Text.Encoding.UTF8);
                return response;
            }
            catch (Exception ex)
            {
                // Any other failure, including one rethrown from a faulted continuation, is logged
                // with full exception detail and answered with the same JSON error body.
                string exceptionMessage = ExceptionUtility.WriteExceptionToString(ex, true);
                UsageLogHelper.AddUsageLogEntry("ExternalResultLoad", "Error", true, 2, User.Identity.GetUserId(), $"Exception raised during upload handling. {exceptionMessage}");

                DataTable dataTable = new DataTable("files");
                dataTable.Columns.Add("name", typeof(string));
                dataTable.Columns.Add("size", typeof(int));
                dataTable.Columns.Add("jobId", typeof(int));
                dataTable.Columns.Add("error", typeof(string));
                DataRow row = dataTable.NewRow();
                row["error"] = "Upload failed.";
                dataTable.Rows.Add(row);
                string responseString = JsonHelper.SerializeDataTableAsJsonString(dataTable, true, true, false, true);
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(responseString, System.Text.Encoding.UTF8);
                return response;
            }
        }

        /// <summary>
        /// Returns a list of the stored external servers to which model files may be sent for treatment
        /// </summary>
        /// <param name="request">HTTP request</param>
        /// <returns>The list of external file servers and types (currently only have file processors, but could be site content indexers etc.)</returns>
        [HttpGet]
        [Route("ExternalServers")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnNonProcExternalDirList(HttpRequestMessage request)
        {
            // The client picks the format of the result (XML or JSON) through the Accept header.
            // see http://stackoverflow.com/questions/3359321/asp-net-web-api-specify-format
            string ReturnContentType = "application/xml";
            // XML is the default. JSON is chosen only when an Accept entry is exactly
            // application/json, so wildcards or other JSON types still get XML.
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => (a.MediaType == "application/json")).Any())
                {
                    ReturnContentType = "application/json";
                }
            }

            string callerUserId = User.Identity.GetUserId();
            string callerUserName = User.Identity.GetUserName();

            // Parsing those url query parameters
            // Example for those parameters included in the URL by bootstrap table
            int limit = -1;
            // -1 marks a paging value the query string did not supply; paging applies below only
            // when both are set.
            int offset = -1;
            string sort = "ModifiedDate";
            string orderBy = "desc";
            string search = null;
            Dictionary<string, object> filterValues = null;

            // The helper fills these values by reference from the query string; blank sort or
            // order values are then reset to their defaults.
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort, ref orderBy, ref search, ref filterValues);
            if (String.IsNullOrWhiteSpace(sort))
            {
                sort = "ModifiedDate";
            }
            if (String.IsNullOrWhiteSpace(orderBy))
            {
                orderBy = "desc";
            }
            // Example for other parameters that may be included in URL address query parameters
            KeyValuePair<string, string>[] queryParams = request.GetQueryNameValuePairs().ToArray();

            // Transform the DataTable into xml or json to send back to webpage
            DataTable dataTable = Global.ExternalFileProcessingHelper.GetExternalServerDataTable();
            // The full row count is taken before paging, so a paged response can still report the
            // total.
            int fullResultsRowCount = dataTable.Rows.Count;
            bool isPagedResult = false;
            // Offset 20 and limit 10 over 25 stored servers return rows 21 to 25 (five rows), with
            // 25 reported as the total.
            if ((limit != -1) && (offset != -1))
            {
                isPagedResult = true;
                // Return only those rows available after the offset
                DataTable remainingDataTable = dataTable.Clone();
                // Rows are copied with ImportRow into a clone that has the same columns, and the
                // full table is then disposed and replaced by that copy.
                DataRow[] rdataRows = dataTable.Rows.Cast<DataRow>().Skip(offset).Take(limit).ToArray<DataRow>();
                foreach (DataRow drow in rdataRows)
                {
                    remainingDataTable.ImportRow(drow);
                }

                dataTable.Dispose();
                dataTable = remainingDataTable;
            }
           
            // Return xml or json
            if (ReturnContentType.Contains("application/json"))
            {
                // Both serializers receive the paged flag and the full row count, so callers can
                // page through the list.
                return WebApiHelper.DataTableToJsonResponse(dataTable, isPagedResult, fullResultsRowCount, true);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dataTable, "ExternalServer", true, isPagedResult, fullResultsRowCount);
            }
        }

        /// <summary>
        /// Set the allowable external servers for file processing 
        /// </summary>
        /// <param name="request">contains list of any named external server and type pairs (processors of a certain type of file) that are to be added or updated to the the list of allowable external servers</param>
        /// <returns>HTTP OK or not</returns>
        [HttpPost]
        [Route("ExternalServers")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage UpdateNonProcExternalDirList(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            //system controls edit should be admin
            string[] requiredRoles = new string[] { "Admin", "SubAdmin" };

            // Changing the server list needs the Admin or SubAdmin role, the same as sending
            // files.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, requiredRoles);
            if (response != null)
            {
                return response;
            }

            // Requests without content are answered by the null-content redirect before the
            // content type is read.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            MediaTypeHeaderValue contentTypeHeader = request.Content.Headers.ContentType;

            string contentType = contentTypeHeader != null && contentTypeHeader.MediaType != null ? contentTypeHeader.MediaType : "";
            string callerUserId = User.Identity.GetUserId();
            NameValueCollection formData = null;
            // Only urlencoded form data and JSON are parsed here; any other content type leaves
            // formData null before the index scan below.
            if (request.Content.IsFormData())
            {
                // HTML(old)
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // JSON
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            List<KeyValuePair<string, string>> extSrvList = new List<KeyValuePair<string, string>>();
            // Each index i from the ExternalServer_URL_ keys is paired with ExternalServer_Type_i.
            // ExternalServer_URL_0 and ExternalServer_Type_0 make one (type, URL) entry.
            foreach (int i in WebApiHelper.GetIndicesFromNvc(formData, "ExternalServer_URL_"))
            {
                // Get the keys of the numbered external server entry in the form data
                string extTypeKey = String.Format("ExternalServer_Type_{0}", i);
                string extUrlKey = String.Format("ExternalServer_URL_{0}", i);
                string extType = WebApiHelper.GetValuesFromNvc(formData, extTypeKey).FirstOrDefault();
                string extUrl = WebApiHelper.GetValuesFromNvc(formData, extUrlKey).FirstOrDefault();
                // Entries with a blank URL are dropped; the type value is kept even when it is
                // null.
                if (!String.IsNullOrWhiteSpace(extUrl))
                {
                    // remove any stray commas from the url
                    if (extUrl.Contains(","))
                    {
                        // Every comma is removed from the URL, so "srv,01" is stored as "srv01".
                        extUrl = extUrl.Replace(",", "");
                    }
                    extSrvList.Add(new KeyValuePair<string, string>(extType, extUrl));
                }
            }

            // The helper receives the whole collected list, which is empty when no usable entries
            // were posted.
            Global.ExternalFileProcessingHelper.UpdateSavedExternalServerUrls(extSrvList);

            // OK is returned once the helper call returns, without reporting how many entries were
            // saved.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            return response;
        }
    }

}
