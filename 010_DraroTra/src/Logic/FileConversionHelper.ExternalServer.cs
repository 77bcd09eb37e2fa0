/*
 * Sends model files from this pipeline server to another pipeline server, and emails notices about
 * that exchange. SendModelToExternalServer fills in the remote model id and server URL from the
 * model's renderer recommendations when the caller passes null. It reads a login from Windows
 * Credential Manager through GetTesLoginFromWindowsCredentialManagement, signs in to get cookies,
 * and posts the file to the server's ESP/Receive endpoint, either whole or in byte-range chunks.
 * Each outcome is written to the usage log under SubmitToExternalServer. The SendEmail_ methods
 * share one pattern: two app settings gate the mail, a configured recipient gets it, and the mail
 * helper's result is returned.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Drawing.Imaging;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.OAuth;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Net;
using System.Management;
using System.Web.Hosting;
using System.Web;
using System.Web.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Text.Json;
using CredentialManagement;
using DraroTra.EFContext.Application;
using FennoRix;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {

        /// <summary>
        /// Returns true only if the whole file reached the remote server. Both ref parameters are
        /// in/out: a null on entry is filled from the database, and externalModelId is overwritten
        /// with the id the remote server returns. A zero-length file gives zero chunks, so neither
        /// upload branch runs and the method returns false.
        /// </summary>
        public static bool SendModelToExternalServer(string id, string dataType, string filepath, NameValueCollection nvc, ref string externalModelId, ref string externalServerUrl)
        {
            bool ret = false;

            // This value must stay the same between client and server.
            int chunkSize = 200 * 1024 * 1024;
            int configuredChunkSize;
            // A setting that is missing, not an integer, zero or negative keeps the 200 MiB
            // default of 209,715,200 bytes.
            if (int.TryParse(ConfigurationManager.AppSettings["SendFilesChunkSizeBytes"], out configuredChunkSize) && configuredChunkSize > 0)
            {
                chunkSize = configuredChunkSize;
            }


            /////////////////////////
            if (externalModelId == null)
            {
                using (var context = new ApplicationDbContext())
                {
                    // Joins the model's recommendation links to the recommendation rows and takes
                    // the Value of the first row named ExternalModelId; the result stays null if
                    // the model has none.
                    var logs = from mp in context.ModelRendererRecommendations
                               where mp.ModelId == id
                               from p in context.RendererRecommendations
                               where p.Id == mp.RendererRecommendationId && p.Name == "ExternalModelId"
                               select p.Value;
                    externalModelId = logs.FirstOrDefault();
                }
            }
            if (externalServerUrl == null)
            {
                using (var context = new ApplicationDbContext())
                {
                    // Same lookup as above, for the row named ExternalServerUrl.
                    var logs = from mp in context.ModelRendererRecommendations
                               where mp.ModelId == id
                               from p in context.RendererRecommendations
                               where p.Id == mp.RendererRecommendationId && p.Name == "ExternalServerUrl"
                               select p.Value;
                    externalServerUrl = logs.FirstOrDefault();
                }
            }
            /////////////////////////

            string detailStr = externalModelId != null ? $" (id {externalModelId} on external server {externalServerUrl})" : null;


            string serverUrl = externalServerUrl;

            string un = null;
            string pw = null;
            // With no server URL there is no credential target, so un and pw stay null and are
            // passed to the login as null.
            if (externalServerUrl != null)
            {
                // try to get userEmail from credentials store on this pipeline server
                GetTesLoginFromWindowsCredentialManagement(ref un, ref pw, serverUrl);
            }


            // Login to external server
            Cookie[] cookies = WebApiHelper.LoginToExternalExperienceServer(serverUrl, un, pw);
            // Without session cookies no upload can be authorised, so the method stops here,
            // returns false and logs the failure.
            if (cookies == null || cookies.Length == 0)
            {
                string msg = $"Failed to signin to external server \"{serverUrl}\". Model \"{Path.GetFileName(filepath)}\" ({id}){detailStr} not sent.";
                UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, msg);
                return ret;
            }
            // Adds a slash only when the URL lacks one, so a URL ending in "/" does not get a
            // double slash before ESP/Receive.
            string url = serverUrl + (!serverUrl.EndsWith("/") ? "/" : "") + "ESP/Receive";
            // With a known remote id the upload is addressed to that existing model instead of
            // creating a new one.
            if (externalModelId != null)
            {
                url += "/" + externalModelId;
            }
            // add to header
            var headerArgs = new NameValueCollection();
            // DataType is always the first header; every value of a multi-valued key in nvc is
            // copied as its own entry.
            headerArgs.Add("DataType", dataType);
            if (nvc != null)
            {
                foreach (var key in nvc.AllKeys)
                {
                    foreach (var val in nvc.GetValues(key))
                    {
                        headerArgs.Add(key, val);
                    }
                }
            }
            string err = null;

            var fi = new FileInfo(filepath);

            long fileSize = fi.Length;
            // Rounds up, so a partial last chunk counts. A 500 MiB file is 524,288,000 bytes;
            // divided by 209,715,200 that is 2.5, which rounds up to 3 chunks.
            int numChunks = Convert.ToInt32(Math.Ceiling((double)fileSize / chunkSize));

            // A file no larger than one chunk is sent in a single request; the returned string
            // becomes the remote model id.
            if (numChunks == 1)
            {
                string result = WebApiHelper.UploadFileToRemoteUrl(url, "files[]", cookies, filepath, ref err, headerArgs);
                // Success needs both a non-null result and no error text; either alone counts as
                // failure.
                if (result != null && err == null)
                {
                    externalModelId = result;
                    string msg = $"Uploaded \"{dataType}\" file \"{Path.GetFileName(filepath)}\" from model {id}{detailStr} to external server \"{serverUrl}\" as model {externalModelId}";
                    UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Success", false, 3, null, msg);
                    ret = true;
                }
                else
                {
                    string msg = $"Failed to upload \"{dataType}\" file \"{Path.GetFileName(filepath)}\" from model ({id}){detailStr} to external server \"{serverUrl}\" as model {externalModelId} {err} ";
                    UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, msg);
                }
            }
            else if (numChunks > 1)
            {

                // retryCntr is never reset inside the loop, so the three retries are shared by the
                // whole upload, not granted per chunk.
                int numRetries = 3;
                int retryCntr = 0;
                List<int> failedToSendChunkNumbers = new List<int>();

                // Seconds since DateTime.MinValue, taken once before the loop, so every chunk of
                // this upload carries the same StartTime header.
                var startTime = (DateTime.Now - DateTime.MinValue).TotalSeconds.ToString();
                headerArgs.Add("StartTime", startTime);

                for (int chunkNumber = 0; chunkNumber < numChunks; chunkNumber++)
                {
                    long chunkSizeBytesThisIteration = chunkSize;
                    // The cast to long comes before the multiply: chunk 11 times 209,715,200 is
                    // 2,306,867,200, which is larger than int.MaxValue.
                    long startByte = (long)chunkNumber * chunkSize;
                    if (chunkNumber == numChunks - 1)
                    {
                        // For that 500 MiB file the last chunk is 500 MiB minus 400 MiB = 100 MiB.
                        // It starts at byte 419,430,400 and ends at byte 524,287,999, one before
                        // the file size.
                        chunkSizeBytesThisIteration = fileSize - startByte;
                    }
                    // endByte is inclusive. Chunk 0 of the 500 MiB file runs from byte 0 to byte
                    // 209,715,199.
                    long endByte = startByte + chunkSizeBytesThisIteration - 1;

                    string result = WebApiHelper.UploadFileChunkToRemoteUrl(url, "files[]", cookies.ToArray(), filepath, startByte, endByte, fileSize, ref err, headerArgs);
                    // Each chunk's response overwrites externalModelId, so after the loop it holds
                    // the value from the last attempt.
                    externalModelId = result;
                    if (result != null && err == null)
                    {
                        string msg = $"Uploaded bytes {startByte} to {endByte} of \"{dataType}\" file \"{Path.GetFileName(filepath)}\" from model ({id}){detailStr} to external server \"{serverUrl}\" as model {externalModelId}";
                        UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "ChunkUploadSuccess", false, 3, null, msg);
                    }
                    else
                    {
                        string msg = $"Failed to upload bytes {startByte} to {endByte} of \"{dataType}\" file \"{Path.GetFileName(filepath)}\" from model ({id}){detailStr} to external server \"{serverUrl}\" as model {externalModelId} {err}";
                        UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "ChunkUploadError", false, 3, null, msg);
                        // Decrementing chunkNumber cancels the loop's increment, so the same byte
                        // range is sent again on the next pass.
                        if (retryCntr < numRetries)
                        {
                            retryCntr++;
                            chunkNumber--;
                        }
                        else
                        {
                            // Once retries are used up, the failed chunk is recorded and the loop
                            // moves on to the next chunk; each later failure is recorded without a
                            // retry.
                            failedToSendChunkNumbers.Add(chunkNumber);
                        }

                    }
                }
                // Any chunk that failed for good makes the whole upload count as failed, even if
                // the chunks after it were sent.
                ret = failedToSendChunkNumbers.Count == 0;
            }


            return ret;
        }


        /// <summary>
        /// Looks up a stored Windows credential whose target is exactly serverUrl. If one is found
        /// it returns true and sets both ref values; if not, it returns false and leaves them
        /// unchanged.
        /// </summary>
        public static bool GetTesLoginFromWindowsCredentialManagement(ref string userEmail, ref string userPassword, string serverUrl)
        {
            bool bRet = false;

            using (var cred = new Credential())
            {

                cred.Target = serverUrl;
                if (cred.Load())
                {
                    userEmail = cred.Username;
                    userPassword = cred.Password;
                    bRet = true;
                }

            }
            return bRet;

        }


        /// <summary>
        /// Here credentials are required: if none are stored, the method stops before signing in,
        /// unlike SendModelToExternalServer.
        /// </summary>
        [Obsolete]
        public static int SendUploadedFileToExternalServer(string fileGuid, string modelId, string filepath, bool useCustomOptions, string options, string[] additionalOutputs, bool useAltProcess, string process, string config, string extUrl, string serverOptions)
        {

            // Nothing in this method changes tpmId, so every return path, including success, gives
            // -1.
            int tpmId = -1;
            string tpmProcessName = null;
            // The caller's process is used only when the alternate flag is set and the name passes
            // IsValidProcess; otherwise DecideTpmProcess picks one.
            if (useAltProcess && IsValidProcess(process))
            {
                tpmProcessName = process;
            }
            else
            {
                tpmProcessName = DecideTpmProcess();
            }
            if (!useCustomOptions)
            {
                // Without custom options, the options string comes from the chosen process's row;
                // if no row matches, options becomes null.
                using (var context = new EFContext.Application.ApplicationDbContext())
                {
                    options = context.TpmProcesses
                    .Where(tp => tp.Name == tpmProcessName)
                    .Select(a => a.OptionsString).FirstOrDefault();
                }
            }

            var external = new ExternalServer(extUrl);
            int fileChunkSizeBytes = -1;
            // Unlike the check in SendModelToExternalServer, any integer that parses is passed on,
            // including zero or negative values.
            if (int.TryParse(ConfigurationManager.AppSettings["SendFilesChunkSizeBytes"], out fileChunkSizeBytes))
            {
                external.ChunkSizeBytes = fileChunkSizeBytes;
            }

            string userEmail = null;
            string userPassword = null;
            if (!GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, extUrl))
            {
                string msg = $"Failed to obtain credentials for external server {extUrl} from Windows Credential Manager";
                UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, msg);
                return tpmId;
            }
            bool isSignedIn = external.SignIn(userEmail, userPassword);
            if (!isSignedIn)
            {
                string msg = $"Failed to signin to external server {extUrl}";
                UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, msg);
                return tpmId;
            }

            bool isSuccess = false;
            string outObj = null;
            string extRefFilename = Path.GetFileName(filepath);
            string logMsg = null;
            Dictionary<string, string> clientInfo = null;
            // FileShare.Read lets other readers open the file while this stream is uploading it.
            using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // logMsg and clientInfo are still null here; outObj gets the server's response,
                // which goes into the failure log.
                isSuccess = external.UploadFile(ExternalServer.UploadFolder.DEFAULT, logMsg, extRefFilename, fs, additionalOutputs, config, options, clientInfo, ref outObj);
            }
            if (isSuccess)
            {
                string msg = $"Upload file {Path.GetFileName(filepath)} to external server {extUrl}, TPM job {tpmId}";
                UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Success", false, 3, null, msg);

                string outputFilepath = null;
                // Records the conversion with status SentForExternalProcessing and no output path,
                // since results come back later from the other server.
                CreateFileConversionLog(DateTime.Now, fileGuid, modelId, tpmId, tpmProcessName, outputFilepath, options, "SentForExternalProcessing", serverOptions);

            }
            else
            {
                string msg = $"Failed to upload file {Path.GetFileName(filepath)} external server {extUrl} {outObj}";
                UsageLogHelper.AddUsageLogEntry("SubmitToExternalServer", "Error", false, 3, null, msg);
            }

            return tpmId;
        }

        /// <summary>
        /// Returns true only when both settings parse as true, a recipient is configured and the
        /// mail helper reports success; a missing or unparseable setting counts as false.
        /// </summary>
        public static bool SendEmail_OnSentUploadedFileToExternalServer(System.Net.Http.HttpRequestMessage request, string extServerUrl, string userEmail)
        {
            bool bRet = false;


            bool smtpServerAvailable = false;
            bool sendEmail = false;
            bool.TryParse(ConfigurationManager.AppSettings["SendEmailOnSentUploadedFileToExternalServer"], out sendEmail);
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
            // The non-short-circuit & evaluates both flags, but it gives the same result as &&
            // here.
            if (smtpServerAvailable & sendEmail)
            {

                // Scheme and authority of the incoming request plus the application's virtual
                // root, giving this server's base address as the client reached it.
                var server = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

                // Send a notification to pipeline server maintainer that a conversion event occured
                string recipientEmail = System.Configuration.ConfigurationManager.AppSettings["EmailRecipientForExternalServerFileProcessingEvents"];
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    // The user manager from the request's OWIN context is what the mail helper
                    // uses to send.
                    var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                    string subject = $@"TVP server '{server}' file received sent to '{extServerUrl}' for processing";


                    IdentityMessage message = new IdentityMessage()
                    {
                        Destination = recipientEmail,
                        Subject = subject,
                        Body = $"<p>A file was uploaded by '{userEmail}' to pipeline server '{server}'. " +
                       $"It has been forwarded to pipeline server '{extServerUrl}' for processing. " +
                       $"Once processing is complete please login to that server to examine the results and send them back to this server. " +
                       $"You should receive an email once processing has been completed.</p>"

                    };
                    string msgerr = null;
                    // The error text in msgerr is discarded; only the boolean result reaches the
                    // caller.
                    bRet = EmailHelper.SendMailRecordToEventLog(manager, message, false, out msgerr);

                }
            }
            return bRet;
        }

        /// <summary>
        /// Same gating and result rules as the other email methods, sent when this server receives
        /// a file to process for another server.
        /// </summary>
        public static bool SendEmail_OnProcessingFileForExternalServer(System.Net.Http.HttpRequestMessage request, string extServerUrl, string userEmail)
        {
            bool bRet = false;


            bool smtpServerAvailable = false;
            bool sendEmail = false;
            bool.TryParse(ConfigurationManager.AppSettings["SendEmailOnProcessingFileForExternalServer"], out sendEmail);
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
            // Mail is sent only when both the SMTP setting and this event's own setting are true.
            if (smtpServerAvailable & sendEmail)
            {

                // Base address of this server, built from the request the same way as in the other
                // email methods.
                var server = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

                // Send a notification to pipeline server maintainer that a conversion event occured
                string recipientEmail = System.Configuration.ConfigurationManager.AppSettings["EmailRecipientForExternalServerFileProcessingEvents"];
                // A blank or missing recipient setting skips the mail and the method returns
                // false.
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                    string subject = $@"TVP server '{server}' is processing a file on behalf of '{extServerUrl}'";

                    IdentityMessage message = new IdentityMessage()
                    {
                        Destination = recipientEmail,
                        Subject = subject,
                        Body = $"<p>A file was uploaded by '{userEmail}' to pipeline server '{server}'. " +
                      $"It has been forwarded to this pipeline server from '{extServerUrl}' for processing. " +
                      $"Once processing is complete please examine the results and send them back to the originating server. " +
                      $"You should receive an email once processing has been completed.</p>"

                    };
                    string msgerr = null;
                    bRet = EmailHelper.SendMailRecordToEventLog(manager, message, false, out msgerr);

                }
            }
            return bRet;
        }

        /// <summary>
        /// Same pattern as the others, sent when this server has finished processing a file that is
        /// to go back to another server.
        /// </summary>
        public static bool SendEmail_OnProcessingCompletedForExternalServer(System.Net.Http.HttpRequestMessage request, string extServerUrl, string userEmail)
        {
            bool bRet = false;


            bool smtpServerAvailable = false;
            bool sendEmail = false;
            // Each notice type has its own setting, so one kind can be switched off while SMTP
            // stays available.
            bool.TryParse(ConfigurationManager.AppSettings["SendEmailOnProcessingCompletedForExternalServer"], out sendEmail);
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
            if (smtpServerAvailable & sendEmail)
            {

                var server = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

                // Send a notification to pipeline server maintainer that a conversion event occured
                string recipientEmail = System.Configuration.ConfigurationManager.AppSettings["EmailRecipientForExternalServerFileProcessingEvents"];
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                    string subject = $@"TVP server '{server}' has processed a file on behalf of '{extServerUrl}'";

                    IdentityMessage message = new IdentityMessage()
                    {
                        Destination = recipientEmail,
                        Subject = subject,
                        Body = $"<p>A file was processed by pipeline server '{server}' and the resultant model is ready to send to pipeline server '{extServerUrl}'.</p>"

                    };
                    string msgerr = null;
                    // The result is returned unchanged, so false may mean the mail was not sent or
                    // was never attempted.
                    bRet = EmailHelper.SendMailRecordToEventLog(manager, message, false, out msgerr);

                }
            }
            return bRet;
        }



        /// <summary>
        /// Same pattern, sent after the processed model has gone back to the other server;
        /// userEmail is accepted but not used in the message.
        /// </summary>
        public static bool SendEmail_OnSentModelFileToExternalServer(System.Net.Http.HttpRequestMessage request, string extServerUrl, string userEmail)
        {
            bool bRet = false;


            bool smtpServerAvailable = false;
            bool sendEmail = false;
            // Setting that gates this notice alone; it is read the same way as the others.
            bool.TryParse(ConfigurationManager.AppSettings["SendEmailOnSentModelFileToExternalServer"], out sendEmail);
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
            if (smtpServerAvailable & sendEmail)
            {

                var server = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

                // Send a notification to pipeline server maintainer that a conversion event occured
                string recipientEmail = System.Configuration.ConfigurationManager.AppSettings["EmailRecipientForExternalServerFileProcessingEvents"];
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                    string subject = $@"TVP server '{server}' sent processed model to '{extServerUrl}'";

                    IdentityMessage message = new IdentityMessage()
                    {
                        Destination = recipientEmail,
                        Subject = subject,
                        Body = $"<p>A file was processed by pipeline server '{server}' and the resultant model sent to pipeline server '{extServerUrl}'.</p>"

                    };
                    string msgerr = null;
                    // Any error text from the helper is dropped here as well.
                    bRet = EmailHelper.SendMailRecordToEventLog(manager, message, false, out msgerr);

                }
            }
            return bRet;
        }

        /// <summary>
        /// Same pattern, sent when a processed model arrives; there is no server parameter, and
        /// modelName is optional.
        /// </summary>
        public static bool SendEmail_OnModelReceivedFromExternalServer(System.Net.Http.HttpRequestMessage request, string userEmail, string modelName)
        {
            bool bRet = false;


            bool smtpServerAvailable = false;
            bool sendEmail = false;
            // Setting that gates the received-model notice.
            bool.TryParse(ConfigurationManager.AppSettings["SendEmailOnModelReceivedFromExternalServer"], out sendEmail);
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
            if (smtpServerAvailable & sendEmail)
            {

                var server = request.RequestUri.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

                // Send a notification to pipeline server maintainer that a conversion event occured
                string recipientEmail = System.Configuration.ConfigurationManager.AppSettings["EmailRecipientForExternalServerFileProcessingEvents"];
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    var manager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

                    string subject = $@"TVP server '{server}' received processed model";

                    IdentityMessage message = new IdentityMessage()
                    {
                        Destination = recipientEmail,
                        Subject = subject,
                        Body = $"<p>A model{(modelName!=null?" named "+modelName:"")} was received by pipeline server '{server}' that was the result of processing on an external pipeline server.</p>"

                    };
                    string msgerr = null;
                    // Returns the helper's result; msgerr is not passed back.
                    bRet = EmailHelper.SendMailRecordToEventLog(manager, message, false, out msgerr);

                }
            }
            return bRet;
        }
    }

}
