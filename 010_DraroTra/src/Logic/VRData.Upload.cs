/*
 * Takes one multipart upload, either whole or as one piece of a file sent in Content-Range pieces
 * that share a StartTime. Each piece is recorded in the database and kept in
 * DataDir\PartialUploads until the helper finds the set complete; then the pieces are joined into
 * one file. The finished file moves into a new GUID folder under InputData, where its info and an
 * upload event are recorded. A new model id is placed in the requested folder, the file is sent to
 * TPM, and the model's properties are set, in that order. Results and most failures come back as a
 * one-row table through JsonFiles.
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
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// Receives a model file posted as one multipart form (POST /Models, /Models/upload), whole
        /// or in chunks carrying Content-Range and a common StartTime. Once the file is complete it is
        /// kept under DataDir\InputData\{id}, a new model id is put in the folder the form names
        /// (UploadFolder Self/Common/Project, UploadToProject, SubFolderId) and the file is sent to
        /// TPM for conversion. The answer lists the file as {"files":[{"name","size","id","jobId"}]}.
        /// </summary>
        public static async Task<HttpResponseMessage> ReceiveUploadSingleForm(HttpRequestMessage request, string userId)
        {
            // The content-type check comes first, so a non-multipart request gets 415 even when no
            // user is given.
            if (!request.Content.IsMimeMultipartContent())
            {
                return new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
            }
            if (string.IsNullOrEmpty(userId))
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            // Both folders are created on every call; CreateDirectory does nothing when a folder
            // already exists.
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            string partialUploadsDir = Path.Combine(dataDir, "PartialUploads");
            string inputDataDir = Path.Combine(dataDir, "InputData");
            Directory.CreateDirectory(partialUploadsDir);
            Directory.CreateDirectory(inputDataDir);

            // The table holds the single row that becomes the JSON answer: error stays null on
            // success, and a jobId of -1 means no TPM job was made.
            DataTable dt = new DataTable("files");
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("size", typeof(long));
            dt.Columns.Add("id", typeof(string));
            dt.Columns.Add("jobId", typeof(int));
            dt.Columns.Add("error", typeof(string));

            // The provider writes each file part to a generated file name in partialUploadsDir and
            // collects the other fields into FormData.
            var streamProvider = new MultipartFormDataStreamProvider(partialUploadsDir);
            try
            {
                await request.Content.ReadAsMultipartAsync(streamProvider);
            }
            catch (Exception ex)
            {
                // A failed read is logged and answered with 500 and a row with no name, size 0 and
                // jobId -1.
                ExceptionUtility.LogExceptionToFile(ex, nameof(ReceiveUploadSingleForm));
                UsageLogHelper.AddUsageLogEntry("FileUpload", "FileSaveFailed", true, 2, userId, ex.Message);
                dt.Rows.Add(null, 0, null, -1, "Upload failed.");
                return JsonFiles(HttpStatusCode.InternalServerError, dt);
            }

            NameValueCollection formData = streamProvider.FormData;
            if (streamProvider.FileData.Count == 0)
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, "No files received");
            }

            // Only the first file part of the form is handled.
            MultipartFileData fileData = streamProvider.FileData[0];
            // Quotes and spaces are trimmed first, then Path.GetFileName drops any directory part,
            // e.g. "\"C:\\x\\a.stp\"" becomes "a.stp"; a missing name becomes "NoName".
            string fileName = Path.GetFileName((fileData.Headers.ContentDisposition.FileName ?? "NoName").Trim('\'', '"', ' '));
            string completeFile = null;
            var range = fileData.Headers.ContentRange ?? request.Content.Headers.ContentRange;
            string startTime = WebApiHelper.GetValuesFromNvc(formData, "StartTime").FirstOrDefault();
            // Each value is -1 when no Content-Range was parsed.
            long rangeFrom = range?.From ?? -1, rangeTo = range?.To ?? -1, fileSize = range?.Length ?? -1;
            // 001's and 007's uploads from a stream that cannot seek send "bytes a-b/*" and end with "bytes a-b/N", N the
            // file's size, known last; a stream whose size is a multiple of the piece ends with an empty "bytes N-(N-1)/N"
            // (a form the header parser refuses).
            var streamed = Regex.Match(fileData.Headers.TryGetValues("Content-Range", out var ranges) ? ranges.First() : "", @"^bytes (\d+)-(\d+)/(\*|\d+)$");
            if (streamed.Success)
            {
                rangeFrom = long.Parse(streamed.Groups[1].Value);
                rangeTo = long.Parse(streamed.Groups[2].Value);
                fileSize = streamed.Groups[3].Value == "*" ? -1 : long.Parse(streamed.Groups[3].Value);
            }

            using (var db = new ApplicationDbContext())
            {
                // The piece path needs both a usable range and StartTime; a Content-Range without
                // StartTime is taken as a whole file.
                if ((streamed.Success || range != null && range.HasRange && range.HasLength) && startTime != null)
                {
                    // Id is the stored part's file name without extension, which links this row to
                    // its data in partialUploadsDir; FormData is rebuilt as k=v pairs joined by &.
                    var chunk = new UploadedFileChunk()
                    {
                        Id = Path.GetFileNameWithoutExtension(fileData.LocalFileName),
                        FileName = fileName,
                        FileSize = fileSize,
                        RangeFrom = rangeFrom,
                        RangeTo = rangeTo,
                        ReceiveDate = DateTime.Now,
                        UserId = userId,
                        FormData = string.Join("&", formData.AllKeys.SelectMany(k => formData.GetValues(k).Select(v => k + "=" + v))),
                        UploadInstanceId = startTime.Replace("\\u200e", string.Empty)
                    };
                    db.UploadedFileChunks.Add(chunk);
                    // The row is saved before the completeness check so that this piece is among
                    // those the check finds.
                    db.SaveChanges();

                    var chunks = new List<UploadedFileChunk>();
                    // The check fills chunks by ref; until the set is complete, each piece is
                    // answered 200 with no model id and jobId -1, and its size may be -1 for a
                    // streamed piece.
                    if (!FileConversionHelper.HaveReceivedAllChunksOfUploadedFile(db, chunk, partialUploadsDir, ref chunks))
                    {
                        dt.Rows.Add(fileName, chunk.FileSize, null, -1, null);
                        return JsonFiles(HttpStatusCode.OK, dt);
                    }
                    // The pieces are joined into a new GUID-named file in partialUploadsDir; a
                    // failed join answers 500.
                    completeFile = Path.Combine(partialUploadsDir, Guid.NewGuid().ToString());
                    if (!FileConversionHelper.CreateFileFromUploadedChunks(completeFile, partialUploadsDir, chunks))
                    {
                        dt.Rows.Add(fileName, chunk.FileSize, null, -1, "Upload failed.");
                        return JsonFiles(HttpStatusCode.InternalServerError, dt);
                    }
                    // Pieces are cleared only after the join has succeeded.
                    FileConversionHelper.ClearUploadedChunks(db, partialUploadsDir, chunks);
                }
                else
                {
                    // A whole upload uses the provider's stored file directly.
                    completeFile = fileData.LocalFileName;
                }
            }

            // A fresh GUID folder per upload lets files with the same name sit side by side, and
            // the move keeps the client's file name.
            string fileGuid = Guid.NewGuid().ToString();
            string userFileDir = Path.Combine(inputDataDir, fileGuid);
            Directory.CreateDirectory(userFileDir);
            string uploadedFilePath = Path.Combine(userFileDir, fileName);
            File.Move(completeFile, uploadedFilePath);
            // The size reported is that of the final file on disk, not the Content-Range length.
            long size = new FileInfo(uploadedFilePath).Length;

            string userName;
            using (var db = new ApplicationDbContext())
            {
                // userName is null when no user has this id.
                userName = db.Users.Where(u => u.Id == userId).Select(u => u.UserName).FirstOrDefault();
            }
            FileConversionHelper.SaveUploadedFileInfo(fileGuid, userName, uploadedFilePath);
            UsageLogHelper.RecordFileUploadEvent(userId, fileGuid, fileName);

            // The model that the conversion will produce, in the folder the form asks for.
            string modelId = Guid.NewGuid().ToString();
            // UploadFolder defaults to Self, and with no UploadToProject the user's own id is
            // passed as the target.
            string uploadFolder = WebApiHelper.GetValuesFromNvc(formData, "UploadFolder").FirstOrDefault() ?? "Self";
            string project = WebApiHelper.GetValuesFromNvc(formData, "UploadToProject").FirstOrDefault();
            string subFolderId = WebApiHelper.GetValuesFromNvc(formData, "SubFolderId").FirstOrDefault();
            string folderName = null;
            string folderId = null;
            // A failure to place the model is only logged; the file is still sent for conversion.
            if (!UserUploadHelper.AddFileAsContentToAppropriateFolder(userId, project ?? userId, modelId, uploadFolder, subFolderId, ref folderName, ref folderId))
            {
                UsageLogHelper.AddUsageLogEntry("FileUpload", "SetFolderFail", false, 2, userId, string.Format("Failed to add model to folder. target={0} type={1} subfolder={2}.", project ?? userId, uploadFolder, subFolderId));
            }

            string options = WebApiHelper.GetValuesFromNvc(formData, "Options").FirstOrDefault();
            string useCustomOptions = WebApiHelper.GetValuesFromNvc(formData, "UseCustomOptions").FirstOrDefault();
            // Only "true" or "on", in any case, turn custom options on; a missing value counts as
            // false.
            bool useCustomOptionsAsBool = string.Equals(useCustomOptions, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(useCustomOptions, "on", StringComparison.OrdinalIgnoreCase);
            // Process is preferred over Config, and whether either was given is passed on as
            // process != null.
            string process = WebApiHelper.GetValuesFromNvc(formData, "Process").FirstOrDefault() ?? WebApiHelper.GetValuesFromNvc(formData, "Config").FirstOrDefault();
            string[] additionalOutputs = WebApiHelper.GetValuesFromNvc(formData, "AdditionalOutput");
            string outputPath = WebApiHelper.GetValuesFromNvc(formData, "OutputPath").FirstOrDefault();
            string serverUrl = Global.ServerUrlForTpm ?? request.RequestUri.GetLeftPart(UriPartial.Authority) + "/";

            int jobId = FileConversionHelper.SendUploadedFileToTpm(ConfigurationManager.AppSettings["InstDir"], dataDir, serverUrl, fileGuid, modelId, uploadedFilePath,
                useCustomOptionsAsBool, options, additionalOutputs, outputPath, process != null, process, null, null);

            var renderData = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);
            using (var db = new ApplicationDbContext())
            {
                // Properties are set for the new model whatever jobId the send returned.
                FileConversionHelper.SetPropertiesForModel(db, modelId, uploadFolder, project, WebApiHelper.GetValuesFromNvc(formData, "LIB_COMPONENT").FirstOrDefault(),
                    WebApiHelper.GetValuesFromNvc(formData, "BIN_CONTENTS").FirstOrDefault(), null, serverUrl, userName, renderData, null);
            }

            // jobId -1 from the send is reported with an error text, but the status stays 200.
            dt.Rows.Add(fileName, size, modelId, jobId, jobId == -1 ? "The file was not submitted for processing." : null);
            return JsonFiles(HttpStatusCode.OK, dt);
        }

        /// <summary>
        /// Every JSON answer of the upload goes through here, with the status chosen by the caller.
        /// </summary>
        private static HttpResponseMessage JsonFiles(HttpStatusCode status, DataTable dt)
        {
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(JsonHelper.SerializeDataTableAsJsonString(dt), Encoding.UTF8, "application/json")
            };
        }
    }
}
