/*
 * Handles an authenticated multipart upload that creates or overwrites a multi-user session
 * comment, and returns the comment's id as plain text. The request passes a license check, an
 * anonymous-user check, a null-content check and a multipart check in that order. It then streams
 * its parts to disk, reads and validates the form fields, and renames the first uploaded file to a
 * fresh guid. Next it writes the comment row through Entity Framework, and for Checklist comments
 * links the file to a template instance and may copy a name and summary out of the zipped XML.
 * Every outcome is logged through UsageLogHelper.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNet.Identity;

using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.SessionServer;
using DraroTra.EFModels.Classroom;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.LicensingFlexLm;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        /// <summary>
        /// Uploads an single file evidence artifact. 
        /// Uploads a text file that is not accompanied by a mesh.
        /// Does not support single or multiple model part file uploads.Those uploads should use
        /// the Upload controller's POST form submit when all components are uploaded at the
        /// same time, or PUT calls for each component when they are uploaded separately.
        /// Usage example as a put from javascript
        ///
        ///  var fd = new FormData();
        ///  fd.append('modelid', currentFileId);
        ///  fd.append('filename', uploadname);
        ///  fd.append('author', 'User name');
        ///  fd.append('type', 'artifacttype');
        ///  var files = document.getElementById(inputid).files;
        ///  var request = new XMLHttpRequest();
        ///  request.open('post', '/MultiUserSession/Comment');
        ///  request.send(fd);
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Comment")]
        [Route("~/MultiUserSession/Comment")]
        [EnableCors(origins: "*",
            headers: "*",
            methods: "*",
            exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveComment(HttpRequestMessage request)
        {
            // Holds the early-exit response produced by each gate below; a non-null value from a
            // helper means the request is answered here.
            HttpResponseMessage response = null;

            // The license gate runs before authentication, so even anonymous callers get 501 Not
            // Implemented when the comments feature is unlicensed.
            if (!Global.FlexLicManager.CanUseComments)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string retVal = "Comments are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(retVal, Encoding.UTF8);
                return response;
            }

            // Each helper returns null when the request may continue, so both checks are written
            // as "return whatever came back, if anything".
            response = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null) return response;

            // The null-content check must come before IsMimeMultipartContent, which reads
            // request.Content.
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) return response;

            // Only multipart bodies are accepted, because both the form fields and the file are
            // read through MultipartFormDataStreamProvider; anything else gets 415.
            if (!request.Content.IsMimeMultipartContent())
            {
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            // Failures outside the continuation, and any exception the continuation throws
            // (rethrown by await), end in the catch below as a 500 "Server side error".
            try
            {
                // Ensure file store folders exist
                string rootDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
                // Creates DataDir/MultiUserSessionData on first use so the Comments subfolder can
                // be created under it.
                if (!string.IsNullOrEmpty(rootDir) && !Directory.Exists(rootDir)) Directory.CreateDirectory(rootDir);
                // Generated before reading the body. It becomes the stored file name, the new
                // comment's Id, the checklist link Id and the response body, unless an overwrite
                // swaps it for the existing comment's id.
                string fileGuid = Guid.NewGuid().ToString();
                // Every comment file lives flat in this one folder, named only by comment id with
                // no extension; the original extension is kept in the database row instead.
                string rootUploadDir = Path.Combine(rootDir, "Comments");
                if (!Directory.Exists(rootUploadDir)) Directory.CreateDirectory(rootUploadDir);

                // The provider writes every file part straight into rootUploadDir under its own
                // generated names, and collects plain fields into FormData.
                MultipartFormDataStreamProvider streamProvider = new MultipartFormDataStreamProvider(rootUploadDir);

                // The continuation runs once the whole body has been read. Its HttpResponseMessage
                // result is awaited and becomes this action's response.
                var task = await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
                {
                    // A faulted or cancelled read goes to the else branch and yields 500 with both
                    // flags in the text.
                    if (!t.IsFaulted && !t.IsCanceled)
                    {
                        // Field lookups go through WebApiHelper.GetValuesFromNvc, and each takes
                        // only the first value when a key repeats.
                        NameValueCollection formData = streamProvider.FormData;
                            

                        // Extract the form data
                        string authorName = WebApiHelper.GetValuesFromNvc(formData, "Author").FirstOrDefault();
                        // The author id comes from the authenticated identity, not the form. The
                        // form's Author value is only a display name and is not checked against
                        // it.
                        string authorId = this.User.Identity.GetUserId();

                        // ModelId is preferred, and Model is read only when ModelId is missing or
                        // blank.
                        string modelId = WebApiHelper.GetValuesFromNvc(formData, "ModelId").FirstOrDefault();
                        if (string.IsNullOrWhiteSpace(modelId))
                        {
                            modelId = WebApiHelper.GetValuesFromNvc(formData, "Model").FirstOrDefault();
                        }

                        string componentInstanceId = WebApiHelper.GetValuesFromNvc(formData, "ComponentInstanceId").FirstOrDefault();
                        string sessionName = WebApiHelper.GetValuesFromNvc(formData, "SessionName").FirstOrDefault();
                        string sessionInstanceId = WebApiHelper.GetValuesFromNvc(formData, "SessionInstanceId").FirstOrDefault();
                        // CommentType is preferred, with Type as a fallback when it is missing or
                        // blank.
                        string commentType = WebApiHelper.GetValuesFromNvc(formData, "CommentType").FirstOrDefault();
                        if (string.IsNullOrWhiteSpace(commentType))
                        {
                            commentType = WebApiHelper.GetValuesFromNvc(formData, "Type").FirstOrDefault();
                        }
                        // Collapses a whitespace-only type to null, so " " is stored as null and
                        // logged as "(not specified)".
                        if (string.IsNullOrWhiteSpace(commentType) && commentType != null) commentType = null;
                        
                        string commentText = WebApiHelper.GetValuesFromNvc(formData, "CommentText").FirstOrDefault();
                        string experienceName = WebApiHelper.GetValuesFromNvc(formData, "ExperienceName").FirstOrDefault();
                        string experienceData = WebApiHelper.GetValuesFromNvc(formData, "ExperienceData").FirstOrDefault();

                        // Case-insensitive, so "textfile" or "TEXTFILE" are stored as "Text". A
                        // null type compares unequal and stays null.
                        if (string.Compare(commentType, "TextFile", true) == 0) commentType = "Text";

                        string commentId = WebApiHelper.GetValuesFromNvc(formData, "Id").FirstOrDefault();
                        // Overwrite is the only flag read here; Id matters only when it is true.
                        string overwriteStr = WebApiHelper.GetValuesFromNvc(formData, "Overwrite").FirstOrDefault();
                        bool overwriteBool = false;
                        // Accepts "true"/"false" in any case through bool.TryParse. Otherwise "on"
                        // in any case, the value an HTML checkbox posts, counts as true. For
                        // example "True" and "ON" give true, while "yes" or a missing field give
                        // false.
                        if (!bool.TryParse(overwriteStr, out overwriteBool) && overwriteStr != null)
                        {
                            overwriteBool = overwriteStr.ToLower() == "on";
                        }
                        // An overwrite needs the id of the comment to replace, so this is rejected
                        // with 400 before any database work. The uploaded file is left where the
                        // provider wrote it.
                        if (overwriteBool && string.IsNullOrWhiteSpace(commentId))
                        {
                            UsageLogHelper.AddUsageLogEntry("MultiUserSession", "CommentUploadFail", true, 2, this.User.Identity.GetUserId(), "An id is required when overwriting a comment");
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("An id is required when overwriting a comment");
                            return response;
                        }

                        // new placement related fields
                        string placementType = WebApiHelper.GetValuesFromNvc(formData, "PlacementType").FirstOrDefault();
                        // ParseVectorXyz is read by field name, and a null result means the vector
                        // is treated as missing. All four of these vectors are required by the
                        // check below.
                        double[] userPos = ParseVectorXyz("UserPosition", formData);
                        double[] userRot = ParseVectorXyz("UserRotation", formData);
                        double[] modelPos = ParseVectorXyz("ModelPosition", formData);
                        double[] modelRot = ParseVectorXyz("ModelRotation", formData);
                        double[] dispOff = ParseVectorXyz("DisplayOffset", formData);
                        // DisplayOffset is optional: when absent it defaults to a zeroed
                        // three-element array, so the indexing below still works.
                        if (dispOff == null) dispOff = new double[3];

                        // Session name, author name, model id and the four vectors are required;
                        // the component, experience, text and placement fields may be absent.
                        if (string.IsNullOrWhiteSpace(sessionName) ||
                            string.IsNullOrWhiteSpace(authorName) ||
                            string.IsNullOrWhiteSpace(modelId) ||
                            userPos == null || userRot == null ||
                            modelPos == null || modelRot == null)
                        {
                            // Null arguments format as empty text, so only the missing names
                            // appear. For example, missing SessionName and UserRotation gives
                            // "Request was missing required form data:  SessionName UserRotation".
                            string msg = string.Format("Request was missing required form data: {0}{1}{2}{3}{4}{5}{6}", 
                                string.IsNullOrWhiteSpace(sessionName) ? " SessionName" : null,
                                string.IsNullOrWhiteSpace(authorName) ? " AuthorName" : null,
                                string.IsNullOrWhiteSpace(modelId) ? " ModelId" : null,
                                userPos == null ? " UserPosition" : null,
                                userRot == null ? " UserRotation" : null,
                                modelPos == null ? " ModelPosition" : null,
                                modelRot == null ? " ModelRotation" : null);
                            UsageLogHelper.AddUsageLogEntry("MultiUserSession", "CommentUploadFail", true, 2, this.User.Identity.GetUserId(), msg);
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("Invalid input. " + msg);
                            return response;
                        }

                        string originalName = null;
                        FileInfo uploadedFileInfo = null;

                        // Only the first file part is used; a comment may also arrive with no
                        // file, in which case FileSize is stored as 0.
                        if (streamProvider.FileData.Count > 0)
                        {
                            // Move file to final location
                            string filename = streamProvider.FileData[0].LocalFileName;
                            // Renames the provider's generated file to the comment id in the same
                            // folder, so the file can later be found from the database row alone.
                            string newFileName = fileGuid;
                            string fileNamePath = Path.Combine(Path.GetDirectoryName(filename), newFileName);
                            // The source is deleted only after the copy is seen on disk. If the
                            // copy throws, the provider's file stays and the outer catch answers
                            // 500.
                            File.Copy(filename, fileNamePath);

                            if (File.Exists(fileNamePath))
                            {
                                File.Delete(filename);
                            }
                            uploadedFileInfo = new FileInfo(fileNamePath);

                            // Get original file name supplied via upload (if any)
                            originalName = streamProvider.FileData[0].Headers.ContentDisposition.FileName;
                            // Content-Disposition file names often arrive quoted, such as
                            // "\"report.zip\"", and Path.GetExtension needs the bare name.
                            originalName = originalName.Trim('"', '\'');
                        }

                        // Collects notes for the usage log; four field summaries are later
                        // inserted at its front.
                        List<string> Comments = new List<string>();

                        MultiUserSession mus = null;
                        // Without an instance id, the live session with this name is looked up and
                        // its instance id is adopted, so the comment is tied to whatever instance
                        // is running now. With an id, only the hot sessions are searched for that
                        // instance.
                        if (sessionInstanceId == null)
                        {
                            mus = Global.MultiUserSessionManager.GetSession(sessionName);
                            if (mus != null)
                            {
                                sessionInstanceId = mus.InstanceId; //use current server session if not supplied by client.
                            }
                        }
                        else
                        {
                            // This lookup may return null. In that case the comment is still saved
                            // with the client's instance id, and only the session event log at the
                            // end is skipped.
                            mus = Global.MultiUserSessionManager.GetSessionInstance(sessionInstanceId); // check live hot sessions for instanceId
                        }

                        // update the database
                        string modelName = null;
                        // One context serves the model-name lookup, the comment write and the
                        // checklist linking, and each stage calls SaveChanges on its own.
                        using (ApplicationDbContext context = new ApplicationDbContext())
                        {
                            // find model name
                            modelName = context.ModelFiles.Where(a => a.Id == modelId).Select(a => a.Name).FirstOrDefault();

                            // Overwrite mode updates an existing row. When no comment has the
                            // given id, no row is written and the response still carries the
                            // freshly generated guid.
                            if (overwriteBool)
                            {
                                // Id is the comment's primary key, so at most one row matches.
                                MultiUserSessionComment existingComment = context.MultiUserSessionComments.Where(a => a.Id == commentId).FirstOrDefault();
                                // Only the original author or a user in the Admin role may
                                // overwrite. The check compares with the stored AuthorUserId, not
                                // with ModifiedByUserId.
                                if (existingComment != null && existingComment.AuthorUserId != authorId && !User.IsInRole("Admin"))
                                {
                                    // On refusal the just-renamed upload is deleted, so the
                                    // rejected request leaves no stray file in the Comments
                                    // folder.
                                    if (uploadedFileInfo != null && File.Exists(uploadedFileInfo.FullName)) File.Delete(uploadedFileInfo.FullName);
                                    response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                                    response.Content = new StringContent("Not allowed to edit this comment.");
                                    return response;
                                }
                                if (existingComment != null)
                                {
                                    // overwrite comment file using update
                                    string oldFilename = Path.Combine(rootUploadDir, existingComment.Id);
                                    // The existing file may be held open by another reader, so the
                                    // replace is retried up to ten times with a 250 ms pause after
                                    // each exception. The metadata update below runs even if every
                                    // attempt failed.
                                    int currRetryCount = 0;
                                    int maxRetryCount = 10;
                                    bool copiedOk = false;
                                    while (!copiedOk && currRetryCount < maxRetryCount)
                                    {
                                        try
                                        {
                                            // The copy overwrites the old file in place, which
                                            // keeps the stored file name equal to the existing
                                            // comment id.
                                            File.Copy(uploadedFileInfo.FullName, oldFilename, true);
                                            if (File.Exists(oldFilename))
                                            {
                                                File.Delete(uploadedFileInfo.FullName);
                                                uploadedFileInfo = new FileInfo(oldFilename);
                                                copiedOk = true;
                                            }
                                        }
                                        catch
                                        {
                                            // Only exceptions advance the counter; after ten of
                                            // them the loop gives up.
                                            currRetryCount++;
                                            Task.Delay(250).Wait();
                                        }
                                    }
                                    // From here on the existing id replaces the fresh guid, so the
                                    // checklist link and the response body both refer to the
                                    // comment that was overwritten.
                                    fileGuid = existingComment.Id;

                                    // AuthorName and AuthorUserId are left untouched, so the
                                    // comment stays owned by its creator even when an admin edits
                                    // it. The editor is recorded in ModifiedByUserId instead.
                                    existingComment.SessionName = sessionName;
                                    existingComment.SessionInstanceId = sessionInstanceId;
                                    existingComment.ModelName = modelName;
                                    existingComment.ModelId = modelId;
                                    existingComment.ComponentInstanceId = componentInstanceId;
                                    existingComment.Type = commentType;
                                    existingComment.Text = commentText;
                                    // Do not update existingComment.CreatedDate since this is an overwrite operation
                                    existingComment.ModifiedDate = DateTime.Now;
                                    existingComment.ModifiedByUserId = authorId;
                                    // With no file in the request, FileSize becomes 0 and
                                    // FileExtension becomes null, even if the earlier version had
                                    // a file.
                                    existingComment.FileSize = uploadedFileInfo != null ? uploadedFileInfo.Length : 0;
                                    existingComment.FileExtension = Path.GetExtension(originalName);
                                    existingComment.ExperienceName = experienceName;
                                    existingComment.ExperienceData = experienceData;
                                    existingComment.UserPosX = userPos[0];
                                    existingComment.UserPosY = userPos[1];
                                    existingComment.UserPosZ = userPos[2];
                                    existingComment.UserRotX = userRot[0];
                                    existingComment.UserRotY = userRot[1];
                                    existingComment.UserRotZ = userRot[2];
                                    existingComment.ModelPosX = modelPos[0];
                                    existingComment.ModelPosY = modelPos[1];
                                    existingComment.ModelPosZ = modelPos[2];
                                    existingComment.ModelRotX = modelRot[0];
                                    existingComment.ModelRotY = modelRot[1];
                                    existingComment.ModelRotZ = modelRot[2];
                                    existingComment.PlacementType = placementType;
                                    existingComment.DisplayOffsetX = dispOff[0];
                                    existingComment.DisplayOffsetY = dispOff[1];
                                    existingComment.DisplayOffsetZ = dispOff[2];
                                    // Saves the updated row before the optional checklist linking,
                                    // so a later failure there does not undo the comment.
                                    context.SaveChanges();

                                    Comments.Add("Replaced existing comment file");
                                }
                            }
                            else
                            {
                                // The new row's Id equals the stored file name, so the file is
                                // found through Comments/<Id>.
                                MultiUserSessionComment newComment = new MultiUserSessionComment()
                                {
                                    Id = fileGuid,
                                    AuthorName = authorName,
                                    AuthorUserId = authorId,
                                    SessionName = sessionName,
                                    SessionInstanceId = sessionInstanceId,
                                    ModelName = modelName,
                                    ModelId = modelId,
                                    ComponentInstanceId = componentInstanceId,
                                    Type = commentType,
                                    Text = commentText,
                                    CreatedDate = DateTime.Now,
                                    ModifiedDate = DateTime.Now,
                                    ModifiedByUserId = authorId,
                                    FileSize = uploadedFileInfo != null ? uploadedFileInfo.Length : 0,
                                    FileExtension = Path.GetExtension(originalName),
                                    ExperienceName = experienceName,
                                    ExperienceData = experienceData,
                                    UserPosX = userPos[0],
                                    UserPosY = userPos[1],
                                    UserPosZ = userPos[2],
                                    UserRotX = userRot[0],
                                    UserRotY = userRot[1],
                                    UserRotZ = userRot[2],
                                    ModelPosX = modelPos[0],
                                    ModelPosY = modelPos[1],
                                    ModelPosZ = modelPos[2],
                                    ModelRotX = modelRot[0],
                                    ModelRotY = modelRot[1],
                                    ModelRotZ = modelRot[2],
                                    PlacementType = placementType,
                                    DisplayOffsetX = dispOff[0],
                                    DisplayOffsetY = dispOff[1],
                                    DisplayOffsetZ = dispOff[2]
                                };
                                // A duplicate key is not expected here because fileGuid was
                                // freshly generated for this request.
                                context.MultiUserSessionComments.Add(newComment);
                                context.SaveChanges();
                            }

                            // Checklist comments, matched in any case, are also linked to a
                            // template instance; this runs for both new and overwritten comments.
                            if (string.Compare(commentType, "Checklist", true) == 0)
                            {
                                // TemplateInstanceId is read only for checklist comments. Each
                                // outcome below (linked, id not found, id not supplied) adds its
                                // own note to the log.
                                string templateInstanceId = WebApiHelper.GetValuesFromNvc(formData, "TemplateInstanceId").FirstOrDefault();
                                if (templateInstanceId != null)
                                {
                                    TemplateInstance templateInstance = context.TemplateInstances.Where(a => a.Id == templateInstanceId).FirstOrDefault();
                                    if (templateInstance != null)
                                    {
                                        // The link row reuses the comment id as its own Id, so
                                        // each comment has at most one template link. Overwriting
                                        // a comment updates that link instead of adding a second
                                        // one.
                                        TemplateInstanceFile templateInstanceFile = context.TemplateInstanceFiles.Where(a => a.Id == fileGuid).FirstOrDefault();
                                        if (templateInstanceFile == null)
                                        {
                                            // CommentId and Id are both the comment id, which lets
                                            // the link be found either way.
                                            templateInstanceFile = new TemplateInstanceFile()
                                            {
                                                Id = fileGuid,
                                                TemplateId = templateInstance.TemplateId,
                                                TemplateInstanceId = templateInstance.Id,
                                                CommentId = fileGuid
                                            };
                                            context.TemplateInstanceFiles.Add(templateInstanceFile);
                                        }
                                        else
                                        {
                                            // An existing link is moved to the supplied instance
                                            // and its template; its CommentId stays as it was.
                                            templateInstanceFile.TemplateId = templateInstance.TemplateId;
                                            templateInstanceFile.TemplateInstanceId = templateInstance.Id;
                                        }
                                        // Saves the link before the file is parsed, so a link
                                        // survives even when reading the archive fails.
                                        context.SaveChanges();

                                        Comments.Add(string.Format("Saved comment is a template instance file for template instance '{0}' {1}.", templateInstance.Name, templateInstance.Id));

                                        // read name and summary from template instance file do determine if template instance name and summary should be updated
                                        try
                                        {
                                            string newName = null;
                                            string newSummary = null;
                                            string newDescription = null;

                                            // open the uploaded file for reading
                                            using (FileStream fs = new FileStream(uploadedFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {
                                                // The checklist file is read as a zip archive. A
                                                // non-zip file, or a request with no file at all,
                                                // throws here and lands in the catch, which adds a
                                                // failure note without failing the request.
                                                using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
                                                {
                                                    // Picks the first non-empty entry whose name ends in
                                                    // .xml, compared case-insensitively; entries are
                                                    // taken in archive order.
                                                    var xmlInfoEntry = archive.Entries.Where(a => a.Length > 0 && (string.Compare(Path.GetExtension(a.Name), ".xml", true) == 0)).FirstOrDefault();
                                                    if (xmlInfoEntry != null)
                                                    {
                                                        using (Stream stream = xmlInfoEntry.Open())
                                                        {
                                                            XmlDocument doc = new XmlDocument();
                                                            // Setting XmlResolver to null stops the loader from
                                                            // fetching any external DTD or entity the document
                                                            // refers to.
                                                            doc.XmlResolver = null;
                                                            doc.Load(stream);

                                                            // All three of Name, Summary and Description must
                                                            // exist with text. If one is missing,
                                                            // SelectSingleNode returns null, the .Value call
                                                            // throws, and no template field is updated.
                                                            newName = doc.SelectSingleNode("//Name/text()").Value;
                                                            newSummary = doc.SelectSingleNode("//Summary/text()").Value;
                                                            newDescription = doc.SelectSingleNode("//Description/text()").Value;
                                                        }
                                                    }
                                                }
                                            }
                                            // Reached only after a successful parse. The Summary
                                            // text is what is written into the template instance's
                                            // Description field.
                                            if (newName != null || newSummary != null)
                                            {
                                                if (newName != null) templateInstance.Name = newName;
                                                if (newSummary != null) templateInstance.Description = newSummary;
                                                context.SaveChanges();
                                                Comments.Add("Read name and summary from the template instance file and updated the template instance accordingly");
                                            }
                                        }
                                        catch
                                        {
                                            Comments.Add("Failed to read name and summary from the template instance file.");
                                        }
                                    }
                                    else
                                    { Comments.Add(string.Format("Supplied template instance id {0} not found on server, comment not linked to template instance.", templateInstanceId)); }
                                }
                                else { Comments.Add("Template instance id not supplied, comment not linked to template instance."); }
                            }
                        }

                        // The four field summaries are placed at the front in a fixed order, ahead
                        // of the notes gathered above.
                        Comments.Insert(0, string.Format("ModelId '{0}'", modelId));
                        Comments.Insert(1, string.Format("ComponentInstanceId '{0}'", componentInstanceId));
                        Comments.Insert(2, string.Format("ExperienceName '{0}'", experienceName));
                        Comments.Insert(3, string.Format("ExperienceData '{0}'", experienceData));

                        // Argument {1} is the session name and {2} the comment type, so the type
                        // appears before the session in the logged sentence.
                        string savedCommentsStr = string.Format("User {0} uploaded a comment file of type {2} for MultiUserSession {1}. {3}",
                            this.User.Identity.GetUserId(), sessionName, commentType == null ? "(not specified)" : commentType, string.Join(" ", Comments));
                        // Log comment save
                        UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "CommentUpload", true,
                            1, this.User.Identity.GetUserId(), savedCommentsStr);

                        // The event is recorded only when a live session was found above; comments
                        // for sessions not in memory are stored but not announced.
                        if (mus != null)
                        {
                            mus.LogAnEvent("Comment", "Received", string.Format("Type={0} Author={1}", commentType, authorName), false, null);
                        }

                        // Send response
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        // The body is the comment id alone: the new guid, or the existing id after
                        // an overwrite. Clients use it to refer to the comment later.
                        response.Content = new StringContent(fileGuid, Encoding.UTF8);
                        return response;
                    }
                    else
                    {
                        // error handling
                        string errDetails = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);
                        // t.Exception is null for a cancelled read and holds the aggregate error
                        // for a faulted one.
                        ExceptionUtility.LogExceptionToFile(t.Exception, "upload fault/cancel");
                        string dbLogData = string.Format("id={0} name={1}", fileGuid, fileGuid, streamProvider.FileData.Count > 0 ? streamProvider.FileData[0].LocalFileName : "");
                        UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "CommentUploadFail", true, 1,
                            this.User.Identity.GetUserId(), dbLogData);

                        // The response text joins "Upload failed." directly to the flags, for
                        // example "Upload failed.Faulted = True, Canceled = False".
                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        response.Content = new StringContent("Upload failed." + errDetails, Encoding.UTF8);
                        return response;
                    }
                });
                // Already the awaited HttpResponseMessage from the continuation, not a task,
                // despite its name.
                return task;
            }
            catch (Exception ex)
            {
                // Reached for setup errors such as a missing DataDir setting, and for exceptions
                // thrown inside the continuation; the full details go only to the usage log.
                string exceptionStr = ExceptionUtility.WriteExceptionToString(ex);
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "UploadError", true, 2,
                    this.User.Identity.GetUserId(), string.Format("Exception raised during upload handling. {0}", exceptionStr));

                // The client sees only a generic message here, unlike the faulted-read branch,
                // which reports the flags.
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent("Server side error", Encoding.UTF8);
                return response;
            }
        }
    }
}
