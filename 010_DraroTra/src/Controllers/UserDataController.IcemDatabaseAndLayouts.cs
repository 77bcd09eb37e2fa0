/*
 * Exposes HTTP endpoints for two things: one shared ICEM material database file kept under the
 * DataDir app setting, and the default layout choices stored as named settings in the application
 * database. Uploading or deleting the database requires the Admin or SubAdmin role, and setting
 * the site default layout requires Admin. Neither layout getter checks the caller. An upload is
 * first streamed into the ICEM directory under a temporary name, then the first file is copied
 * over database.icem and the temporary copy is removed. Layout values are returned as
 * form-url-encoded name/value pairs, and each change or failure is recorded through
 * UsageLogHelper.
 */
using Microsoft.AspNet.Identity;
using DraroTra.Logic;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using System.Net.Http.Formatting;

namespace DraroTra.Controllers
{
    public partial class UserDataController : ApiController
    {
        /// <summary>
        /// Save the request as the ICEM material database for sharing.
        /// The uploaded file replaces any existing database.
        /// </summary>
        [HttpPost, Route("databaseicem"), Route("database.icem"), EnableCors("*", "*", "*", "ETag")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> SetIcemMaterialDatabaseFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // A non-null result is returned as-is, so the request ends before the role or content
            // checks run.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
                return response;

            // Either role is enough. A signed-in caller in neither role gets 403 with no body.
            if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            // Only multipart bodies are accepted, because the stream provider below splits the
            // body into parts. Any other body gets 415 with an explanatory text.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
            // The directory is created when missing so the stream provider has somewhere to write
            // the incoming parts.
            string icemDir = Path.Combine(dataDir, "UserData", "ICEM");
            if (!Directory.Exists(icemDir))
                Directory.CreateDirectory(icemDir);

            // The provider writes each file part into icemDir under a generated local name, so the
            // temporary upload sits beside the final database.icem.
            MultipartFormDataStreamProvider streamProvider = new MultipartFormDataStreamProvider(icemDir);

            // The continuation runs once the whole body has been read and builds the response from
            // the outcome of that task.
            return await request.Content.ReadAsMultipartAsync(streamProvider)
                .ContinueWith(t =>
                {
                    // On a fault or cancellation, the flags are appended to the message with no
                    // separating space, for example "Upload failed.Faulted = True, Canceled =
                    // False". The failure event records the first saved local file name, or an
                    // empty string when no file was written.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        string info = string.Format("Faulted = {0}, Canceled = {1}",
                            t.IsFaulted, t.IsCanceled);

                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        UsageLogHelper.RecordFileUploadFailEvent(User.Identity.GetUserId(),
                            null, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");

                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent("Upload failed." + info, System.Text.Encoding.UTF8);
                        return response;
                    }

                    // A multipart body containing only form fields and no file parts leaves
                    // FileData empty and yields 400.
                    if (streamProvider.FileData.Count <= 0)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                        return response;
                    }

                    // Copy the file to the permanent location
                    string assetFileName = streamProvider.FileData[0].LocalFileName;

                    // Only FileData[0] is used.
                    try
                    {
                        string destFileName = Path.Combine(icemDir, "database.icem");
                        // File.Copy without the overwrite flag throws if the target exists, so the
                        // old database is deleted first. The delete only happens when the
                        // temporary file exists. If the temporary file is missing, the old
                        // database stays and Copy throws into the catch below.
                        if (File.Exists(assetFileName) && File.Exists(destFileName))
                            File.Delete(destFileName);
                        File.Copy(assetFileName, destFileName);
                        File.Delete(assetFileName);
                        // The logged file name is the generated temporary name, not the client's
                        // original file name, together with the uploader's user name.
                        UsageLogHelper.AddUsageLogEntry("ICEM Material Database", "File Saved",
                                 true, 2, User.Identity.GetUserId(),
                                 string.Format("File {0} uploaded by {1} was saved.",
                                 Path.GetFileName(assetFileName), User.Identity.GetUserName()));
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        response.Content = new StringContent("ICEM material database updated", Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the copy or delete is written to the usage log as
                        // text. The client receives only a generic 500 message without the
                        // exception detail.
                        string fileSaveError = ExceptionUtility.WriteExceptionToString(ex);
                        UsageLogHelper.AddUsageLogEntry("ICEM Material Database", "File Save Failed",
                                 true, 2, User.Identity.GetUserId(),
                                 string.Format("Exception raised: {0}.", fileSaveError));
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent("Failed to update ICEM material database", Encoding.UTF8);
                    }
                    return response;
                });
        }


        /// <summary>
        /// Delete the ICEM material database, so that clients will always get
        /// a 404 when requesting it
        /// </summary>
        [HttpDelete, Route("databaseicem"), Route("database.icem"), EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteIcemMaterialDatabaseFile(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Unlike the upload, no anonymous redirect runs first. A caller in neither role gets
            // 403.
            if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin")))
            {
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            string userId = User.Identity.GetUserId();

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            // Despite its name, this variable holds the full path of database.icem itself, not a
            // directory.
            string icemDir = Path.Combine(Path.Combine(dataDir, "UserData", "ICEM"), "database.icem");
            if (icemDir != null && File.Exists(icemDir))
            {
                // A failed delete is logged as DeleteFail, but the response is still 200 because
                // the status is set after the try/catch.
                try
                {
                    File.Delete(icemDir);
                    UsageLogHelper.AddUsageLogEntry("ICEM Material Database", "Deleted", true, 1, userId, "");
                }
                catch
                {
                    UsageLogHelper.AddUsageLogEntry("ICEM Material Database", "DeleteFail", true, 1, userId, "");
                }
                response = new HttpResponseMessage(HttpStatusCode.OK);
            }
            else
            {
                // Once the file is gone, every later delete returns 404.
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return response;
        }


        /// <summary>
        /// Retrieve the default model in the default experience for 
        /// the website to select when first loaded.
        /// </summary>
        [HttpGet, Route("DefaultLayout"), EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetDefaultLayoutInfo(HttpRequestMessage request)
        {
            string modelId = null;
            string experienceId = null;
            string experienceName = null;

            using (var context = new ApplicationDbContext())
            {
                // Each lookup writes into its ref variable, and each variable starts as null.
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutModelId", ref modelId);
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutExperienceId", ref experienceId);
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutExperienceName", ref experienceName);

            }

            // The capacity of 2 is only a starting size, and the list grows to hold three pairs.
            // With model id m1, experience id e7 and name Main Hall, the body is
            // DefaultLayoutModelId=m1&DefaultLayoutExperienceId=e7&DefaultLayoutExperienceName=Main+Hall.
            List<KeyValuePair<string, string>> nvc = new List<KeyValuePair<string, string>>(2);
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutModelId", modelId));
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutExperienceId", experienceId));
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutExperienceName", experienceName));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new FormUrlEncodedContent(nvc) };
        }


        /// <summary>
        /// Set the default model in the default experience for 
        /// the website to select when first loaded.
        /// 
        /// This only sets the Id of the model and the name of the
        /// experience;  the client fetches the actual experience
        /// content from the server itself.
        /// </summary>
        [HttpPost, Route("DefaultLayout"), EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage SetDefaultLayoutInfo(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
                return response;

            // This value is used by all sessions -- be careful
            if (!User.IsInRole("Admin"))
            {
                // Only Admin may change this value; SubAdmin is not enough, unlike the ICEM
                // endpoints.
                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return response;
            }

            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string fileDir = Path.Combine(dataDir, "UserData", "LayoutExperience");
            if (!Directory.Exists(fileDir))
                Directory.CreateDirectory(fileDir);

            // The Content-Type header may be absent. Falling back to an empty string makes the
            // JSON comparison below simply false instead of dereferencing null.
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

            NameValueCollection parsedFormData = null;
            // Form data is checked first, and JSON is parsed into the same NameValueCollection
            // shape. Any other media type leaves parsedFormData null.
            if (request.Content.IsFormData())
                parsedFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                parsedFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // FirstOrDefault takes the first value the helper returns for the key, or null when it
            // returns none.
            string modelid = WebApiHelper.GetValuesFromNvc(parsedFormData, "ModelId").FirstOrDefault();

            string experienceName = WebApiHelper.GetValuesFromNvc(parsedFormData, "ExperienceName").FirstOrDefault();

            // Make the change
            using (var context = new ApplicationDbContext())
            {
                // Only the model id and experience name are written. The DefaultLayoutExperienceId
                // setting that the getter returns is not updated by this method.
                TesSettingsHelper.UpdateValueByName(context, "DefaultLayoutModelId", modelid);
                TesSettingsHelper.UpdateValueByName(context, "DefaultLayoutExperienceName", experienceName);
            }

            // Log by name, modelid
            string what = string.Format("Model={0} Experience={1}", modelid, experienceName);
            // The log text pairs both values, for example "Model=m1 Experience=Main Hall".
            UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultLayout", true,
                     1, User.Identity.GetUserId(), what);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            return response;
        }


        /// <summary>
        /// Retrieve the default model in the default experience for 
        /// guides to select when first loaded.
        /// </summary>
        [HttpGet, Route("DefaultLayoutForGuides"), EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetDefaultLayoutForGuidesInfo(HttpRequestMessage request)
        {
            string modelId = null;
            string experienceId = null;
            string experienceName = null;

            using (var context = new ApplicationDbContext())
            {
                // These settings use the ForGuides prefix and are returned under the same prefixed
                // keys. No method in this controller writes them.
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutForGuidesModelId", ref modelId);
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutForGuidesExperienceId", ref experienceId);
                TesSettingsHelper.GetValueByName(context, "DefaultLayoutForGuidesExperienceName", ref experienceName);

            }

            // As in the site default getter, three pairs are added despite the capacity of 2. The
            // form-url-encoded body lets clients parse both layout responses the same way.
            List<KeyValuePair<string, string>> nvc = new List<KeyValuePair<string, string>>(2);
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutForGuidesModelId", modelId));
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutForGuidesExperienceId", experienceId));
            nvc.Add(new KeyValuePair<string, string>("DefaultLayoutForGuidesExperienceName", experienceName));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new FormUrlEncodedContent(nvc) };
        }
    }
}
