/*
 * Serves and deletes checklist template-instance data over Web API. The GET/HEAD action checks two
 * license features and authentication, normalizes the instance id to a GUID string, finds the most
 * recently modified comment linked to the instance through TemplateInstanceFiles, and streams that
 * comment's file from the data directory as octet-stream, logging success or failure. The DELETE
 * action and its POST alias read an "Id" list from form, multipart or JSON content and remove each
 * matching instance the caller authored, or any matching instance for Admin users. Each action
 * returns at the first failed check with that check's error response.
 */
using System;
using System.Web;using System.Collections.Generic;using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Http.Headers;using System.Text;using System.Web.Http;using System.Web.Routing;using System.Net.Mime;using System.Configuration; using System.Xml.Linq; using System.Text.RegularExpressions;using Microsoft.AspNet.Identity;using System.Data;using System.Data.Entity;using System.Data.Common;using System.Data.SqlClient;using System.Configuration.Provider;using System.Security.Principal;using System.Security.Cryptography;using System.Security.AccessControl;using System.Security.Authentication;using System.Collections.Specialized;
using DraroTra.EFModels.Application;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using System.Web.Http.Cors;
using DraroTra.Logic;


namespace DraroTra.Controllers
{   
    public partial class MultiUserSessionController : ApiController
    {
        [HttpHead]
        [HttpGet]
        [Route("TemplateInstances/{instanceId}")]
        [Route("~/MultiUserSession/" + "TemplateInstances/{instanceId}")]
        // ETag support is often blocked by CORS policies, so it required allowing eTag in the allowed headers set
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnLatestTemplateInstanceCommentFile(System.Net.Http.HttpRequestMessage request, string instanceId)
        {

            HttpResponseMessage result = null;

            // The checklist feature is checked before the comment feature, so a server lacking
            // both reports only the checklist message; either gap yields 501 with a plain-text
            // body.
            if (!Global.FlexLicManager.CanUseChecklists)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                result.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return result;
            }

            if (!Global.FlexLicManager.CanUseComments)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Comments are not supported due to missing FlexLm license feature on server.";
                result.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return result;
            }


            // Returns an error response for anonymous users, or null if the user is not anonymous
            result = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (result != null)
            {
                return result;
            }

            // Normalize the id
            Guid guid;
            // A malformed id is logged as a failed access and answered with 404 rather than 400,
            // so callers cannot tell a bad id from an unknown one.
            if (!Guid.TryParse(instanceId, out guid))
            {
                UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), instanceId, null, "Id is not a valid GUID");

                result = new HttpResponseMessage(HttpStatusCode.NotFound);
                return result;
            }
            // Rewrites the id in lowercase hyphenated form, so input such as "{ABCDEF01-...}"
            // becomes "abcdef01-..." before it is compared with stored TemplateInstanceId values.
            instanceId = guid.ToString();


            var currentUserId = User.Identity.GetUserId();

            string commentId = null;
            string type = null;
            DateTime? latestModifiedDate = null;
            string templateName = null;

            using (var context = new ApplicationDbContext())
            {
                // This query is deferred; nothing runs against the database until FirstOrDefault
                // below.
                var commentIdArray = context.TemplateInstanceFiles
                                        .Where(a => a.TemplateInstanceId == instanceId)
                                        .Select(a => a.CommentId);

                // Joins each file row's CommentId to its comment rows; the order that decides
                // which comment wins is set on the next line.
                var comments = commentIdArray.SelectMany(cId => context.MultiUserSessionComments.Where(a => a.Id == cId).OrderByDescending(a => a.ModifiedDate));

                // Runs as one query projecting only Id, Type and ModifiedDate; it yields null when
                // the instance has no file rows or none of their comment ids match a comment.
                var comment = comments.OrderByDescending(a => a.ModifiedDate).Select(a => new { a.Id, a.Type, a.ModifiedDate }).FirstOrDefault();
                if (comment != null)
                {
                    commentId = comment.Id;
                    latestModifiedDate = comment.ModifiedDate;
                    type = comment.Type;

                    // Builds the comment Type, an underscore, the date as yyyy-MM-ddTHH:mm:ss with
                    // a literal Z appended (the value is not converted to UTC here), and ".zip";
                    // the name appears only in the usage log message.
                    templateName = $"{comment.Type}_{latestModifiedDate.Value.ToString(@"yyyy-MM-ddTHH:mm:ssZ")}.zip";
                }
            }

            
            // Comment files live at DataDir/MultiUserSessionData/Comments/<commentId>, named by
            // the bare comment id with no extension.
            var dataDir = ConfigurationManager.AppSettings["DataDir"];
            var commentDataDir = Path.Combine(dataDir, "MultiUserSessionData");
            var UMPdir = Path.Combine(commentDataDir, "Comments"); 
            
            FileInfo umpFileInfo = null;

            if (commentId != null)
            {
                var commentFileName = Path.Combine(UMPdir, commentId.ToString());
                if (commentFileName != null && File.Exists(commentFileName))
                {
                    // Get the current file info
                    umpFileInfo = new FileInfo(commentFileName);
                }

            }

            // A missing comment record and a missing file on disk are handled alike: 204 NoContent
            // plus a DownloadFail usage entry.
            if (umpFileInfo == null || !umpFileInfo.Exists)
            {
                result = new HttpResponseMessage(HttpStatusCode.NoContent);
                var msgString = String.Format("Couldn't find a comment file for the specified checklist instance");

                // Log this event with the UsageLog
                UsageLogHelper.AddUsageLogEntry(@"MultiUserSessionComment", @"DownloadFail", true, 1, User.Identity.GetUserId(), msgString );

                return result;
            }


            // No ETag is supplied to the helper, and the cache header is marked private so shared
            // caches are told not to store the file.
            string fileEtag = null;
            CacheControlHeaderValue cacheControl = new CacheControlHeaderValue
            {
                Private = true
            };
            MediaTypeHeaderValue mediaType = new MediaTypeHeaderValue("application/octet-stream");
            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
            
            
            result = WebApiHelper.ReturnFileAsHttpResponse(this.Request, umpFileInfo, fileEtag, cacheControl, mediaType, additionalHeaders);
			
			// Only a success status from the file helper records a Download entry.
			if (result.IsSuccessStatusCode)
            {
                string msgString = string.Format("User {0} downloaded comment {1}.", User.Identity.GetUserId(), templateName);
                UsageLogHelper.AddUsageLogEntry(@"MultiUserSessionComment", @"Download", true, 1, User.Identity.GetUserId(), msgString );
            }

            return result;
        }

        
        [HttpDelete]
        [Route("TemplateInstances")]
        [Route("~/MultiUserSession/" + "TemplateInstances")]
        
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")] // ETag support is often blocked by CORS policies, so it required allowing eTag in the allowed headers set        
        public HttpResponseMessage DeleteTemplateInstances(System.Net.Http.HttpRequestMessage request)
        {

            // Deletion checks only the checklist license feature, not the comment feature that the
            // download also requires.
            HttpResponseMessage result = null;

            if (!Global.FlexLicManager.CanUseChecklists)
            {
                result = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var msg = "Checklists are not supported due to missing FlexLm license feature on server.";
                result.Content = new StringContent(msg, System.Text.Encoding.UTF8);
                return result;
            }

            // Returns an error response for anonymous users, or null if the user is not anonymous
            result = WebApiHelper.RedirectAnonymousUsers(this.User);
            if (result != null)
            {
                return result;
            }

            // Returns an error response if no content was provided, or null if content was provided
            result = WebApiHelper.RedirectNullContent(request);
            if (result != null)
            {
                return result;
            }

            var userId = User.Identity.GetUserId();
            var mediaType = request.Content.Headers.ContentType;

            // An absent content type becomes an empty string so the JSON comparison below can run
            // without a null check.
            var mimeType = (mediaType != null && mediaType.MediaType != null) ? mediaType.MediaType : "";

            // Here we just have form data, not a file                
            NameValueCollection formData = null;
            // Form data is tested first, then multipart, then JSON; for any other content type
            // formData stays null and is passed on as is.
            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mimeType == "application/json")
            {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            var modelIdArray = WebApiHelper.GetValuesFromNvc(formData, "Id");
                        
            var dataDir = ConfigurationManager.AppSettings["DataDir"];
            var commentDataDir = Path.Combine(dataDir, "MultiUserSessionData");
            var templateDir = Path.Combine(commentDataDir, "Templates");

            int count = 0;

            using (var context = new ApplicationDbContext())
            {

                // Ids are matched exactly as sent, without the GUID normalization the download
                // uses; unknown ids and instances the caller may not delete are skipped silently,
                // so count reflects only actual removals.
                foreach (var id in modelIdArray)
                {
                    var ch = context.TemplateInstances.Where(a => a.Id == id).FirstOrDefault();
                    if (ch != null) 
                    {
                        // A caller can delete only their own instances unless they hold the Admin
                        // role.
                        if (ch.AuthorUserId == userId || User.IsInRole("Admin"))
                        {                            
                            context.TemplateInstances.Remove(ch);
                            // Saving after each removal means deletions already made stay
                            // committed if a later id fails.
                            context.SaveChanges();

                            count++;
                        }
                    }
                }

            }

            // For example, three requested ids of which two were removable log "deleted 2 Template
            // Instances".
            var usageNote = string.Format(@"User {0} deleted {1} Template Instances.", userId, count);
            UsageLogHelper.AddUsageLogEntry(@"TemplateInstances", @"Delete", true, 1, userId, usageNote);

            // The reply is always 200 with the plain text "Ok", whatever count ended up as, so
            // clients cannot see from it how many instances were removed.
            string jsonStringResult = "Ok";
            result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StringContent(jsonStringResult, System.Text.Encoding.UTF8);

            return result;
        }

        [HttpPost]
        [Route("DeleteTemplateInstances")]
        [Route("~/MultiUserSession/" + "DeleteTemplateInstances")]
        
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")] // ETag support is often blocked by CORS policies, so it required allowing eTag in the allowed headers set        
        public HttpResponseMessage DeleteTemplateInstances2(System.Net.Http.HttpRequestMessage request)
        {
            // Passes the request straight to the DELETE action, so the POST route gets the same
            // checks, parsing, permissions and response.
            return DeleteTemplateInstances(request);
        }

    }
}
