/*
 * Adds one endpoint that saves a user's chosen 3D avatar and colour into their profile, and three
 * that serve or start building PDF comment reports for a session. The report endpoints check in
 * the same order: comment licensing first, then whether "3DPDF" is among the available outputs,
 * then IsSingleNameSegment on each route value before any of them reaches a path. Two of them
 * stream an existing PDF through WebApiHelper.ReturnFileAsHttpResponse. The third builds a new job
 * folder holding a comment CSV, session metadata and attachment copies, hands it to
 * PdfReportHelper.SendReportDataToTpm and answers 202 with the job id instead of a file.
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
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        [HttpPut]
        [Route("Avatar")]
        [Route("~/MultiUserSession/Avatar")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage SetUserAvatarChoice(HttpRequestMessage request)
        {
            // The query key is matched case-insensitively, so "Email" and "EMAIL" both work, and
            // only the first matching pair is used if the key repeats.
            var email = request.GetQueryNameValuePairs()
                .Where(a => a.Key.ToLower() == "email")
                .FirstOrDefault().Value;

            // When the controller's User is unset, the principal is taken from the OWIN
            // authentication context so that the permission check below has an identity to test.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }
            if ((User.Identity.GetUserName() ?? "").ToLower() != email.ToLower() && !User.IsInRole("Admin"))
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8),
                };
            }

            var ctype = request.Content.Headers.ContentType;
            // With no Content-Type header this stays empty, so only the form-data test below can
            // match.
            var sctype = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection avatarChoiceFormData = null;

            // Form data is tried first and JSON second; any other content type leaves the
            // collection null when it is handed to GetValuesFromNvc.
            if (request.Content.IsFormData())
            {
                avatarChoiceFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (sctype == "application/json")
            {
                avatarChoiceFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value of each key is used, and both fields are written together in
            // one SaveChanges.
            var avatarSetting = WebApiHelper.GetValuesFromNvc(avatarChoiceFormData, "Avatar").FirstOrDefault();
            var colourSetting = WebApiHelper.GetValuesFromNvc(avatarChoiceFormData, "Colour").FirstOrDefault();
            using (var context = new ApplicationDbContext())
            {
                 // The account is matched by exact email and joined to the profile with the same
                 // Id, so the profile row is the one updated, not the account.
                 var user = context.Users
                     .Where(u => u.Email == email)
                     .SelectMany(u => context.UserProfiles.Where(p => p.Id == u.Id), (u, p) => p)
                     .FirstOrDefault();

                if (user != null)
                {
                    user.Avatar3D = avatarSetting;
                    user.Avatar3DColour = colourSetting;
                    context.SaveChanges();
                }
                else
                {
                    // A missing profile is answered with 204 plus a message, and the usage-log
                    // entry records the caller's id rather than the target user's.
                    var noContentResponse = new HttpResponseMessage(HttpStatusCode.NoContent);
                    var s = string.Format($"Couldn't find 3D avatar choice for user.");
                    UsageLogHelper.AddUsageLogEntry("MultiUserSessionAvatarChoice", "SetFail", true, 1, User.Identity.GetUserId(), s);
                    noContentResponse.Content = new StringContent(s, Encoding.UTF8);
                    return noContentResponse;
                }
            }
            var okResponse = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Saved 3D avatar choice.", Encoding.UTF8) };


            return okResponse;
        }

        /// <summary>
        /// Streams a prebuilt report named "{sessionName}_{modelId}.pdf" from
        /// DataDir/MultiUserSessionData/Reports, for both HEAD and GET.
        /// </summary>
        [HttpHead]
        [HttpGet]
        [Route("CommentList/Session/{sessionName}/Model/{modelId}/pdf")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage pdfCommentsForSession3(string sessionName, string modelId, HttpRequestMessage request)
        {
            HttpResponseMessage res = null;

            // The licence check returns 501 with an explanation, while the missing 3DPDF output
            // below returns a bare 501.
            if (!Global.FlexLicManager.CanUseComments)
            {
                res = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var s = "Comments are not supported due to missing FlexLm license feature on server.";
                res.Content = new StringContent(s, Encoding.UTF8);
                return res;
            }


            if (!Global.AvailableOutputs.Contains("3DPDF"))
            {
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }


            // Both values become part of a file name, so empty names, "." and "..", invalid
            // file-name characters, wildcards and path separators are rejected with 400.
            if (!IsSingleNameSegment(sessionName) || !IsSingleNameSegment(modelId))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            string pdfPath = null;
            var mudsReportDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData", "Reports");

            if (Directory.Exists(mudsReportDir))
            {
                // Wildcards were excluded above, so the pattern matches at most one exact name;
                // session "S1" and model "42" look for "S1_42.pdf".
                pdfPath = Directory.GetFiles(mudsReportDir, $"{sessionName}_{modelId}.pdf").FirstOrDefault();
            }


            FileInfo reqFile = pdfPath != null ? new FileInfo(pdfPath) : null;

            // A missing directory or file gives 204 with no body and a DownloadFail usage-log
            // entry.
            if (reqFile == null || !reqFile.Exists)
            {
                res = new HttpResponseMessage(HttpStatusCode.NoContent);
                var s = string.Format($"Couldn't find pdf of session data for {sessionName} model {modelId}.");
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionData", "DownloadFail", true, 1, User.Identity.GetUserId(), s);
                return res;
            }
            string fname = null;
            // Private cache control lets the client cache the PDF but tells shared caches not to
            // store it.
            var responseCacheControl = new CacheControlHeaderValue() { Private = true };

            var mtype = new MediaTypeHeaderValue("application/octet-stream");
            var headers = new Dictionary<string, string>();
            res = WebApiHelper.ReturnFileAsHttpResponse(Request, reqFile, fname, responseCacheControl, mtype, headers);


            return res;
        }

        /// <summary>
        /// Same gates and response as the model-specific route, except that the file is chosen by
        /// MultiUserSessionManager.GetLatestCommentReport for the session instead of by a fixed
        /// name.
        /// </summary>
        [HttpHead]
        [HttpGet]
        [Route("CommentList/Session/{sessionName}/pdf")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage pdfCommentsForSession3b(string sessionName, HttpRequestMessage request)
        {
            HttpResponseMessage res = null;

            if (!Global.FlexLicManager.CanUseComments)
            {
                res = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var s = "Comments are not supported due to missing FlexLm license feature on server.";
                res.Content = new StringContent(s, Encoding.UTF8);
                return res;
            }


            if (!Global.AvailableOutputs.Contains("3DPDF"))
            {
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }


            if (!IsSingleNameSegment(sessionName))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            MultiUserSessionManager manager = new MultiUserSessionManager();

         
            // The returned path is wrapped as it is, so a path to a file that does not exist ends
            // in the 204 branch below.
            FileInfo reqFile = new FileInfo(manager.GetLatestCommentReport(sessionName, null));

            if (reqFile == null || !reqFile.Exists)
            {
                res = new HttpResponseMessage(HttpStatusCode.NoContent);
                var s = string.Format($"Couldn't find pdf of session data for {sessionName}.");
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionData", "DownloadFail", true, 1, User.Identity.GetUserId(), s);
                return res;
            }
            string fname = null;
            var responseCacheControl = new CacheControlHeaderValue() { Private = true };

            var mtype = new MediaTypeHeaderValue("application/octet-stream");
            var headers = new Dictionary<string, string>();
            res = WebApiHelper.ReturnFileAsHttpResponse(Request, reqFile, fname, responseCacheControl, mtype, headers);


            return res;
        }

        /// <summary>
        /// Starts a new report job rather than returning a PDF, and the client receives only the
        /// job id.
        /// </summary>
        [HttpGet]
        [Route("CommentList/Session/{sessionName}/Model/{modelId}/newpdf")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage pdfCommentsForSession3a(string sessionName, string modelId, HttpRequestMessage request)
        {
            
            if (!Global.FlexLicManager.CanUseComments)
            {
                var res = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var s = "Comments are not supported due to missing FlexLm license feature on server.";
                res.Content = new StringContent(s, Encoding.UTF8);
                return res;
            }


            if (!Global.AvailableOutputs.Contains("3DPDF"))
            {
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            if (!IsSingleNameSegment(sessionName) || !IsSingleNameSegment(modelId))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var muds_root = ConfigurationManager.AppSettings["DataDir"];
            // Both roots read the same DataDir setting, so the exchange root handed to the job is
            // the same tree the job folder is created in.
            var exchange_root = ConfigurationManager.AppSettings["DataDir"];

            // Request guid for new job
            string destdir = Guid.NewGuid().ToString();
            // A new GUID gives each request its own folder under Reports, and that bare GUID is
            // the destdir name passed to SendReportDataToTpm.
            string dest = Path.Combine(muds_root, "MultiUserSessionData", "Reports", destdir);
            // Put the model and attachments in the folder
            Directory.CreateDirectory(dest);
            // Find the BELLELIN in the folder
            string bellelin = null;
            var modelVrDir = Path.Combine(muds_root, "VRData", modelId);

            if (Directory.Exists(modelVrDir))
            {
                // The first *.bellelin file in VRData/{modelId} is used; if the folder or the file
                // is missing the request ends with 404 after the job folder was already created.
                bellelin = Directory.GetFiles(modelVrDir, "*.bellelin").FirstOrDefault();
            }
 
            if (bellelin == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Folder layout: attached_files holds tableData.csv and the copied comment files,
            // while session_data holds name.txt, date.txt and presenter.txt.
            string attachments = Path.Combine(dest, "attached_files");
            string metadata = Path.Combine(dest, "session_data");
            // Put the csv in the folder
            Directory.CreateDirectory(attachments);
            Directory.CreateDirectory(metadata);

            string tablefile = Path.Combine(attachments, "tableData.csv");
            DataTable table = PdfReportHelper.GetSessionCommentInfo(sessionName, modelId);
            // FileMode.Create overwrites any existing CSV, and FileShare.Read lets other readers
            // open it while it is being written.
            using (var stream = new FileStream(tablefile,
                                               FileMode.Create,
                                               FileAccess.Write,
                                               FileShare.Read))
            {
                PdfReportHelper.MakeTableCsvForSessionCommentReport(table, stream);
            }

            var requiredDataTable = PdfReportHelper.GetRequiredFieldInfo(sessionName);

            // All three metadata files come from the first row of the required-field table, so
            // that table must have at least one row.
            File.WriteAllText(Path.Combine(metadata, "name.txt"), requiredDataTable.Rows[0]["Name"].ToString());
            File.WriteAllText(Path.Combine(metadata, "date.txt"), requiredDataTable.Rows[0]["Date"].ToString());
            File.WriteAllText(Path.Combine(metadata, "presenter.txt"), requiredDataTable.Rows[0]["Presenter"].ToString());

            string commentDir = Path.Combine(muds_root, "MultiUserSessionData", "Comments");

            foreach (DataRow row in table.Rows)
            {
                // The source is looked up in the Comments folder without its extension, but the
                // copy keeps the full name; a Filename of "note.png" copies Comments/note to
                // attached_files/note.png.
                string filenameWOExt = Path.Combine(commentDir, Path.GetFileNameWithoutExtension(row["Filename"].ToString()));
                string dest_file = Path.Combine(attachments, Path.GetFileName(row["Filename"].ToString()));
                // Rows whose source file is absent are skipped, and File.Copy does not overwrite,
                // so two rows with the same file name make the second copy throw.
                if (File.Exists(filenameWOExt))
                {
                    File.Copy(filenameWOExt, dest_file);
                }
            }

            string serverUrl = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm : request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

            var job_id = PdfReportHelper.SendReportDataToTpm(ConfigurationManager.AppSettings["InstDir"], exchange_root, serverUrl, destdir, bellelin, sessionName, modelId);
           
            return new HttpResponseMessage(HttpStatusCode.Accepted)
            { Content = new StringContent($"TPM Job {job_id}", Encoding.UTF8) };
        }

        /// <summary>
        /// Returns true only for a non-empty name that is not "." or "..", contains no invalid
        /// file-name characters, and contains none of '*', '?', '/' or '\', so it cannot act as a
        /// search pattern or step into another directory.
        /// </summary>
        private static bool IsSingleNameSegment(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[] { '*', '?', '/', '\\' }) < 0;
        }


    }
}
