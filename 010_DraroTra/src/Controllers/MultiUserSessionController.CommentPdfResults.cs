/*
 * Three HTTP endpoints for session comment reports and comment files. The GET report endpoint
 * builds a new working folder under DataDir/MultiUserSessionData/Reports/<guid> and finds or
 * writes a viewer file for the session's model. It then fills the folder with a comment CSV,
 * session text files and copied comment media, hands the folder to a TPM job and answers 202 with
 * the job id. The POST endpoint takes form fields for a finished job and records them through
 * FileConversionHelper and the usage log. The comment GET endpoint serves one file from
 * MultiUserSessionData/Comments, named for download from the comment's database record.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Results;
using CsvHelper;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Logic;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using DraroTra.Logic.Extensions;
using System.Configuration;
using DraroTra.EFModels.TpmJob;
using System.Net.Http.Formatting;
using System.Web.Http.Cors;
using DraroTra.Logic.FileData;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Multiuser session end points
    /// </summary>
    public partial class MultiUserSessionController : ApiController
    {
        [HttpGet]
        [Route("CommentList/Session/{sessionName}/newpdf")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage pdfCommentsForSession3c(string sessionName, HttpRequestMessage request)
        {
            // The licence check comes before any file or database work, so an unlicensed server
            // answers 501 with an explanatory body and creates nothing on disk.
            if (!Global.FlexLicManager.CanUseComments)
            {
                var response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var errorMessage = "Comments are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(errorMessage, System.Text.Encoding.UTF8);
                return response;
            }

            var enabledOutputCAD = Global.AvailableOutputs;

            // The report needs the 3DPDF output to be enabled on the server; if it is not, the
            // answer is a bare 501 with no body.
            if (!enabledOutputCAD.Contains("3DPDF"))
            {
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            if (request.Headers.Accept != null)
            {
                var acceptsJson = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
            }



            // DataDir is the shared root for Reports, VRData and Comments, so every path below is
            // derived from this one setting.
            string sessionPdfReportsFilePath = ConfigurationManager.AppSettings["DataDir"];
            string sessionPdfReportsFolder = Path.Combine(sessionPdfReportsFilePath, "MultiUserSessionData", "Reports");

            string InstDir = ConfigurationManager.AppSettings["InstDir"];

            // A new guid per call gives each report request its own working folder, so concurrent
            // requests for the same session never share files; the same guid is later passed to
            // the TPM job.
            string guid = Guid.NewGuid().ToString();


            string tpmWorkingSubDir = Path.Combine(sessionPdfReportsFilePath, "MultiUserSessionData", "Reports", guid);

            Directory.CreateDirectory(tpmWorkingSubDir);

            // CreateDirectory does nothing if the folder exists, so this check only turns a folder
            // that still is not there into a 404 with a message.
            if (!Directory.Exists(tpmWorkingSubDir))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent("Unable to create directory location at specifed path, unable to generate pdf report", System.Text.Encoding.UTF8)
                };
            }


            string modelId = null;

            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // The model is taken from the newest save of the session that has a ModelId. Only
                // when no such save exists does the code fall back to the newest comment that
                // carries a ModelId.
                modelId = ctx.MultiUserSessionSaves
                .Where(a => a.SessionName == sessionName && a.ModelId != null)
                .OrderByDescending(a => a.SaveDateTime)
                .Select(a => a.ModelId)
                .FirstOrDefault();

                if (modelId == null)
                {
                    modelId = ctx.MultiUserSessionComments
                        .Where(a => a.SessionName == sessionName && a.ModelId != null)
                       .OrderByDescending(a => a.CreatedDate)
                       .Select(a => a.ModelId)
                       .FirstOrDefault();
                }
            }

            string vwrpath = null;

            if (modelId != null)
            {
                // Viewer files for a model live in DataDir/VRData/<modelId>. A *.bellelin file is
                // preferred and a *.bin file is used only when none is found. Either way the first
                // entry GetFiles returns is taken.
                var modelfolder = Path.Combine(sessionPdfReportsFilePath, "VRData", modelId);

                if (modelId != null && Directory.Exists(modelfolder))
                {
                    vwrpath = Directory.GetFiles(modelfolder, "*.bellelin").FirstOrDefault();
                }

                if (vwrpath == null && modelId != null && Directory.Exists(modelfolder))
                {
                    vwrpath = Directory.GetFiles(modelfolder, "*.bin").FirstOrDefault();
                }
            }


            // When no model or no viewer file was found, the report still goes ahead against a
            // fallback viewer file placed in this request's working folder.
            if (vwrpath == null)
            {
                string path = Path.Combine(tpmWorkingSubDir, "blank.bellelin");
                if (File.Exists(path))
                {
                    vwrpath = path;
                }


                if (vwrpath == null)
                {
                    // The fixed text block written below is the fallback viewer content. It is
                    // stored verbatim as blank.bellelin in the working folder.
                    string data = "TSC GCO ,9,1,1\r\n#0,1,-1,2,13,1,109,0,110,110,110,10,0,1,16,117,33300005,8,FILENAME,116,1,51,\r\nF:\\example_tpm_job\\working_dir\\job_706\\pump_assy.jt,117,33300002,17,\r\nCADverter Version,116,1,8,19.4.001,117,46666,4,Name,116,1,13,pump - assembly,117,\r\n46666,16,Translator Title,116,1,9,GCO to JT,117,46666,17,Translator Config,116,1\r\n,56,C:\\Example\\CAD_19.4_CA5JT_WIN.01_7149\\etc\\tessGCO.config,117,46666,18,\r\nTranslator Version,116,1,36,Example Softworks CADverter Version,117,46666,21,\r\nTranslation date/ time,116,1,24,Wed Feb 01 14:51:06 2017,117,46666,18,\r\nFile Last Modified,116,1,24,Fri Jan 20 14:14:43 2017,117,46666,8,FILENAME,116,1,\r\n38,C:\\demo\\NX\\pump - assembly\\pump_assy.prt,117,46666,18,Translator Toolkit,116,1,\r\n45,JT Open JTTK Version 8.5.0.1(Build: 161109C),117,46666,4,Name,116,1,13,\r\npump - assembly,117,46666,20,Model Save date / time,116,1,24,\r\nFri Jan 20 14:14:43 2017,117,46666,25,JT_PROP_MEASUREMENT_UNITS,116,1,11,\r\nmillimeters,117,46666,8,FILESIZE,116,1,7,118272 ,117,30313,21,\r\nTS_ATTR_READ_LEG_CODE,105,1,18,107,30317,10,CAD_SOURCE,116,1,2,jt\r\n1,9,pump_assy,105,0,0,1";


                    vwrpath = Path.Combine(tpmWorkingSubDir, "blank.bellelin");
                    File.WriteAllText(vwrpath, data);

                    // If the write left no file behind, vwrpath is reset to null so the check that
                    // follows returns 404 rather than passing a missing path to TPM.
                    if (!File.Exists(vwrpath))
                    {
                        vwrpath = null;
                    }
                }
            }

            if (vwrpath == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent("Couldn't find the viewer file for model", System.Text.Encoding.UTF8)
                };
            }




            // The two subfolders form the layout the job receives: attached_files holds
            // tableData.csv plus the copied media, and session_data holds the name, date and
            // presenter text files.
            string attachmentFolder = Path.Combine(tpmWorkingSubDir, "attached_files");
            string sessionDataFolder = Path.Combine(tpmWorkingSubDir, "session_data");

            Directory.CreateDirectory(attachmentFolder);
            Directory.CreateDirectory(sessionDataFolder);

            // Create the table Data csv that lists all image/audio that will be attached

            string tableDataCsvPath = Path.Combine(attachmentFolder, "tableData.csv");
            // The same comment table feeds both the CSV and the media copy loop below, so the two
            // always list the same rows.
            DataTable commentTable = PdfReportHelper.GetSessionCommentInfo(sessionName, null);

            // FileShare.Read lets readers open the CSV while it is written. The using block closes
            // the stream before the job is submitted.
            using (var fs = new FileStream(tableDataCsvPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                PdfReportHelper.MakeTableCsvForSessionCommentReport(commentTable, fs);
            }

            // write other text files with session info such as name, presenter, date


            DataTable sessionInformation =
                PdfReportHelper.GetRequiredFieldInfo(sessionName);

            // Rows[0] assumes GetRequiredFieldInfo returned at least one row for the session; with
            // no row, the indexing throws before any job is sent.
            File.WriteAllText(Path.Combine(sessionDataFolder, "name.txt"), sessionInformation.Rows[0]["Name"].ToString());
            File.WriteAllText(Path.Combine(sessionDataFolder, "date.txt"), sessionInformation.Rows[0]["Date"].ToString());
            File.WriteAllText(Path.Combine(sessionDataFolder, "presenter.txt"), sessionInformation.Rows[0]["Presenter"].ToString());

            // copy in all the image/video/audio for the csv

            var sessionCommentAudioPath = Path.Combine(sessionPdfReportsFilePath,
                        "MultiUserSessionData", "Comments");

            foreach (DataRow entry in commentTable.Rows)
            {
                // The source is looked up in the Comments folder under the row's Filename with its
                // extension removed, and it is copied into attached_files under the full Filename.
                // Rows whose source file is absent are skipped silently.
                string source = Path.Combine(sessionCommentAudioPath,
                     Path.GetFileNameWithoutExtension(entry["Filename"].ToString()));
                string destination = Path.Combine(attachmentFolder, entry["Filename"].ToString());

                if (File.Exists(source))
                {
                    // overwrite is false, so if two rows name the same destination file the second
                    // copy throws.
                    File.Copy(source, destination, false);
                }
            }

            string overrideError = null;
            // An empty comment table does not stop the report. It only adds a note that is
            // appended to the 202 response text.
            if (commentTable.Rows.Count == 0)
                overrideError = "No comments for this session found!!\n" +
                            "Continuing to generate session comments PDF report!"; ;

            // A configured Global.ServerUrlForTpm wins. Otherwise the address is built from the
            // request's scheme, host and port plus the application's virtual root, so it follows
            // whatever host the caller used.
            string serverUri = Global.ServerUrlForTpm ??
                  request.RequestUri.GetLeftPart(System.UriPartial.Authority)
                       + System.Web.VirtualPathUtility.ToAbsolute("~");

            // The TPM job gets the install and data folders, the server address, the guid naming
            // the working folder, the viewer file, the session and the model id (which may be
            // null), and returns the job id that is reported to the caller.
            int tpmJobId = PdfReportHelper.SendReportDataToTpm(
                InstDir,
                sessionPdfReportsFilePath,
                serverUri,
                guid,
                vwrpath,
                sessionName,
                modelId);

            // 202 is returned rather than the PDF, because producing the report is left to the TPM
            // job. For job 42 with no comments the body reads "TPM Job 42" followed by a newline
            // and the note. With comments, the null format argument adds nothing.
            var acceptedResponse = new HttpResponseMessage(HttpStatusCode.Accepted)
            {
                Content = new StringContent(
                    string.Format("TPM Job {0}{1}", tpmJobId, overrideError != null ? "\n" + overrideError : null)
                        , System.Text.Encoding.UTF8)
            };

            return acceptedResponse;

        }

        [HttpPost]
        [Route("CommentList/Session/PdfResult")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage BeInformedOnSessionCommentsPdfJobComplete(HttpRequestMessage request)
        {
            // formData stays null unless the body is form data. The four fields are read from it
            // by name, and each takes the first value found.
            NameValueCollection formData = null;

            if (request.Content.IsFormData())
            {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }

            var JobID = WebApiHelper.GetValuesFromNvc(formData, "JobId").FirstOrDefault();
            var OutputID = WebApiHelper.GetValuesFromNvc(formData, "OutputId").FirstOrDefault();
            var Status = WebApiHelper.GetValuesFromNvc(formData, "Status").FirstOrDefault();
            var Error = WebApiHelper.GetValuesFromNvc(formData, "Error").FirstOrDefault();

            int jobId = -1;

            // A JobId that is null or not an integer ends the call with 400 before the database or
            // the usage log is touched.
            if (!int.TryParse(JobID, out jobId))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("Invalid JobId",
                        System.Text.Encoding.UTF8)
                };
            }

            string reportName = "";

            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // UpdateFileConversionLog receives reportName by ref; the value it leaves there
                // becomes the prefix of the usage message below.
                FileConversionHelper.UpdateFileConversionLog(
                    ctx, jobId, OutputID, Status, Error, ref reportName);
            }


            string usageMsg = reportName + " MsgDetails = JobId: " + jobId + ", OutputFileId: " + OutputID + ", status: " + Status + ", Error: " + Error;
            // Every accepted notification is logged as a TpmNotification/JobCompleted entry
            // carrying the job, output, status and error values, and the caller always gets 200
            // after it.
            UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, usageMsg);

            return new HttpResponseMessage(HttpStatusCode.OK);

        }




        /// <summary>
        /// Returns the comment file
        /// get: /MultiUserSessions/Comment/{id}
        /// and 
        /// get: /MultiUserSession/Comment/{id}
        /// </summary>
        /// <param name="commentId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("~/MultiUserSession/Comment/{commentId}")]
        [Route("Comment/{commentId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnCommentFile(
            string commentId,
            HttpRequestMessage request)
        {
            if (!Global.FlexLicManager.CanUseComments)
            {
                var response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                var errorMessage = "Comments are not supported due to missing FlexLm license feature on server.";
                response.Content = new StringContent(errorMessage, System.Text.Encoding.UTF8);
                return response;
            }

            // The controller's User may be unset here, so it is taken from the OWIN authentication
            // context. The user id is needed for the usage log entries below.
            if (User == null)
            {
                User = request.GetOwinContext().Authentication.User;
            }

            var userId = User.Identity.GetUserId();

            string basePath = Path.Combine(Path.Combine(ConfigurationManager.AppSettings["DataDir"], "MultiUserSessionData"), "Comments");
            // The Comments folder is created on first use, so a missing folder yields the normal
            // no-content answer instead of an exception later.
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            // The download name defaults to the raw commentId. When a comment record matches, the
            // name is rebuilt from its session name, type, created time and file extension.
            var exportName = commentId;

            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                var dbCommentRecord = ctx.MultiUserSessionComments.FirstOrDefault(a => a.Id == commentId);

                if (dbCommentRecord != null)
                {
                    exportName = dbCommentRecord.SessionName + "_" + dbCommentRecord.Type + "_"
                                + dbCommentRecord.CreatedDate.ToString("yyyy-MM-ddTHH:mm:ssZ")
                                + dbCommentRecord.FileExtension;
                }
            }

            // baseFullPath ends in exactly one separator so that the prefix test matches only
            // paths inside Comments and not a sibling such as Comments2.
            string baseFullPath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                  + Path.DirectorySeparatorChar;
            string commentFilePath = Path.GetFullPath(Path.Combine(basePath, commentId));

            // The commentId is combined with the folder and fully resolved before the prefix test.
            // An id such as "..\\x" resolves outside Comments, gets no FileInfo, and is answered
            // like a missing file.
            var file = commentFilePath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase)
                ? new FileInfo(commentFilePath)
                : null;

            // A missing file is answered with 204 and a DownloadFail usage entry rather than 404.
            if (file == null || !file.Exists)
            {
                var response = new HttpResponseMessage(HttpStatusCode.NoContent);

                var usageMsg = string.Format("Couldn't find voice comment file");
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "DownloadFail", true, 1
                     , User.Identity.GetUserId(), usageMsg
                     );

                return response;
            }


            // The response is marked private for caching and sent as application/octet-stream with
            // no extra headers. The file is served under exportName instead of its name on disk.
            var cacheControlHeader = new CacheControlHeaderValue
            {
                Private = true
            };

            var contentType = new MediaTypeHeaderValue("application/octet-stream");
            var addtHeaders = new Dictionary<string, string>();

            var httpResponse = WebApiHelper.ReturnFileAsHttpResponse(Request
                            , file
                            , exportName
                            , cacheControlHeader
                            , contentType
                            , addtHeaders
                            );

            // A Download usage entry with the comment id is written only when the built response
            // has a success status.
            if (httpResponse.IsSuccessStatusCode)
            {

                var usageMsg = string.Format("Id={0}", commentId);
                UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "Download", true, 1
                     , User.Identity.GetUserId(), usageMsg
                     );
            }

            return httpResponse;
        }


    }
}
