/*
 * Handles three checklist HTTP endpoints, and each one first checks a checklist license flag, then
 * runs role and request-body checks through WebApiHelper. UploadAdhocChecklist streams a multipart
 * upload into the Comments data folder and renames the file to a fresh GUID. It then saves a
 * comment row, opens the file as a zip, reads Name, Summary and Description from the first
 * non-empty XML entry, and saves a template instance plus a link row that points back at the
 * comment. NewChecklistTemplate reads a name and descriptions from a form, multipart or JSON body
 * and passes them to ExperienceDataHelper. ReceiveTemplate stores an uploaded template in its own
 * GUID folder under Templates, creates or updates a TemplateFile row, and on an overwrite refills
 * the existing record's folder; both upload endpoints do their work inside a continuation on the
 * multipart read.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.EFModels.Newsletter;
using DraroTra.EFModels.Untracked;
using DraroTra.Logic;
using DraroTra.WebAPIModels;
using System.Web.Http.Cors;
using System.Data.Entity.Infrastructure;
using System.Threading;
using Azure.Identity;
using System.Data.Entity.Migrations;
using System.Security.Claims;
using Microsoft.AspNet.Identity;
using DraroTra.Logic.MultiUserSessions;
using Microsoft.Owin;
using Microsoft.AspNet.Identity.Owin;
using Brotli;
using static System.Net.Mime.MediaTypeNames;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {

        #region MultiUser user session comments, i.e. checklist item marked as done or not done
        /// <summary>
        /// The endpoint answers at the absolute path /MultiUserSession/UploadAdhocChecklist,
        /// because the ~ prefix skips any route prefix, and also at the relative route. CORS
        /// accepts any origin, header and method, and lets browser code read the ETag response
        /// header.
        /// </summary>
        [HttpPost]
        [Route("~/MultiUserSession/UploadAdhocChecklist")]
        [Route("UploadAdhocChecklist")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> UploadAdhocChecklist(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // The license check runs before any identity or role check, so an unlicensed server
            // answers 501 Not Implemented to every caller.
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return response;
            }

            var allowedRoles = new [] { "Admin", "SubAdmin", "CadFileUploader", "ProgramManager" };
            // A non-null result is a ready-made rejection for a user outside all four roles and is
            // returned unchanged. Null means the caller may go on.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (response != null)
            {   return response; }

            // Same pattern for a request with no body; this runs before any directory is created.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {   return response; }


            // Uploads live under the DataDir app setting. If that setting is missing, Path.Combine
            // gets null and throws ArgumentNullException before the emptiness check below.
            var dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
            if (!string.IsNullOrEmpty(dataDir) && !Directory.Exists(dataDir))
            {   Directory.CreateDirectory(dataDir);   }

#pragma warning disable 618
            // This one GUID is the stored file's name, the comment row's Id and the CommentId of
            // the template-instance link row, which is how the instance finds its file.
            var fileGuid = Guid.NewGuid().ToString();
#pragma warning restore 618

            // All ad hoc checklist files land flat in this one folder, and their GUID names keep
            // them from colliding.
            var uploadDir = Path.Combine(dataDir, "Comments");
            if (!Directory.Exists(uploadDir))
            {   Directory.CreateDirectory(uploadDir);   }

            // As the body is read, the provider writes each file part into uploadDir under a
            // temporary name. FormData and FileData are filled only once the read task completes.
            var streamProvider = new CustomMultipartFormDataStreamProvider(uploadDir);
            // The continuation gets the finished read task and builds the whole response inside
            // it; awaiting the ContinueWith task hands that response to Web API. An exception
            // thrown inside the lambda faults that task and comes out of the await, not as one of
            // the responses built here.
            return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
            {
                if (!t.IsFaulted && !t.IsCanceled)
                {
                    var formData = streamProvider.FormData;
                    // The display name comes from the form, while the user id comes from the
                    // authenticated identity.
                    var author = WebApiHelper.GetValuesFromNvc(formData, "Author").FirstOrDefault();

                    var authorId = User.Identity.GetUserId();
                    var modelId = WebApiHelper.GetValuesFromNvc(formData, "ModelId").FirstOrDefault();
                    // ModelId falls back to a field called Model, so either key works. For
                    // example, a form with only Model=abc gives modelId "abc".
                    if (string.IsNullOrWhiteSpace(modelId))
                    {   modelId = WebApiHelper.GetValuesFromNvc(formData, "Model").FirstOrDefault();   }
                    
                    var componentInstanceId = WebApiHelper.GetValuesFromNvc(formData, "ComponentInstanceId").FirstOrDefault();
                    var sessionName = WebApiHelper.GetValuesFromNvc(formData, "SessionName").FirstOrDefault();
                    var sessionInstanceId = WebApiHelper.GetValuesFromNvc(formData, "SessionInstanceId").FirstOrDefault();

                    var commentType = WebApiHelper.GetValuesFromNvc(formData, "CommentType").FirstOrDefault();
                    // CommentType falls back to a field called Type in the same way.
                    if (string.IsNullOrWhiteSpace(commentType))
                    {   commentType = WebApiHelper.GetValuesFromNvc(formData, "Type").FirstOrDefault();  }
                    if (string.IsNullOrWhiteSpace(commentType) && commentType != null) { commentType = null; }

                    // The saved comment and template instance are always typed Checklist, because
                    // this assignment replaces whatever CommentType or Type the form sent.
                    commentType = "Checklist";

                    var placementType = WebApiHelper.GetValuesFromNvc(formData, "PlacementType").FirstOrDefault();
                    var experienceName = WebApiHelper.GetValuesFromNvc(formData, "ExperienceName").FirstOrDefault();
                    var experienceData = WebApiHelper.GetValuesFromNvc(formData, "ExperienceData").FirstOrDefault();

                    // ParseVectorXyz reads each pose vector from the form. A null result counts as
                    // missing in the check below, and the saved row later reads indexes 0 to 2 of
                    // each array.
                    var userPosition = ParseVectorXyz("UserPosition", formData);
                    var userRotation = ParseVectorXyz("UserRotation", formData);
                    var modelPosition = ParseVectorXyz("ModelPosition", formData);
                    var modelRotation = ParseVectorXyz("ModelRotation", formData);
                    var displayOffset = ParseVectorXyz("DisplayOffset", formData);

                    // DisplayOffset is the only optional vector. When it is absent it defaults to
                    // the origin, so the three DisplayOffset columns always get values.
                    if (displayOffset == null)
                    { displayOffset = new double[] { 0, 0, 0 }; }

                    // Required fields are the session name, the author, the model id and the four
                    // pose vectors. ComponentInstanceId, SessionInstanceId, placement and
                    // experience fields may be missing.
                    if (string.IsNullOrWhiteSpace(sessionName) || string.IsNullOrWhiteSpace(author) || string.IsNullOrWhiteSpace(modelId) || userPosition == null || userRotation == null || modelPosition == null || modelRotation == null)
                    {
                        // Each missing field adds its name with a leading space, and each present
                        // one adds null, which string.Format prints as nothing. For example,
                        // missing Author and ModelRotation gives "Request was missing required
                        // form data:  AuthorName ModelRotation".
                        var s = string.Format("Request was missing required form data: {0}{1}{2}{3}{4}{5}{6}",
                        string.IsNullOrWhiteSpace(sessionName) ? " SessionName" : null,
                        string.IsNullOrWhiteSpace(author) ? " AuthorName" : null,
                        string.IsNullOrWhiteSpace(modelId) ? " ModelId" : null,

                        userPosition == null ? " UserPosition" : null,
                        userRotation == null ? " UserRotation" : null,
                        modelPosition == null ? " ModelPosition" : null,
                        modelRotation == null ? " ModelRotation" : null);

                        // The same text goes to the usage log under the AdhocChecklistUploadFailed
                        // event before the 400 reply.
                        UsageLogHelper.AddUsageLogEntry("MultiUserSession", "AdhocChecklistUploadFailed", true, 2, User.Identity.GetUserId(), s);

                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("Invalid input. " + s);
                        return response;
                    }

                    string originalFilename = null;
                    FileInfo uploadedFile = null;
                    // Only the first file part is used. It is copied, with no extension, to a name
                    // equal to fileGuid in the same folder. The temporary file is deleted only
                    // once the copy exists.
                    if (streamProvider.FileData.Count > 0)
                    {
                        var currentFile = streamProvider.FileData[0].LocalFileName;
                        var newFilename = fileGuid;
                        var path = Path.GetDirectoryName(currentFile);
                        var newPath = Path.Combine(path, newFilename);
                        File.Copy(currentFile, newPath);

                        if (File.Exists(newPath))
                        {
                            File.Delete(currentFile);
                        }

                        uploadedFile = new FileInfo(newPath);

                        // The client's file name is kept only to supply FileExtension.
                        // Content-Disposition file names usually arrive in quotes, which Trim
                        // removes, so a quoted "list.zip" yields .zip.
                        originalFilename = streamProvider.FileData[0].Headers.ContentDisposition.FileName;
                        originalFilename = originalFilename.Trim('\"', '\'');
                    }

                    MultiUserSession session = null;
                    // When the client sends no instance id, the session is looked up by name and
                    // its InstanceId is copied into the comment row; if no session matches, the id
                    // stays null. An instance id that was sent is used as is.
                    if (sessionInstanceId == null)
                    {
                        session = Global.MultiUserSessionManager.GetSession(sessionName);
                        if (session != null)
                        { sessionInstanceId = session.InstanceId;  }
                    }
                    else
                    {
                        session = Global.MultiUserSessionManager.GetSessionInstance(sessionInstanceId);
                    }

                    //Create db records
                    string resultMsg = null, modelName = null;
                    // This one context makes two SaveChanges calls. The first commits the comment
                    // row by itself, and the second commits the template instance and its file
                    // link together.
                    using (var context = new ApplicationDbContext())
                    {
                        // An unknown model id leaves ModelName null but does not stop the upload.
                        modelName = context.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();

                        //Save comment record
                        var commentRec = new MultiUserSessionComment()
                        {
                            Id = fileGuid,
                            AuthorName = author,
                            AuthorUserId = authorId,

                            SessionName = sessionName,
                            SessionInstanceId = sessionInstanceId,

                            ModelName = modelName,
                            ModelId = modelId,
                            ComponentInstanceId = componentInstanceId,


                            Type = commentType,
                            Text = "", //Description is always "", checklists should no longer have a description

                            CreatedDate = DateTime.Now,
                            ModifiedDate = DateTime.Now,
                            ModifiedByUserId = authorId,

                            FileSize = uploadedFile != null ? uploadedFile.Length : 0,
                            FileExtension = Path.GetExtension(originalFilename),

                            ExperienceName = experienceName,
                            ExperienceData = experienceData,

                            UserPosX = userPosition[0],
                            UserPosY = userPosition[1],
                            UserPosZ = userPosition[2],

                            UserRotX = userRotation[0],
                            UserRotY = userRotation[1],
                            UserRotZ = userRotation[2],

                            ModelPosX = modelPosition[0],
                            ModelPosY = modelPosition[1],
                            ModelPosZ = modelPosition[2],
                            ModelRotX = modelRotation[0],
                            ModelRotY = modelRotation[1],
                            ModelRotZ = modelRotation[2],
                            PlacementType = placementType,

                            DisplayOffsetX = displayOffset[0],
                            DisplayOffsetY = displayOffset[1],
                            DisplayOffsetZ = displayOffset[2],

                        };

                        // The comment row is committed here, before the zip is examined, so a 400
                        // from the template read below returns with this row already stored.
                        context.MultiUserSessionComments.Add(commentRec);
                        context.SaveChanges();

                        //Read name and summary from the instance
                        string name = null, summary = null, description = null;
                        // Any failure while reading the upload ends in the catch below with the
                        // same 400 message. That includes no file sent (uploadedFile is null), a
                        // file that is not a zip, or a missing Name, Summary or Description
                        // element (its SelectSingleNode result is null).
                        try
                        {
                            using (var zipStream = new FileStream(uploadedFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (var arch = new ZipArchive(zipStream, ZipArchiveMode.Read))
                                {
                                    // The template is the first entry with non-zero length whose
                                    // extension is .xml in any letter case, for example
                                    // Checklist.XML. Other entries are ignored, and a zip with no
                                    // such entry leaves all three values null.
                                    var template = arch.Entries.Where(a => (a.Length) > 0 && (string.Compare(Path.GetExtension(a.Name), ".xml", true) == 0)).FirstOrDefault();
                                    if (template != null)
                                    {
                                        using (var stream = template.Open())
                                        {
                                            var xmlDoc = new XmlDocument();
                                            // With XmlResolver set to null, the XmlDocument does
                                            // not fetch external resources, such as DTDs, that the
                                            // uploaded XML refers to.
                                            xmlDoc.XmlResolver = null;
                                            xmlDoc.Load(stream);
                                            // Each // path matches the first element of that name
                                            // anywhere in the document, and the value is the text
                                            // of its first text node.
                                            name = xmlDoc.SelectSingleNode("//Name/text()").Value;
                                            summary = xmlDoc.SelectSingleNode("//Summary/text()").Value;
                                            description = xmlDoc.SelectSingleNode("//Description/text()").Value;
                                        }
                                    }
                                }
                            }

                            // This is reached when the zip held no matching XML entry, since all
                            // three values then stay null.
                            if (name == null || summary == null || description == null)
                            {
                                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                                response.Content = new StringContent("Failed to read name and summary from the template instance file.", System.Text.Encoding.UTF8);
                                return response;
                            }
                        }
                        catch
                        {
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("Failed to read name and summary from the template instance file.", System.Text.Encoding.UTF8);
                            return response;
                        }

                        // The new instance id is what the client receives as the response body on
                        // success.
                        var templateId = Guid.NewGuid().ToString();

                        //Create a new template instance for the checklist
                        var instance = new EFModels.MultiUserSession.TemplateInstance()
                        {
                            Id = templateId,

                            AuthorUserId = authorId,
                            AuthorName = author,

                            CreatedDate = DateTime.Now,
                            Description = description,
                            SessionName = sessionName,
                            ModifiedDate = DateTime.Now,
                            Name = name,

                            Type = commentType,
                            TemplateId = "Adhoc",
                        };
                        // The link row ties the instance to the comment through CommentId =
                        // fileGuid. Both rows carry the literal TemplateId "Adhoc" rather than the
                        // id of a TemplateFile.
                        var templateFileId = Guid.NewGuid().ToString();

                        var instFile = new TemplateInstanceFile()
                        {
                            TemplateInstanceId = instance.Id,
                            Id = templateFileId,
                            CommentId = fileGuid,
                            TemplateId = "Adhoc"
                        };
                        // Both rows are added before a single SaveChanges, so they are committed
                        // together.
                        context.TemplateInstanceFiles.Add(instFile);
                        context.TemplateInstances.Add(instance);

                        // If the second SaveChanges throws, this id is never sent; the exception
                        // faults the continuation instead.
                        resultMsg = instance.Id;

                        context.SaveChanges();
                    }

                    // The success body is the bare instance id as UTF-8 text.
                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(string.Format("{0}", resultMsg), System.Text.Encoding.UTF8);
                    return response;
                }
                else
                {
                    // The status text is appended with no separator, for example "Upload
                    // failed.Faulted = True, Canceled = False".
                    var e = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                    // Task.Exception is null for a cancelled read, so only a faulted read has an
                    // exception to log.
                    ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");


                    var msg1 = string.Format("id={0} name={1}", fileGuid, fileGuid, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "" );
                    // The failure is also logged under the comment type's name with the event
                    // AdhocUploadFailed.
                    UsageLogHelper.AddUsageLogEntry(typeof(MultiUserSessionComment).Name, "AdhocUploadFailed", true, 1, User.Identity.GetUserId(), msg1);

                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    response.Content = new StringContent("Upload failed." + e, System.Text.Encoding.UTF8);
                    return response;
                }
            });
        }
        #endregion



        #region Session templates

        /// <summary>
        /// This endpoint is synchronous because no file is streamed. It runs the same license, role
        /// and null-body checks, in the same order.
        /// </summary>
        [HttpPost]
        [Route("NewChecklistTemplate")]
        [Route("~/MultiUserSession/NewChecklistTemplate")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewChecklistTemplate(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return response;
            }

            var allowedRoles = new[] { "Admin", "SubAdmin", "CadFileUploader", "ProgramManager" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (response != null)
            {
                return response;
            }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {
                return response;
            }

            // MediaType holds only the type and subtype, without parameters, so "application/json;
            // charset=utf-8" still matches the JSON branch. A missing header gives an empty
            // string.
            var mediaType = request.Content.Headers.ContentType;
            var requestType = mediaType != null && mediaType.MediaType != null ? mediaType.MediaType : "";

            NameValueCollection formData = null;
            // Formats are tried in this order: URL-encoded form, multipart, then JSON. Any other
            // content type leaves formData null.
            if (request.Content.IsFormData())
            {   formData = WebApiHelper.ParseHttpContentAsFormData(request.Content); }
            else if (request.Content.IsMimeMultipartContent())
            {   formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);   }
            else if (requestType == "application/json")
            { formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content); }

            // Only Name is validated. Description and FullDescription pass through as sent and are
            // null when absent.
            var name = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
            var description = WebApiHelper.GetValuesFromNvc(formData, "Description").FirstOrDefault();
            var fullDescription = WebApiHelper.GetValuesFromNvc(formData, "FullDescription").FirstOrDefault();

            // wellFormed and msgText collect validation results, so any further check can add its
            // own reason to the same 400 message.
            var wellFormed = true;
            var msgText = "Invalid input.";

            if (string.IsNullOrWhiteSpace(name))
            {
                wellFormed = false;
                msgText += " Name was null or whitespace.";
            }

            if (wellFormed)
            {
                // The author id and name come from the signed-in identity, not from the form.
                var userId = User.Identity.GetUserId();
                var authorName = User.Identity.GetUserName();

                // The helper's result is not checked, so the reply is Ok whenever the call returns
                // without throwing.
                ExperienceDataHelper.CreateChecklistTemplate(name, description, fullDescription, userId, authorName);


                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Ok", System.Text.Encoding.UTF8);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent(msgText, System.Text.Encoding.UTF8);
            }

            return response;
        }

        /// <summary>
        /// This endpoint also redirects anonymous users before the role check, and accepts only
        /// multipart bodies.
        /// </summary>
        [HttpPost]
        [Route("Templates")]
        [Route("~/MultiUserSession/Templates")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveTemplate(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return response;
            }

            // Anonymous callers are redirected first, before the body or roles are looked at.
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {   return response; }

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
            {   return response; }

            // These are the same four roles as the other endpoints, listed in a different order.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "CadFileUploader", "SubAdmin", "ProgramManager" });
            if (response != null)
            {   return response; }

            // Only multipart/form-data is accepted, because the template must arrive as a file
            // part; any other body gets 415.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            //Create a new file guid for template files first
            var dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
            // Each upload gets its own subfolder under Templates, named by a fresh GUID.
            var templateDir = Path.Combine(dataDir, "Templates");

            string fileGuid = null;
            string newDirPath = null;
            var directoryExists = false;
            // The loop draws GUIDs until no folder of that name exists; with random GUIDs it
            // nearly always runs once. A newly created TemplateFile row later takes this same GUID
            // as its Id, so the folder name and row id match.
            do
            {
#pragma warning disable 618
                fileGuid = Guid.NewGuid().ToString();
#pragma warning restore 618
                newDirPath = Path.Combine(templateDir, fileGuid);
                directoryExists = Directory.Exists(newDirPath);
            } while (directoryExists);

            // The folder is created before the body is read so the stream provider can write into
            // it.
            Directory.CreateDirectory(newDirPath);

            // This one-row table becomes the JSON reply: file name, size, and optional info and
            // error text.
            var dt = new DataTable("files");
            dt.Columns.Add("name");
            dt.Columns.Add("size", typeof(int));
            dt.Columns.Add("info");
            dt.Columns.Add("error");

            // Upload parts are written straight into the new GUID folder.
            var streamProvider = new CustomMultipartFormDataStreamProvider(newDirPath);
            return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
            {
                if (!t.IsFaulted && !t.IsCanceled)
                {
                    var formData = streamProvider.FormData;
                    var name = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
                    var type = WebApiHelper.GetValuesFromNvc(formData, "Type").FirstOrDefault();
                    var description = WebApiHelper.GetValuesFromNvc(formData, "Description").FirstOrDefault();
                    var templateId = WebApiHelper.GetValuesFromNvc(formData, "Id").FirstOrDefault();
                    var overwiteString = WebApiHelper.GetValuesFromNvc(formData, "Overwrite").FirstOrDefault();
                    bool overwrite = false;
                    // TryParse accepts true or false in any letter case. A missing or unparseable
                    // Overwrite value leaves overwrite false.
                    bool.TryParse(overwiteString, out overwrite);

                    // A body with form fields but no file part is rejected here with 400.
                    if (streamProvider.FileData.Count == 0)
                    {
                        response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        response.Content = new StringContent("No files received", System.Text.Encoding.UTF8);
                        return response;
                    }

                    // Only the first file part is recorded. Its temporary path is both the source
                    // for an overwrite copy and the file described in the reply.
                    var fileName = streamProvider.FileData[0].LocalFileName;
                    var newUploadType = "";

                    //Create database record, add it to a new id folder for a concurrency guardrail
                    using (var context = new ApplicationDbContext())
                    {
                        // The stored upload's file-system times and length supply the record's
                        // dates and FileSize.
                        var fileInfo = new FileInfo(fileName);

                        TemplateFile templateFile = null;
                        // Overwrite stays on only if an Id was sent and a TemplateFile with that
                        // Id exists. Otherwise it is switched off, logged, and the upload is saved
                        // as a new record.
                        if (overwrite)
                        {
                            if (templateId != null)
                            {   templateFile = context.TemplateFiles.Where(a => a.Id == templateId).FirstOrDefault();
                                if (templateFile != null)
                                {
                                    UsageLogHelper.AddUsageLogEntry("TemplateUpload", "Overwrite", true, 1, User.Identity.GetUserId(), "Found existing template with given id");
                                }
                                else
                                {
                                    UsageLogHelper.AddUsageLogEntry("TemplateUpload", "Overwrite", true, 1, User.Identity.GetUserId(), "Existing template not found with given Id, will save as anew experience");
                                    overwrite = false;
                                }
                            }
                            else
                            {
                                UsageLogHelper.AddUsageLogEntry("TemplateUpload", "Overwrite", true, 1, User.Identity.GetUserId(), "Existing template not found with given Id, will save as anew experience");
                                overwrite = false;
                            }
                        }

                        string userId = User.Identity.GetUserId();
                        string userName = User.Identity.GetUserName();
                        // A new record takes fileGuid as its Id, which matches the folder that
                        // already holds the file.
                        if (templateFile == null)
                        {
                            templateFile = new TemplateFile()
                            {
                                Id = fileGuid,
                                Name = name,
                                Type = type,
                                Description = description,
                                CreatedDate = fileInfo.CreationTime,
                                ModifiedDate = fileInfo.LastWriteTime,
                                FileSize = fileInfo.Length,
                                AuthorUserId = userId,
                                AuthorName = userName,
                            };
                            context.TemplateFiles.Add(templateFile);
                            context.SaveChanges();
                        }
                        else
                        { //Update overwritten values
                            // An overwrite keeps the existing Id and CreatedDate, and replaces the
                            // name, type, description, modified date, size and author with this
                            // upload's values.
                            templateFile.Name = name;
                            templateFile.Type = type;
                            templateFile.Description = description;
                            templateFile.ModifiedDate = fileInfo.LastWriteTime;
                            templateFile.FileSize = fileInfo.Length;
                            templateFile.AuthorUserId = userId;
                            templateFile.AuthorName = userName;
                            context.SaveChanges();
                        }

                        //Copy uploaded file into the existing template's folder
                        if (overwrite && templateFile != null && templateFile.Id != fileGuid)
                        {
                            var newDirPath2 = Path.Combine(templateDir, templateFile.Id);
                            // The copy keeps the temporary name the provider gave the upload, so
                            // both folders hold a file of the same name.
                            var newFilePath2 = Path.Combine(newDirPath2, Path.GetFileName(fileName));

                            var tryCounter = 0;
                            var maxTries = 10;
                            var moveSuccess = false;
                            Exception lastError = null;

                            // The old folder is deleted and rebuilt, so only the newest file
                            // remains. Each failed attempt waits 250 ms, for at most 10 attempts,
                            // about 2.5 seconds. After that the last error is logged and the
                            // response is 500.
                            while (!moveSuccess && tryCounter < maxTries)
                            {
                                try
                                {
                                    // Deleting recursively and then recreating empties the folder,
                                    // so File.Copy, which does not overwrite, finds no existing
                                    // target.
                                    if (Directory.Exists(newDirPath2))
                                    {   Directory.Delete(newDirPath2, true);    }
                                    Directory.CreateDirectory(newDirPath2);
                                    File.Copy(fileName, newFilePath2);
                                    moveSuccess = true;
                                }
                                catch (Exception ex)
                                {
                                    // Only the most recent exception is kept for logging if every
                                    // attempt fails.
                                    lastError = ex;
                                    tryCounter++;
                                    Thread.Sleep(250);
                                }
                            }

                            // The row update above is already saved at this point; only the file
                            // placement is reported as failed.
                            if (!moveSuccess)
                            {
                                ExceptionUtility.LogExceptionToFile(lastError, "template overwrite copy");
                                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                response.Content = new StringContent("Failed to store the template file.", System.Text.Encoding.UTF8);
                                return response;
                            }
                        }

                    }

                    string uploadResultInfo = null;

                    // The upload event is recorded under fileGuid, this request's own folder, even
                    // when an overwrite copied the file into another record's folder.
                    UsageLogHelper.RecordFileUploadEvent(User.Identity.GetUserId(), fileGuid, Path.GetFileName(fileName), null);

                    // The row describes the file in the fresh GUID folder. If that file no longer
                    // exists, the table is returned with no rows.
                    var info = new FileInfo(fileName);
                    if (info.Exists)
                    {
                        DataRow row = dt.NewRow();
                        row["name"] = info.Name;
                        row["size"] = info.Length;
                        if (!string.IsNullOrWhiteSpace(uploadResultInfo)) { row["info"] = uploadResultInfo; }
                        if (!string.IsNullOrWhiteSpace(newUploadType)) { row["error"] = newUploadType; }

                        dt.Rows.Add(row);
                    }


                    // The table is serialized into the JSON text that forms the 200 body.
                    var jProjInfo = JsonHelper.SerializeDataTableAsJsonString(dt, true, true, false, true);

                    response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new StringContent(jProjInfo, System.Text.Encoding.UTF8);
                    return response;
                }
                else
                {
                    // Fault and cancel are reported the same way as in the ad hoc upload, but with
                    // no usage log entry.
                    var e = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                    ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");

                    response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    response.Content = new StringContent("Upload failed." + e, System.Text.Encoding.UTF8);
                    return response;
                }
            });
        }


        #endregion

    }
}
