/*
 * Handles editing and deleting of stored comments for multi-user sessions through three Web API
 * endpoints. An edit reads a multipart form of values plus an optional uploaded file, checks that
 * the caller wrote the comment or is an Admin, then updates the database row and, when a file came
 * in, replaces the comment's file on disk. The two delete endpoints remove matching database rows
 * and then the file of each removed comment. Both sides rely on one layout: each comment's file
 * lives in DataDir/MultiUserSessionData/Comments and is named by the comment's Id, so an edit that
 * writes a file there is undone by a delete that removes it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Specialized;
using System.Configuration;
using System.Security.Principal;
using System.Net.Http.Headers;
using Microsoft.AspNet.Identity;
using System.Threading;
using System.Data.Entity;
using DraroTra.Logic;
using DraroTra.Models;
// for JArray and JToken
using Newtonsoft.Json.Linq;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        /// <summary>
        /// Async PUT that applies a partial edit to one comment; text, display offset and
        /// attachment are each changed only when supplied, and a 200 reply carries newCommentId as
        /// plain text.
        /// </summary>
        [ HttpPut, 
            Route("Comment/{commentId}"), 
            Route("~/MultiUserSession/Comment/{commentId}"),
            EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders:"ETag") ]
        public async Task<HttpResponseMessage> EditComment(string commentId, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // The license check comes before authentication, so even anonymous callers get 501 Not
            // Implemented when the comments feature is not licensed.
            if (!Global.FlexLicManager.CanUseComments)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string msg = "Comments are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(msg, Encoding.UTF8);
                return response;
            }

            // Each helper returns a ready response when the request must stop, and null when
            // processing can go on.
            response = Logic.WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null) { return response; }

            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            // Only multipart bodies are accepted here, because the streaming provider below needs
            // one; other bodies get 415.
            if (!request.Content.IsMimeMultipartContent())
            {
                // Proper POST include a multipart attachment, this is not that kind of a POST
                response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
                response.Content = new StringContent("MimeType must be multipart/form-data");
                return response;
            }

            // We have multipart content being sent to us. 
            // This includes an optional file attachment plus form values
            try
            {
                // Setup the directory we will store the comment files in
                string savePath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
                if (!String.IsNullOrEmpty(savePath) && !Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                // The provider writes its temporary upload files into this same directory, so the
                // later copies and renames all stay within one folder.
                string commentsDir = Path.Combine(savePath, "Comments");
                if (!Directory.Exists(commentsDir))
                {
                    Directory.CreateDirectory(commentsDir);
                }

                // stream provider is where any file payload will be sent to
                var streamProvider = new MultipartFormDataStreamProvider(commentsDir);

                // ContinueWith runs whether the read succeeded or not, so the lambda checks the
                // task state itself; if the lambda throws, awaiting the continuation rethrows that
                // exception into the catch block at the end of this method.
                return await request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith<HttpResponseMessage>(t =>
                {
                    if (!t.IsFaulted && !t.IsCanceled)
                    {
                        // read form values
                        var nvc = streamProvider.FormData;
                        // FirstOrDefault keeps only the first value of a repeated field and yields
                        // null when the field is absent.
                        string author = nvc.GetValuesFromNvc("Author").FirstOrDefault();
                        // The editor's id comes from the signed-in identity, not from the form; it
                        // drives the ownership check and ModifiedByUserId, while the posted Author
                        // name is used only in messages and logs.
                        string authorId = User.Identity.GetUserId();
                        string sessionName = nvc.GetValuesFromNvc("SessionName").FirstOrDefault();
                        string text = nvc.GetValuesFromNvc("CommentText").FirstOrDefault();
                        // DisplayOffset is a raw stlye pair of numbers as one string "x,y,z"
                        double[] displayOffset = ParseVectorXyz("DisplayOffset", nvc);

                        // Author is the only required form value; a missing SessionName or
                        // CommentText does not stop the edit.
                        if (String.IsNullOrWhiteSpace(author))
                        {
                            // Inside this branch the condition is always true, so the message
                            // always names AuthorName.
                            string logMsg = string.Format("Request was missing required form data: {0}",
                                String.IsNullOrWhiteSpace(author) ? " AuthorName" : "");
                            Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSession", "CommentEditFail", true,
                                2, User.Identity.GetUserId(), logMsg);

                            // The author is required, so no point in continuing
                            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                            response.Content = new StringContent("Invalid input. " + logMsg);
                            return response;
                        }

                        // Only the first uploaded file is used
                        string sourceFileName = null;
                        bool hasAttachmentFile = false;
                        // A fresh GUID names the copy of the upload, so it cannot collide with an
                        // existing comment file in the shared directory.
                        string newCommentId = Guid.NewGuid().ToString();
                        FileInfo copiedCommentAttachmentFile = null;
                        // Only FileData[0] is used; any further uploaded files stay as provider
                        // temp files.
                        if (streamProvider.FileData.Count > 0)
                        {
                            // Copy the temp file to a new name and throw away the original temp file
                            var fileInfo = streamProvider.FileData[0];
                            string fileSpecificSourceFile = fileInfo.LocalFileName;
                            string targetFileName = newCommentId;
                            // The target sits beside the temp file; File.Copy without overwrite
                            // throws if that name already exists, which the outer catch turns into
                            // a 500.
                            string targetFile = Path.Combine(Path.GetDirectoryName(fileSpecificSourceFile), targetFileName);
                            File.Copy(fileSpecificSourceFile, targetFile);
                            // IMPORTANT: we only do this if a copy exists already and we throw away the original temp file after the copy
                            if (File.Exists(targetFile))
                            {
                                // The temp file is removed only once the copy is confirmed on
                                // disk, so the upload is never lost between the two steps.
                                File.Delete(fileSpecificSourceFile);
                                hasAttachmentFile = true;
                            }

                            // The client's file name is often quoted, e.g. "\"plan.pdf\"" becomes
                            // plan.pdf after the trim; only its extension is stored later.
                            sourceFileName = streamProvider.FileData[0].Headers.ContentDisposition.FileName;
                            sourceFileName = sourceFileName.Trim(new char[] { '"', '\'' });

                            // This FileInfo is created even when the existence check failed,
                            // though it is read only when hasAttachmentFile is true.
                            copiedCommentAttachmentFile = new FileInfo(targetFile);
                        }

                        // This check runs before the comment is looked up, so a request with
                        // nothing to change gets 204 whether or not the comment exists or belongs
                        // to the caller.
                        if (String.IsNullOrWhiteSpace(text) && displayOffset == null && !hasAttachmentFile)
                        {
                            // Nothing to update
                            var logMsg = string.Format("Request was missing data to edit comment. No file, text or displayOffset present in request.");
                            Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSession", "CommentEditFail", true,
                                4, User.Identity.GetUserId(), logMsg);

                            response = new HttpResponseMessage(HttpStatusCode.NoContent);
                            response.Content = new StringContent("No change because of invalid input. " + logMsg);
                            return response;
                        }

                        // Select the existing comment and update it with the new info
                        var msg = new List<string>();
                        Logic.MultiUserSession dataSession = null;
                        // The session is needed only for the session event log at the end; a null
                        // result just skips that entry.
                        dataSession = Global.MultiUserSessionManager.GetSession(sessionName);

                        // A short-lived context per request; every change below is saved by the
                        // single SaveChanges call before it is disposed.
                        using (var applicationContext = new EFContext.Application.ApplicationDbContext())
                        {
                            var comment = applicationContext.MultiUserSessionComments.Where(a => a.Id == commentId).FirstOrDefault();
                            // Non-Admin callers may edit only comments they wrote; a missing
                            // comment passes this check and is handled by the else branch as not
                            // found.
                            if (comment != null && comment.AuthorUserId != authorId && !User.IsInRole("Admin"))
                            {
                                response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                                response.Content = new StringContent("Not allowed to edit this comment.");
                                return response;
                            }
                            if (comment != null)
                            {
                                // Blank text is treated as "no change", so this endpoint cannot
                                // clear a comment's text.
                                if (!String.IsNullOrWhiteSpace(text))
                                {
                                    comment.Text = text;
                                    // Local server time is stored, not UTC.
                                    comment.ModifiedDate = DateTime.Now;
                                    comment.ModifiedByUserId = authorId;
                                }
                                // Moving the display offset alone does not update ModifiedDate or
                                // ModifiedByUserId.
                                if (displayOffset != null)
                                { 
                                    comment.DisplayOffsetX = displayOffset[0];
                                    comment.DisplayOffsetY = displayOffset[1];
                                    comment.DisplayOffsetZ = displayOffset[2];
                                }
                                if (hasAttachmentFile)
                                {
                                    // Copy the file over the existing comment file, retrying while it is in use
                                    string baseFile = Path.Combine(commentsDir, comment.Id);
                                    // Any exception from the copy or the delete counts as one
                                    // failed attempt and waits 250 ms, so ten failures spend about
                                    // 2.5 seconds before giving up.
                                    int MAX_RETRY_COUNT = 10;
                                    int retryCount = 0;
                                    bool done = false;
                                    while (!done && retryCount < MAX_RETRY_COUNT)
                                    {
                                        try
                                        {
                                            // Overwrite is allowed, because replacing the previous
                                            // attachment of this comment is the point of the step.
                                            File.Copy(copiedCommentAttachmentFile.FullName, baseFile, true); // true means allow overwrite
                                            if (File.Exists(baseFile))
                                            {
                                                File.Delete(copiedCommentAttachmentFile.FullName);
                                                // From here the FileInfo points at the final file,
                                                // so the size recorded below is that of the stored
                                                // attachment.
                                                copiedCommentAttachmentFile = new FileInfo(baseFile);
                                                done = true;
                                            }
                                        }
                                        catch
                                        {
                                            // Thread.Sleep blocks the request thread, which runs
                                            // inside the continuation, for each failed attempt.
                                            retryCount++;
                                            Thread.Sleep(250);
                                        }
                                    }
                                    // With a file attached, the reply names the existing comment
                                    // rather than the temporary GUID.
                                    newCommentId = comment.Id;
                                    // Length is read from whatever file the FileInfo names at this
                                    // point: baseFile after a successful copy, otherwise the
                                    // GUID-named copy.
                                    comment.FileSize = copiedCommentAttachmentFile != null
                                        ? copiedCommentAttachmentFile.Length : 0;
                                    // Only the extension of the client's name is kept, e.g.
                                    // "plan.pdf" gives ".pdf".
                                    comment.FileExtension = Path.GetExtension(sourceFileName);
                                    comment.ModifiedDate = DateTime.Now;
                                    comment.ModifiedByUserId = authorId;
                                }

                                applicationContext.SaveChanges();
                                msg.Add("Replaced existing comment file");
                            }
                            else
                            {
                                // Reports which lookup failed; a missing SessionName shows as
                                // "(missing)".
                                string logMsg = string.Format("Cannot find comment in database: " +
                                    "SessionName:{0}, Author:{1}, CommentId:{2}",
                                    !String.IsNullOrWhiteSpace(sessionName) ? sessionName : "(missing)", author, commentId);
                                Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSession", "CommentEditFail", true,
                                    2, User.Identity.GetUserId(), logMsg);

                                // Failed to find the record to update
                                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                // A missing comment is answered with 500 and the log text, not
                                // with 404.
                                response.Content = new StringContent("Comment not found. " + logMsg);
                                return response;
                            }
                        }

                        // Log what happened
                        msg.Insert(0, String.Format("Session '{0}'", 
                            !String.IsNullOrWhiteSpace(sessionName) ? sessionName : "(missing)"));
                        // Session and id are put before the step notes, giving e.g. "Session 's1'
                        // CommentId 'c7' Replaced existing comment file".
                        msg.Insert(1, String.Format("CommentId '{0}'", commentId));
                        // Example: "User u1 edited a comment for MultiUserSession s1. Session 's1'
                        // CommentId 'c7' Replaced existing comment file".
                        var transactionHistory = string.Format("User {0} edited a comment for MultiUserSession {1}. {2}",
                            User.Identity.GetUserId(),
                            !String.IsNullOrWhiteSpace(sessionName) ? sessionName : "(missing)",
                            string.Join(" ", msg));
                        Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "CommentEdit",
                            true, 1, User.Identity.GetUserId(), transactionHistory);

                        // Log within the multiplayer session log
                        if (dataSession != null)
                        {
                            var logNotes = string.Format("CommentId={0} Author={1}", commentId, author);
                            // This entry goes into the session's own event log, separate from the
                            // usage log written above.
                            dataSession.LogAnEvent("Comment", "Edited", logNotes, false, null);
                        }

                        // Report back that the edit was accepted and the id of the comment
                        response = new HttpResponseMessage(HttpStatusCode.OK);
                        response.Content = new StringContent(newCommentId, Encoding.UTF8);
                        return response;
                    }
                    else
                    {
                        // Reached when reading the multipart body faulted or was canceled;
                        // t.Exception is an AggregateException, or null after a cancellation.
                        var failLogMessage = string.Format("Faulted = {0}, Canceled = {1}", t.IsFaulted, t.IsCanceled);

                        // The exception is written both to the exception file and, as text, to the
                        // usage log.
                        ExceptionUtility.LogExceptionToFile(t.Exception, "edit comment fault/cancel");
                        var exceptionStr = ExceptionUtility.WriteAggregateExceptionsToString(t.Exception);
                        Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "CommentEditFail",
                            true, 1, User.Identity.GetUserId(),
                            string.Format("Exception raised during comment edit handling. {0}", exceptionStr));

                        response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        // There is no space after the period, so the body reads e.g. "Comment edit
                        // failed.Faulted = True, Canceled = False".
                        response.Content = new StringContent("Comment edit failed." + failLogMessage, Encoding.UTF8);
                        return response;
                    }
                });
            }
            catch (Exception e)
            {
                // Catches failures from creating the directories and anything rethrown by awaiting
                // the continuation.
                var exceptionStr = ExceptionUtility.WriteExceptionToString(e);
                Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "CommentEditError",
                    true, 2, User.Identity.GetUserId(),
                    string.Format("Exception raised during comment edit handling. {0}", exceptionStr));

                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                // The caller gets only a generic message; the details are in the usage log entry
                // above.
                response.Content = new StringContent("Server side error", Encoding.UTF8);
                return response;
            }
        }

        /// <summary>
        /// POST that deletes a batch of comments by id, working on whichever comments the caller
        /// may remove.
        /// </summary>
        [HttpPost,
            Route("DeleteComments"),
            Route("~/MultiUserSession/DeleteComments"),
            EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteComment(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            response = Logic.WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null) { return response; }

            response = Logic.WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            var mediaType = request.Content.Headers.ContentType;
            // A missing Content-Type header gives an empty string, so the JSON branch below is
            // simply not taken.
            string mt = mediaType != null && mediaType.MediaType != null ? mediaType.MediaType : "";
            NameValueCollection postedValues = null;
            // Form, multipart and JSON bodies are each parsed into the same name/value shape, so
            // all the Id values are read the same way.
            if (HttpContentFormDataExtensions.IsFormData(request.Content))
            {
                postedValues = Logic.WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (HttpContentMultipartExtensions.IsMimeMultipartContent(request.Content))
            {
                postedValues = Logic.WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mt == "application/json")
            {
                postedValues = Logic.WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            // Every posted Id value is used; a repeated id finds no row the second time and is
            // skipped.
            var commentIds = postedValues.GetValuesFromNvc("Id");

            string savePath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
            // The path is only built here, not created; a missing directory just means File.Exists
            // is false below.
            string commentDir = Path.Combine(savePath, "Comments");

            string userId = User.Identity.GetUserId();

            int countTotalDeletions = 0;
            using (var applicationContext = new EFContext.Application.ApplicationDbContext())
            {
                foreach (string commentId in commentIds)
                {
                    // Ids are looked up one at a time; unknown ids are ignored without any error.
                    var mm = applicationContext.MultiUserSessionComments.Where(a => a.Id == commentId).FirstOrDefault();
                    if (mm != null)
                    {
                        // Comments that belong to someone else are skipped for non-Admin callers
                        // and are not counted; the reply is still 200.
                        if (mm.AuthorUserId == userId || User.IsInRole("Admin"))
                        {
                            applicationContext.MultiUserSessionComments.Remove(mm);
                            // Saving after each removal makes earlier deletions stick even if a
                            // later one throws.
                            applicationContext.SaveChanges();

                            // Delete from disk
                            string fileName = Path.Combine(commentDir, commentId);
                            if (File.Exists(fileName))
                            {
                                try
                                {
                                    // A failed file delete is only logged; the database row is
                                    // already gone and the comment is still counted.
                                    File.Delete(fileName);
                                }
                                catch
                                {
                                    Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "DeleteFail", true,
                                        1, User.Identity.GetUserId(),
                                        string.Format("Couldn't delete file {0}.", fileName));
                                }
                            }
                            // The count covers removed database rows, whether or not a file
                            // existed on disk.
                            countTotalDeletions++;
                        }
                    }
                }
            }

            // Log what happened
            var transactionHistory = string.Format("User {0} deleted {1} comment(s).", User.Identity.GetUserId(), countTotalDeletions);
            // Example entry and reply body: "User u1 deleted 2 comment(s)."
            Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "Delete",
                true, 1, User.Identity.GetUserId(), transactionHistory);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(transactionHistory, Encoding.UTF8);
            return response;
        }


        /// <summary>
        /// DELETE that removes every comment of the named session which the caller may delete.
        /// </summary>
        [HttpDelete,
            Route("CommentList/Session/{sessionName}"),
            Route("~/MultiUserSession/CommentList/Session/{sessionName}"),
            EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteAllCommentsForSession(HttpRequestMessage request, string sessionName)
        {
            HttpResponseMessage response = null;

            response = Logic.WebApiHelper.RedirectAnonymousUsers(this.User);
            if (response != null) { return response; }

            // The media type is read, but nothing below uses it.
            var mediaType = request.Content.Headers.ContentType;
            string mt = mediaType != null && mediaType.MediaType != null ? mediaType.MediaType : "";

            string savePath = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData");
            string commentDir = Path.Combine(savePath, "Comments");

            string userId = User.Identity.GetUserId();

            int countTotalDeletions = 0;
            using (var applicationContext = new EFContext.Application.ApplicationDbContext())
            {
                // ToArray loads the whole list first, so rows can be removed inside the loop
                // without changing the query being enumerated.
                var commentList = applicationContext.MultiUserSessionComments
                    .Where(a => a.SessionName == sessionName).ToArray();
                foreach (var comment in commentList)
                {
                    // Non-Admin callers delete only their own comments in the session; the others
                    // stay untouched.
                    if (comment.AuthorUserId != userId && !User.IsInRole("Admin"))
                    {
                        continue;
                    }
                    string commentId = comment.Id;
                    applicationContext.MultiUserSessionComments.Remove(comment);
                    // Each removal is saved right away, matching the batch delete above.
                    applicationContext.SaveChanges();

                    // Delete from disk
                    string fileName = Path.Combine(commentDir, commentId);
                    // The comment's file is removed after its row, so a failed file delete leaves
                    // the file on disk with no row pointing to it.
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch
                        {
                            Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "DeleteFail", true,
                                1, User.Identity.GetUserId(),
                                string.Format("Couldn't delete file {0}.", fileName));
                        }
                    }
                    // Counted once the row is deleted, even when removing the file failed.
                    countTotalDeletions++;
                }
            }

            // Log what happened
            var transactionHistory = string.Format("User {0} deleted {1} comment(s).", User.Identity.GetUserId(), countTotalDeletions);
            // The deletion count is recorded only in this log entry.
            Logic.UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "Delete",
                true, 1, User.Identity.GetUserId(), transactionHistory);

            // The body is always "Ok", even when nothing was deleted.
            var responseFileNames = "Ok";
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(responseFileNames, Encoding.UTF8);
            return response;
        }
    }
}
