/*
 * Handles a PUT that checks one stored Teamcenter node subscription against Teamcenter and, when
 * its file has changed or its converted model is gone, gets the file again and resubmits it for
 * TPM conversion. Control runs in a straight line: load the subscription, make sure the data
 * folders exist, read the last ImanFile UID recorded for it, query Teamcenter for the latest item
 * or revision info (through a session on an API server or by direct calls, chosen by an app
 * setting), refresh the stored metadata, then decide whether a download is needed. A needed file
 * is reused from an earlier download of the same ImanFile and site when one is on disk, otherwise
 * downloaded. It is then submitted to TPM, the change is recorded and a TeamcenterModel row is
 * upserted. Each database step opens its own short-lived ApplicationDbContext, and the notes
 * gathered along the way are returned as JSON or as a plain-text error.
 */
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic;
using static DraroTra.Logic.FileConversionHelper;
using AppSettings = System.Configuration.ConfigurationManager;


namespace DraroTra.Controllers
{
    public partial class TeamcenterController : ApiController
    {
        [Route("CheckForUpdates/{subscriptionId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [HttpPut]
        public HttpResponseMessage CheckForUpdates(HttpRequestMessage request, string subscriptionId)
        {
            // Returns before any database access when the Teamcenter integration is switched off,
            // giving the same bare 404 as an unknown subscription id.
            if (!Global.TeamcenterApiAvailable)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }


            // result only becomes false after a failed TPM submission, and it alone picks between
            // the 200 JSON reply and the 400 text reply at the end; the three flags below become
            // fields of the JSON reply.
            bool result = true;
            bool fileChanged = false;
            bool downloaded = false;
            bool resubmitted = false;
            HttpResponseMessage httpResponse = null;

            // The subscription is read in a context that is disposed straight away, so tns is
            // detached; any later update reloads the row in a fresh context instead of saving this
            // instance.
            TeamcenterNodeSubscription tns = null;
            using (var context = new ApplicationDbContext())
            {
                tns = context.TeamcenterNodeSubscriptions.Where(a => a.Id == subscriptionId).FirstOrDefault();
            }
            if (tns == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            string serverUrl = request.RequestUri.GetLeftPart(UriPartial.Authority);
            string installDir = AppSettings.AppSettings["InstDir"];
            // DataDir is the root for every folder used here; the InputData, VRData and
            // Teamcenter/Downloads folders are created up front so later copies into per-file
            // subfolders have a parent to land in.
            string dataDir = AppSettings.AppSettings["DataDir"];
            string inputFolder = Path.Combine(dataDir, "InputData");
            if (!Directory.Exists(inputFolder))
            {
                Directory.CreateDirectory(inputFolder);
            }
            string vrFolder = Path.Combine(dataDir, "VRData");
            if (!Directory.Exists(vrFolder))
            {
                Directory.CreateDirectory(vrFolder);
            }
            if (!Directory.Exists(inputFolder))
            {
                Directory.CreateDirectory(inputFolder);
            }
            // Per-download subfolders named after each download record's Id sit below this folder,
            // and the reuse check further down looks for files there.
            string downloadsFolderRoot = Path.Combine(dataDir, "Teamcenter", "Downloads");
            if (!Directory.Exists(downloadsFolderRoot))
            {
                Directory.CreateDirectory(downloadsFolderRoot);
            }

            // Human-readable notes on each decision; they become the "Notes" array of a 200 reply
            // or the body of a 400 reply, and are written to the usage log after a submission
            // attempt.
            List<string> actions = new List<string>();

            // Get last ImanFile UID used by this Subscription.
            string prevImanFileUid = null;
            // Takes the ImanFile UID of the newest recorded file change, not of the newest
            // distinct file, so a change sequence A, B, A compares against A. It is null when no
            // change was ever recorded, and that later forces a download.
            using (var context = new ApplicationDbContext())
            {
                // Imagining a scenario where ImanFile UID changes between A->B->A, which isn't acutally a change. Want last ImanFileChange not last ImanFile.
                prevImanFileUid = context.TeamcenterNodeSubscriptionFileChanges.Where(a => a.SubscriptionId == subscriptionId).OrderByDescending(a => a.DateTime).Select(a => a.ImanFileUID).FirstOrDefault();
            }

            // Retrieve latest ImanFileUID from Teamcenter.

            // Get latest TC item info for this subscription.
            bool gotInfo = false;
            // The latest* values below are filled through ref parameters by whichever
            // TeamcenterHelper call runs; a value that call does not set keeps its initial null or
            // 0.
            string errMsg = null;
            string latestItemId = null;
            string latestItemUid = null;
            string latestItemName = null;
            string latestItemLatestRevUid = null;
            string latestItemLatestRevRev = null;
            string latestItemLatestRevname = null;
            string latestImanFileUid = null;
            string latestItemLatestRevCadFormat = null;
            long? latestImanFileFileSize = 0;
            long? latestImanFileModularCheckSum = 0;
            bool c2asupports = false;
            string callSessionId = null;
            // TryParse leaves c2asupports false when the setting is missing or isn't "true" or
            // "false" (any case), so the direct Teamcenter calls are the default path.
            bool.TryParse(AppSettings.AppSettings["Ford_TeamcenterApiSupportsMultiTcSites"], out c2asupports);

            // API-server path: the subscription's SiteUrl must match a stored server definition
            // exactly, and the session opened for that site supplies the id used for both the info
            // query and any later download.
            if (c2asupports)
            {
                TeamcenterServerDefinition tcServerDef = null;
                using (var context = new ApplicationDbContext())
                {
                    tcServerDef = context.TeamcenterServerDefinitions.Where(a => a.SiteUrl == tns.SiteUrl).FirstOrDefault();
                }
                if (tcServerDef == null)
                {
                    string msg = "No Teamcenter server definition found for given site URL.";
                    UsageLogHelper.AddUsageLogEntry("Teamcenter", "CheckUpdates", false, 2, null, msg);
                    return new HttpResponseMessage(HttpStatusCode.NotFound)
                    {
                        Content = new StringContent(msg, Encoding.UTF8)
                    };
                }
                // A null session means no connection could be made, and the request ends with a
                // 500 whose body explains the likely cause.
                TcSession tcSession = TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(tcServerDef.SiteUrl);
                if (tcSession == null)
                {
                    string msg = "Failed to establish session with Teamcenter server. The server could be offline or our configuration (URL & credentials) invalid.";
                    UsageLogHelper.AddUsageLogEntry("Teamcenter", "CheckUpdates", false, 2, null, msg);
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(msg, Encoding.UTF8)
                    };
                }

                // Use sessionId for rest of operation.
                callSessionId = tcSession.Id;
                // The subscription's UID shows which kind of node it tracks: equal to ItemUID
                // means the item's latest revision is queried, equal to ItemRevUID means that
                // fixed revision is queried. The UID passed in is copied into the matching latest*
                // slot because the helper fills the other fields. If it matches neither, no call
                // is made, gotInfo stays false and a 500 follows.
                if (tns.UID == tns.ItemUID)
                {
                    gotInfo = TeamcenterHelper.GetItemLatestRevisionInfoFromTcApiServer(callSessionId, tns.UID, tns.TcUserId, ref latestItemId, ref latestItemName, ref latestItemLatestRevUid, ref latestItemLatestRevRev, ref latestItemLatestRevCadFormat, ref latestImanFileUid, ref latestItemLatestRevname, ref latestImanFileFileSize, ref latestImanFileModularCheckSum, ref errMsg);
                    latestItemUid = tns.UID;
                }
                else if (tns.UID == tns.ItemRevUID)
                {
                    gotInfo = TeamcenterHelper.GetItemRevisionInfoFromTcApiServer(callSessionId, tns.UID, tns.TcUserId, ref latestItemLatestRevRev, ref latestItemLatestRevCadFormat, ref latestItemUid, ref latestItemId, ref latestItemName, ref latestImanFileUid, ref latestItemLatestRevname, ref latestImanFileFileSize, ref latestImanFileModularCheckSum, ref errMsg);
                    latestItemLatestRevUid = tns.UID;
                }
            }
            else
            {
                // Same dispatch as above, but each call goes straight to Teamcenter without a
                // session id.
                if (tns.UID == tns.ItemUID)
                {
                    gotInfo = TeamcenterHelper.GetItemLatestRevisionNodeInfoFromTeamcenter(tns.UID, tns.TcUserId, ref latestItemId, ref latestItemName, ref latestItemLatestRevUid, ref latestItemLatestRevRev, ref latestItemLatestRevCadFormat, ref latestImanFileUid, ref latestItemLatestRevname, ref latestImanFileFileSize, ref latestImanFileModularCheckSum, ref errMsg);
                    latestItemUid = tns.UID;
                }
                else if (tns.UID == tns.ItemRevUID)
                {
                    gotInfo = TeamcenterHelper.GetItemRevisionNodeInfoFromTeamcenter(tns.UID, tns.TcUserId, ref latestItemLatestRevRev, ref latestItemLatestRevCadFormat, ref latestItemUid, ref latestItemId, ref latestItemName, ref latestImanFileUid, ref latestItemLatestRevname, ref latestImanFileFileSize, ref latestImanFileModularCheckSum, ref errMsg);
                    latestItemLatestRevUid = tns.UID;
                }
            }

            // The helper's errMsg is appended to the 500 body; when no helper ran it is null and
            // the body ends after the colon.
            if (!gotInfo)
            {
                httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                httpResponse.Content = new StringContent("Error getting node info from Teamcenter: " + errMsg, System.Text.Encoding.UTF8);
                return httpResponse;
            }
            actions.Add($"Got latest info for {((tns.UID == tns.ItemUID) ? "Item" : ((tns.UID == tns.ItemRevUID) ? "ItemRevision" : "Object"))} '{tns.UID}' from Teamcenter.");


            // Record any changes made to Item/ItemRevision metadata.
            bool infoChanged = false;
            // Ordinal comparison of name, item id and revision text; any difference, including
            // null against a value, triggers a save of all three.
            if ((tns.Name != latestItemName) || (tns.ItemID != latestItemId) || (tns.ItemRev != latestItemLatestRevRev))
            {
                // There's been changed in the Item/ItemRev metadata.
                infoChanged = true;
            }
            if (infoChanged)
            {
                using (var context = new ApplicationDbContext())
                {
                    // Reloaded in a fresh context so the change is tracked and saved; tns is then
                    // replaced so later steps read the new values. If the row has gone since the
                    // first read, tns keeps its old values.
                    TeamcenterNodeSubscription tnsForSave = context.TeamcenterNodeSubscriptions.Where(a => a.Id == subscriptionId).FirstOrDefault();
                    if (tnsForSave != null)
                    {
                        tnsForSave.Name = latestItemName;
                        tnsForSave.ItemID = latestItemId;
                        tnsForSave.ItemRev = latestItemLatestRevRev;
                        context.SaveChanges();
                        tns = tnsForSave;
                    }
                }
            }


            // Decision: no latest UID means nothing to download; no previous UID means download; a
            // different UID means download; the same UID means download only if the subscription's
            // ModelId no longer exists in ModelFiles.
            bool wantDownload = false;
            if (string.IsNullOrWhiteSpace(latestImanFileUid))
            {
                // No file to download.
                actions.Add($"No ImanFile UID was found in Teamcenter info! Can't download an updated file.");
            }
            else if (string.IsNullOrWhiteSpace(prevImanFileUid))
            {
                // We've never downloaded this ImanFile in a Subscription before.
                actions.Add($"Have yet to download or process an ImanFile UID for this subscription.");
                wantDownload = true;
                actions.Add($"Need to download ImanFile UID '{latestImanFileUid}' from Teamcenter.");
            }
            else
            {
                // We have previously downloaded/processed an ImanFile UID for this Subscription before.
                wantDownload = (string.Compare(prevImanFileUid ?? "", latestImanFileUid ?? "", false) != 0);
                if (wantDownload)
                {
                    // The datasets don't match.
                    actions.Add($"ImanFile UID '{latestImanFileUid}' differs from '{prevImanFileUid}' last used by the server.");

                    // Need resubmit downloaded file to TPM.
                    actions.Add($"Need to download ImanFile UID '{latestImanFileUid}' from Teamcenter.");
                }
                else
                {
                    // Datasets match.
                    // But the server may have deleted equiv model. So forcefully check the 3D Content data is still available.
                    actions.Add($"ImanFile UID '{latestImanFileUid}' is unchanged.");
                    using (var context = new ApplicationDbContext())
                    {
                        wantDownload = !context.ModelFiles.Any(a => a.Id == tns.ModelId);
                    }
                    if (wantDownload)
                    {
                        actions.Add($"Model no longer exists. Need to download ImanFile UID '{latestImanFileUid}' from Teamcenter.");
                    }
                    else
                    {
                        actions.Add("Exising data is still valid.");
                    }
                }
            }

            // Check if file changed.
            fileChanged = wantDownload;
            if (wantDownload && !string.IsNullOrWhiteSpace(latestImanFileUid))
            {
                // New file available. Check we don't already have the file available from another source.
                string fileId = null;
                string filePath = null;
                bool foundExistingFile = false;
                using (var context = new ApplicationDbContext())
                {
                    // A blank or whitespace SiteUrl becomes null, which is the same value stored
                    // on download records for that case, so lookup and record use one value for
                    // "no site".
                    String siteUrl = (string.IsNullOrWhiteSpace(tns.SiteUrl)) ? (null) : (tns.SiteUrl);

                    // The newest earlier download of this same ImanFile from the same site, made
                    // by any subscription, is a candidate for reuse.
                    var existingDownload = context.TeamcenterNodeDownloads
                                                .Where(a => a.ImanFileUID == latestImanFileUid && a.SiteUrl == siteUrl)
                                                .OrderByDescending(a => a.DownloadDateTime)
                                                .FirstOrDefault();

                    
                    // Reuse order: a file already copied into InputData/<downloadId> wins,
                    // otherwise a file in Downloads/<downloadId> is copied into
                    // InputData/<downloadId>. When neither folder holds files, a fresh download
                    // follows.
                    if (existingDownload != null)
                    {
                        // Check Downloads folder.
                        string outputFolder = Path.Combine(dataDir, "Teamcenter", "Downloads", existingDownload.Id);
                        string inputFolderForFile = Path.Combine(dataDir, "InputData", existingDownload.Id);
                        if (Directory.Exists(inputFolderForFile) && (Directory.GetFiles(inputFolderForFile).Length > 0))
                        {
                            // It's already been copied into Input Data folder.
                            string newestFilepath = Directory.GetFiles(inputFolderForFile).FirstOrDefault();
                            fileId = existingDownload.Id;
                            filePath = newestFilepath;
                            foundExistingFile = true;
                            actions.Add($"Existing file '{Path.GetFileName(newestFilepath)}' with ImanFile UID '{latestImanFileUid}' already downloaded.");
                        }
                        else if (Directory.Exists(outputFolder) && (Directory.GetFiles(outputFolder).Length > 0))
                        {
                            // It's already been downloaded from Teamcenter by another subscription.
                            string newestFilepath = Directory.GetFiles(outputFolder).FirstOrDefault();
                            // Copy to our new subscription folder.
                            string newPath = Path.Combine(inputFolderForFile, Path.GetFileName(newestFilepath));
                            if (!Directory.Exists(inputFolderForFile))
                            {
                                Directory.CreateDirectory(inputFolderForFile);
                            }
                            // This branch runs only when InputData/<downloadId> is missing or
                            // empty, so the target cannot already exist and File.Copy without
                            // overwrite will not collide.
                            File.Copy(newestFilepath, newPath);
                            fileId = existingDownload.Id;
                            filePath = newPath;
                            foundExistingFile = true;
                            actions.Add($"Existing file '{Path.GetFileName(newPath)}' with ImanFile UID '{latestImanFileUid}' already downloaded.");
                        }
                    }
                }

                // The new GUID serves as the download record Id and as the name of the InputData
                // subfolder, which keeps later reuse lookups pointed at this file.
                if (!foundExistingFile)
                {
                    // Attempt download from Teamcenter.
                    string newFileId = Guid.NewGuid().ToString();
                    string downloadedFilePath = null;
                    string msg = null;

                    bool downloadSuccess = false;

                    if (c2asupports)
                    {
                        downloadSuccess = TeamcenterHelper.RequestFileDownloadFromTcApiServer(callSessionId, tns.TcUserId, newFileId, latestImanFileUid, out downloadedFilePath, ref msg);
                    }
                    else
                    {
                        downloadSuccess = TeamcenterHelper.DownloadJtFileFromTeamcenter(tns.TcUserId, newFileId, latestImanFileUid, out downloadedFilePath, ref msg);
                    }

                    // The helper's msg is not included in this reply, which only names the
                    // ImanFile UID.
                    if (!downloadSuccess)
                    {
                        string failureMsg = $"Failed to download file with ImanFile UID '{latestImanFileUid}' from Teamcenter.";
                        httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        httpResponse.Content = new StringContent(failureMsg, Encoding.UTF8);
                        return httpResponse;
                    }
                    downloaded = true;

                    // The download is recorded only after it succeeds, so a failed attempt leaves
                    // no record for later reuse lookups to find.
                    using (var context = new ApplicationDbContext())
                    {
                        string siteUrl = (string.IsNullOrWhiteSpace(tns.SiteUrl)) ? (null) : (tns.SiteUrl);

                        // Record this download.
                        TeamcenterNodeDownload downloadRecord = new TeamcenterNodeDownload()
                        {
                            Id = newFileId,
                            SiteUrl = siteUrl,
                            ImanFileUID = latestImanFileUid,
                            DownloadDateTime = DateTime.Now
                        };
                        context.TeamcenterNodeDownloads.Add(downloadRecord);
                        context.SaveChanges();

                        string downloadedFilename = Path.GetFileName(downloadedFilePath);
                        actions.Add($"Downloaded file '{downloadedFilename}' with ImanFile UID '{latestImanFileUid}'.");

                        string outputFolder = Path.Combine(dataDir, "Teamcenter", "Downloads", downloadRecord.Id);
                        string inputFolderPath = Path.Combine(dataDir, "InputData", downloadRecord.Id);
                        String newPath = downloadedFilePath;
                        String newFilePath = Path.Combine(inputFolderPath, Path.GetFileName(newPath));
                        if (!Directory.Exists(inputFolderPath))
                        {
                            Directory.CreateDirectory(inputFolderPath);
                        }
                        // Copies from where the helper saved the file into InputData/<newFileId>,
                        // a folder named by a fresh GUID, so the copy has no existing file to
                        // collide with.
                        File.Copy(newPath, newFilePath);
                        fileId = downloadRecord.Id;
                        filePath = newFilePath;
                    }

                    // Tell usage log about the download.
                    FileConversionHelper.SaveUploadedFileInfo(fileId, tns.AddedBy, filePath);
                }

                // -1 marks that no TPM job exists; the notification below only runs when the value
                // has changed.
                int tpm_jobid = -1;
                string outputFileGuid = null;
                string fileType = null;

                // Attempt to resubmit the file.
                using (var context = new ApplicationDbContext())
                {
                    // The output model id is the subscription's ModelId read again from the
                    // database, so reprocessing writes to the same model and the TeamcenterModel
                    // row below is keyed by it.
                    outputFileGuid = context.TeamcenterNodeSubscriptions.Where(a => a.Id == subscriptionId).Select(a => a.ModelId).FirstOrDefault();
                    string tpmProcess = null;
                    string tpmOptionString = null;
                    string tpmOptionList = null;
                    string serverOptions = null;

                    DateTime? createdServerDateTime = null;
                    string originalFilename = null;

                    // Get TPM Settings for this subscription.
                    TeamcenterNodeSubscriptionFileProcessingSettings tpmSettings = context.TeamcenterNodeSubscriptionFileProcessingSettings.Where(a => a.SubscriptionId == subscriptionId).FirstOrDefault();
                    if (tpmSettings != null)
                    {
                        tpmProcess = tpmSettings.TpmProcess;
                        tpmOptionString = tpmSettings.TpmOptionString;
                        tpmOptionList = tpmSettings.UserSuppliedOptions;
                        serverOptions = tpmSettings.ServerOptions;
                    }

                    // Format label preference: CadFormatFull, else format and sub-format joined by
                    // a space (e.g. "STEP" and "AP214" give "STEP AP214"), else the format alone,
                    // else null. Any exception is caught and dropped, which leaves fileType null
                    // and cadReader possibly null.
                    CadFormatIdentify cadReader = null;
                    try
                    {
                        string cadFormat = null;
                        string cadFormatSub = null;
                        cadReader = CheckCadInputSync(fileId, filePath, ref cadFormat, ref cadFormatSub);
                        string cadFileFound = cadReader.CadFormatFull;
                        if (cadFileFound == null)
                        {
                            if ((cadReader.CadFormat != null) && (cadReader.CadFormatSub != null))
                            {
                                cadFileFound = cadReader.CadFormat + " " + cadReader.CadFormatSub;
                            }
                            else if (cadReader.CadFormat != null)
                            {
                                cadFileFound = cadReader.CadFormat;
                            }
                        }
                        fileType = cadFileFound;
                    }
                    catch (Exception ex)
                    {

                    }

                    // Rules: with no external helper, or with external processing off, submission
                    // is allowed; with external processing on, only a JT file while a TPM job
                    // (either mode) and the TPM master are running can be submitted, and only for
                    // a user in role "LocalJtProcessing".
                    bool submitAllowed = true;

                    if (Global.ExternalFileProcessingHelper != null)
                    {
                        if (Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
                        {
                            if ((cadReader != null) && (cadReader.CadFormat == "JT") && (Global.HealthAnalyser.TpmJobRunning || Global.HealthAnalyser.TpmJobRunningAsProcess) && (Global.HealthAnalyser.TpmMasterRunning))
                            {
                                submitAllowed = User.IsInRole("LocalJtProcessing");
                            }
                            else
                            {
                                submitAllowed = false;
                            }
                        }
                        else
                        {
                            submitAllowed = true;
                        }
                    }

                    // When submission isn't allowed, nothing is submitted or recorded as a file
                    // change and result stays true, so the next call compares against the same
                    // previous UID and wants the file again.
                    if (submitAllowed)
                    {
                        // Submit new file for conversion.
                        bool submitSuccess = FileConversionHelper.SubmitFileToTpm(filePath, tpmProcess, tpmOptionString, createdServerDateTime, out tpm_jobid);
                        if (!submitSuccess)
                        {
                            UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", $"Error", false, 2, null, $"File {Path.GetFileName(originalFilename)} (Id={fileId})");
                            result = false;
                        }
                        else
                        {
                            UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", $"Success", false, 2, null, $"File {Path.GetFileName(originalFilename)} (Id={fileId}) TPM JobId={tpm_jobid}, TPMProcess={tpmProcess}, TPMOptions={tpmOptionString}");
                            result = true;
                        }

                        // The file change is recorded only after a successful submission, so the
                        // previous UID used by the next check only moves forward once a job
                        // exists; after a failed submission the next call downloads or reuses the
                        // file again.
                        if (submitSuccess)
                        {
                            // Record downloade
                            TeamcenterNodeSubscriptionFileChange tnsfc = new TeamcenterNodeSubscriptionFileChange()
                            {
                                Id = Guid.NewGuid().ToString(),
                                SubscriptionId = subscriptionId,
                                DateTime = DateTime.Now,
                                ImanFileUID = latestImanFileUid
                            };
                            context.TeamcenterNodeSubscriptionFileChanges.Add(tnsfc);
                            context.SaveChanges();

                            // Tell user about conversion.
                            actions.Add($"Submitted for processing with TPM JobId {tpm_jobid}.");
                            resubmitted = true;
                        }
                        else
                        {
                            actions.Add($"TPM submission failed.");
                        }


                        // Record the conversion.
                        FileConversionHelper.CreateFileConversionLog(DateTime.Now, fileId, outputFileGuid, tpm_jobid, tpmProcess, tpmOptionString, tpmOptionList, null, serverOptions);

                        // Notify user of conversion...
                        if ((tpm_jobid != -1) && (fileType != null))
                        {
                            // View URL.
                            string server = $"{serverUrl}{VirtualPathUtility.ToAbsolute("~")}";

                            DraroTra.Logic.FileConversionHelper.SendEmail_OnProcessingFileForExternalServer(request, serverUrl, User.Identity.GetUserName());
                        }

                        // The notes reach the usage log only in the branch where a submission was
                        // attempted.
                        UsageLogHelper.AddUsageLogEntry("Teamcenter", "Subscription", false, 4, null, string.Join("\r\n", actions));
                    }


                    // Check that we create, associate, and save the TeamcenterModel object (with the new Guid)
                    var modelRecord = context.TeamcenterModels.Where(a => a.ModelId == outputFileGuid).FirstOrDefault();
                    if (modelRecord == null)
                    {

                        modelRecord = new TeamcenterModel()
                        {
                            ModelId = outputFileGuid,
                            Name = latestItemName,
                            ItemUID = latestItemUid,
                            ItemID = latestItemId,
                            ItemRev = latestItemLatestRevRev,
                            ItemRevUID = latestItemLatestRevUid,
                            ImanFileUID = latestImanFileUid
                        };
                        context.TeamcenterModels.Add(modelRecord);
                    }
                    else
                    {
                        modelRecord.Name = latestItemName;
                        modelRecord.ItemUID = latestItemUid;
                        modelRecord.ItemID = latestItemId;
                        modelRecord.ItemRev = latestItemLatestRevRev;
                        modelRecord.ItemRevUID = latestItemLatestRevUid;
                        modelRecord.ImanFileUID = latestImanFileUid;
                    }
                    context.SaveChanges();
                }
            }
            
            

            // false only after a failed TPM submission; the notes then go back joined by CRLF in a
            // 400 body.
            if (result)
            {
                // Example reply when an earlier download was reused and resubmitted:
                // {"FileChanged":true,"Downloaded":false,"Resubmitted":true,"Notes":[...]}.
                JObject jsonObj = new JObject()
                    {
                        { "FileChanged", fileChanged },
                        { "Downloaded", downloaded },
                        { "Resubmitted", resubmitted },
                        { "Notes", new JArray(actions.ToArray()) },
                    }; 

                var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
                {
                    DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
                    DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTimeOffset,
                    DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.RoundtripKind,
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffffffzzz",
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                };

                // Formatting.None gives compact JSON on a single line.
                String jsonString = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None, serializerSettings);
                httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
                httpResponse.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }
            else
            {
                httpResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                httpResponse.Content = new StringContent(string.Join("\r\n", actions), Encoding.UTF8);
            }
            
            return httpResponse;
        }

    }
}
