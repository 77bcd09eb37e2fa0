/*
 * SignalR hub through which signed-in users with one of three roles ask for server-side work on a
 * model. They can send an optimization command file or request the optimized data in another
 * output format. Each call checks the caller's role and read access, then looks for reusable
 * results in the connection's temp folder under DataDir/Temp/WebViewer. If none are found, it
 * submits a job through FileConversionHelper.SubmitFileToTpm and returns a
 * ServerMethodResponseBase. The static resultModelIds map links each connection to the model of
 * its last command file. OnConnected creates the per-connection temp folder, and OnDisconnected
 * removes that folder and the connection's map entry.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.Identity;
using System.Threading.Tasks;
using System.IO;
using DraroTra.Logic;
using System.Configuration;
using System.Text;
using System;
using System.Linq;
using System.Collections.Concurrent;
using DraroTra.EFContext.Application;

namespace DraroTra.Hubs
{
    /// <summary>
    /// Clients reach this hub by the name "webViewerHub", and the server reaches them through the
    /// calls declared on IWebViewerClient.
    /// </summary>
    [HubName("webViewerHub")]
    public class WebViewerHub : Hub<IWebViewerClient>
    {
        // The model that each connection's optimization results are for
        private static readonly ConcurrentDictionary<string, string> resultModelIds = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Handles a command file sent from the viewer. It checks sign-in, role, model id shape and
        /// folder access, then tries to reuse an earlier optimized GLB whose command file text
        /// hashes the same. If there is none, it writes the text into a fresh input folder and
        /// submits a "WebViewerOptimizationBackend" job. commandFileText must not be null, because
        /// its Length is read for the log message.
        /// </summary>
        [HubMethodName("receiveCommandFileString")]
        public async Task<ServerMethodResponseBase> ReceiveCommandFileString(string modelId, string commandFileText)
        {
            // Sign-in is checked first, because the later steps read Identity.Name and GetUserId.
            if (!this.Context.User.Identity.IsAuthenticated)
            {
                return new ServerMethodResponseBase(false, "User signin is missing or expired.");
            }
            // Holding any one of the three roles is enough to go on; Admin also skips the folder
            // access check further down.
            if(!(new string[] { "Admin", "CadFileUploader", "SubAdmin"}).Any(r => this.Context.User.IsInRole(r)))
            {
                return new ServerMethodResponseBase(false, "User lacks required role.");
            }
            // modelId is later joined into paths and file names, so it must be a single segment:
            // null, empty, "." and ".." are rejected, and so is any name with invalid file-name
            // characters, which include the directory separators. For example, "m1" passes, while
            // "../m1" or "a/b" fail.
            if (!IsSinglePathSegment(modelId))
            {
                return new ServerMethodResponseBase(false, "Invalid model id.");
            }

            string userName = this.Context.User.Identity.Name;
            string userId = this.Context.User.Identity.GetUserId();
            // The placeholders are used out of order: {2} is the model id and {3} is the text
            // length.
            string msg = string.Format("User '{0}' ({1}) sent command file with {3} characters for model {2}",userName, userId, modelId, commandFileText.Length);
            await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);

            string serverUrl = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm : this.Context.Request.Url.GetLeftPart(UriPartial.Authority) + System.Web.VirtualPathUtility.ToAbsolute("~");
            string instDir = ConfigurationManager.AppSettings["InstDir"];
            string dataDir = ConfigurationManager.AppSettings["DataDir"];

            // The per-connection temp folder created in OnConnected; destDirPath is later
            // reassigned to the new input folder.
            string destDirPath = Path.Combine(dataDir, "Temp", "WebViewer", this.Context.ConnectionId);
            

            // Security check to verify user has read access for model id
            bool userHasAccess = false;

            // Admins get access to every model without a database lookup.
            if (this.Context.User.IsInRole("Admin") == true)
            {
                userHasAccess = true;
            }
            else
            {
                // A new database context is opened only for non-admins and disposed once the
                // access check is done.
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    var folderIdsAccessible = FolderHelper.GetFolderIdsUserCanReadFrom(context, userId);

                    // Check if file is inside user-readable folder
                    string folderId = context.FolderContents.Where(a => a.ContentId == modelId).Select(a => a.FolderId).FirstOrDefault();
                    // Only the first folder row found for the model is checked, so access depends
                    // on that one folder being among the folders the user can read.
                    userHasAccess = folderIdsAccessible.Contains(folderId);
                }
            }

            if (userHasAccess == false)
            {
                msg = string.Format("User lacks read access for model.");
                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);
            }
            // Because this is a constant true, reuse of earlier results depends only on the temp
            // folder existing.
            const bool lookForExistingResults = true;
            string existingResultFile = null; 
            // Command files kept for another model must not match this model's
            string resultModelId = null;
            // Reads the model of this connection's previous command file before overwriting it; on
            // the first call TryGetValue leaves null.
            resultModelIds.TryGetValue(this.Context.ConnectionId, out resultModelId);
            resultModelIds[this.Context.ConnectionId] = modelId;
            // When the model changes (for example A then B), or on a connection's first call, old
            // .commandfile files are deleted so a hash match below cannot hand back model A's GLB
            // for model B.
            if (resultModelId != modelId && Directory.Exists(destDirPath) == true)
            {
                // The extension test ignores case, and ToArray takes a snapshot of the list before
                // any file is deleted.
                foreach (string commandFilePath in Directory.GetFiles(destDirPath).Where(a => String.Compare(Path.GetExtension(a), ".commandfile", true) == 0).ToArray())
                {
                    File.Delete(commandFilePath);
                }
            }
            if (lookForExistingResults && Directory.Exists(destDirPath) == true)
            {
                // Try finding matching commandfile text
                string currentCommandFileHash = WebApiHelper.CalculateSha1(commandFileText);
                // Each stored command file is hashed and compared as a string with the hash of the
                // text just received.
                foreach(string commandFilePath in Directory.GetFiles(destDirPath).Where(a=> String.Compare(Path.GetExtension(a),".commandfile",true) == 0).ToArray())
                {
                    // The file is opened read-only with FileShare.Read, so other readers are not
                    // blocked while it is hashed.
                    using (FileStream commandFileStream = new FileStream(commandFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string pastCommandFileHash = WebApiHelper.CalculateSha1(commandFileStream);
                        if (pastCommandFileHash == currentCommandFileHash)
                        {
                            string baseName = Path.GetFileNameWithoutExtension(commandFilePath);
                            // The result is looked up by name: "X.commandfile" pairs with
                            // "X_draco.glb" in the same folder.
                            string pastOptimizedGlbPath = Path.Combine(destDirPath, baseName + "_draco.glb");
                            if (File.Exists(pastOptimizedGlbPath))
                            {
                                existingResultFile = pastOptimizedGlbPath;
                            }
                            // The loop stops at the first hash match even when its GLB is missing;
                            // in that case existingResultFile stays null and a new job is
                            // submitted.
                            break;
                        }
                    }
                }
            }
            if(existingResultFile != null)
            {
                // Only the model id and a tag are sent; the client loads the optimized GLTF
                // without being given the file path.
                await Clients.Caller.loadOptGltf(modelId, "AfterCommandFileOptimization");
                msg = $"Found existing results";
                // This is the only place that returns ApplyOptimizationResponse, always with
                // ExistingDataFound set to true.
                return new ApplyOptimizationResponse(true, msg,true);
            }

            // Only the presence of a .bellelin source is checked, and the file itself is not
            // passed on; the job receives the model id. Directory.GetFiles throws if
            // DataDir/VRData/modelId does not exist.
            var jtFiles = Directory.GetFiles(Path.Combine(dataDir, "VRData", modelId), "*.bellelin");
            if(jtFiles.Any() == false)
            {
                msg = $"Couldn't find source BELLELIN file for model.";
                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);

            }

            // Prep temp folder with command file for tpm to use
            string inputDir = Path.Combine(dataDir, "InputData");
            bool idempotency = false;
            string destDirName;
            // Draws GUIDs until it finds a folder name not yet used under InputData, so each
            // submission gets its own empty input folder.
            do
            {
                destDirName = Guid.NewGuid().ToString();
                destDirPath = Path.Combine(inputDir, destDirName);
                idempotency = Directory.Exists(destDirPath);
            } while (idempotency == true);
            Directory.CreateDirectory(destDirPath);
            // The timestamp keeps seven fractional-second digits plus the UTC offset; colons are
            // removed because Windows file names cannot contain them (for example, "+02:00"
            // becomes "+0200").
            string destCommandFileName = string.Format("CommandFile_{0}_{1}.txt", modelId, DateTime.Now.ToString("yyyyMMdd_HHmmssfffffffzzz").Replace(":",""));
            string destCommandFilePath = Path.Combine(destDirPath, destCommandFileName);
            // The command file is written with a .txt name in the input folder, not as a
            // .commandfile in the temp folder searched above.
            File.WriteAllText(destCommandFilePath, commandFileText);
            
            // Get TPM options
            StringBuilder sbOptions = new StringBuilder();
            sbOptions.AppendFormat("ServerUrl \"{0}\"", serverUrl);
            // The trailing backslash is trimmed so the quoted path does not end in a backslash
            // right before its closing quote, for example "C:\Data\" becomes "C:\Data".
            sbOptions.AppendFormat(" TesInstDir \"{0}\"", instDir.TrimEnd(new char[] { '\\' }));
            sbOptions.AppendFormat(" TesDataDir \"{0}\"", dataDir.TrimEnd(new char[] { '\\' }));
            sbOptions.AppendFormat(" ModelId {0}", modelId);
            // OutputId is the connection id, the same value that names this connection's temp
            // folder.
            sbOptions.AppendFormat(" OutputId {0}", this.Context.ConnectionId);
            string tpmOptions = sbOptions.ToString();

            // Submit file to TPM
            int tpmJobId = -1;
            string tpmServiceToUse = "WebViewerOptimizationBackend";
            string inputFilePath = destCommandFilePath;
            // SubmitFileToTpm reports success through its return value and gives back the job id
            // through the out parameter.
            if (FileConversionHelper.SubmitFileToTpm(inputFilePath, tpmServiceToUse, tpmOptions, DateTime.Now, out tpmJobId) == false)
            {
                // On failure the message is written to the usage log as an Error, sent to the
                // caller and returned with Ok false.
                msg = string.Format("Failed to create TPM job for process '{0}', file '{1}', options '{2}')", tpmServiceToUse, inputFilePath, tpmOptions);
                // Log
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "Error", false, 2, null, msg);

                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);
            }
            else
            {
                msg = string.Format("Created TPM job {0} for process '{1}', file '{2}', options '{3}'", tpmJobId, tpmServiceToUse, inputFilePath, tpmOptions);

                // Log success
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "Success", false, 2, null, msg);
            }

            await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
            // Ok true here means only that a job was created; no result exists yet.
            return new ServerMethodResponseBase(true, msg);
        }


        /// <summary>
        /// Produces a requested output format from the connection's optimized data. It runs the
        /// same sign-in, role, model id and access checks, and also requires the format to be
        /// listed in Global.AvailableOutputs. If the format's work folder already holds exactly one
        /// result it is reused; otherwise the newest .bellelin in the temp folder is submitted to
        /// "WebViewerOutputBackend".
        /// </summary>
        [HubMethodName("requestResults")]
        public async Task<ServerMethodResponseBase> RequestResults(string modelId, string outputFormat, string resultId)
        {
            if (!this.Context.User.Identity.IsAuthenticated)
            {
                return new ServerMethodResponseBase(false, "User signin is missing or expired.");
            }
            if (!(new string[] { "Admin", "CadFileUploader", "SubAdmin" }).Any(r => this.Context.User.IsInRole(r)))
            {
                return new ServerMethodResponseBase(false, "User lacks required role.");
            }
            if (!IsSinglePathSegment(modelId))
            {
                return new ServerMethodResponseBase(false, "Invalid model id.");
            }


            string userName = this.Context.User.Identity.Name;
            string userId = this.Context.User.Identity.GetUserId();
            string msg = string.Format("User '{0}' ({1}) requested {2} ouput for model {3}", userName, userId, outputFormat, modelId);
            await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);

            // The format is compared ignoring case; it has to pass this check before being joined
            // into the work folder path below.
            if (!Global.AvailableOutputs.Where(a=> String.Compare(a,outputFormat,true) == 0).Any())
            {
                msg = string.Format("Requested format '{0}' isn't supported.", outputFormat);
                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);
            }

            string serverUrl = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm : this.Context.Request.Url.GetLeftPart(UriPartial.Authority) + System.Web.VirtualPathUtility.ToAbsolute("~");
            string instDir = ConfigurationManager.AppSettings["InstDir"];
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            // This is the same per-connection folder that OnConnected creates and OnDisconnected
            // deletes.
            string tempDir = Path.Combine(dataDir, "Temp", "WebViewer", this.Context.ConnectionId);


            // Security check to verify user has read access for model id
            bool userHasAccess = false;

            if (this.Context.User.IsInRole("Admin") == true)
            {
                userHasAccess = true;
            }
            else
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    var folderIdsAccessible = FolderHelper.GetFolderIdsUserCanReadFrom(context, userId);

                    // Check if file is inside user-readable folder
                    string folderId = context.FolderContents.Where(a => a.ContentId == modelId).Select(a => a.FolderId).FirstOrDefault();
                    userHasAccess = folderIdsAccessible.Contains(folderId);
                }
            }
            if (userHasAccess == false)
            {
                msg = string.Format("User lacks read access for model.");
                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);
            }

            string alreadyRegeneratedPath = null; 
            // The folder name uses the caller's casing of outputFormat, not the casing of the
            // matching entry in AvailableOutputs.
            string outputFormatWorkDir = Path.Combine(tempDir, outputFormat);
            if (Directory.Exists(outputFormatWorkDir) == true)
            {
                // Any file that is not .txt counts as output, and this extension test is
                // case-sensitive. A result is reused only when exactly one such file exists; zero
                // or several lead to a new job.
                var previousOutputFiles = Directory.GetFiles(outputFormatWorkDir).Where(a => Path.GetExtension(a) != ".txt").ToArray();
                if(previousOutputFiles.Length == 1)
                {
                    alreadyRegeneratedPath = previousOutputFiles[0];
                }
            }

            if(alreadyRegeneratedPath != null)
            {
                // The client is told to download; no file path is sent.
                await Clients.Caller.downloadResults(modelId, outputFormat);
                msg = "Found existing results.";
                return new ServerMethodResponseBase(true, msg);
            }
            string mostRecentSourceDataFilePath = null;

            // Directory.GetFiles throws if the temp folder is missing, for example after the
            // connection's folder has been deleted.
            var doneFiles = Directory.GetFiles(tempDir, "*.bellelin");
            DateTime bestMatchTime = DateTime.MinValue;
            foreach (var curFile in doneFiles)
            {
                var curFileInfo = new FileInfo(curFile);
                // Starting from DateTime.MinValue, the first file always wins; the strict
                // comparison keeps the earlier listed file when two write times tie.
                if (curFileInfo.LastWriteTime > bestMatchTime)
                {
                    mostRecentSourceDataFilePath = curFile;
                    bestMatchTime = curFileInfo.LastWriteTime;
                }
            }

            // No .bellelin file in the temp folder means no optimized data yet for this
            // connection.
            if(mostRecentSourceDataFilePath == null)
            {
                msg = string.Format("Couldn't find optimized data.");
                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);

            }

            // Get TPM options
            StringBuilder sbOptions = new StringBuilder();
            sbOptions.AppendFormat("ServerUrl \"{0}\"", serverUrl);
            sbOptions.AppendFormat(" TesInstDir \"{0}\"", instDir.TrimEnd(new char[] { '\\' }));
            sbOptions.AppendFormat(" TesDataDir \"{0}\"", dataDir.TrimEnd(new char[] { '\\' }));
            sbOptions.AppendFormat(" ModelId {0}", modelId);
            sbOptions.AppendFormat(" OutputId {0}", this.Context.ConnectionId);
            // Compared with the optimization job, this job gets one extra option, the requested
            // format.
            sbOptions.AppendFormat(" OutputFormat {0}", outputFormat);
            string tpmOptions = sbOptions.ToString();

            // Submit file to TPM
            int tpmJobId = -1;
            string tpmServiceToUse = "WebViewerOutputBackend";
            string inputFilePath = mostRecentSourceDataFilePath;
            if (FileConversionHelper.SubmitFileToTpm(inputFilePath, tpmServiceToUse, tpmOptions, DateTime.Now, out tpmJobId) == false)
            {
                msg = string.Format("Failed to create TPM job for process '{0}', file '{1}', options '{2}')", tpmServiceToUse, inputFilePath, tpmOptions);
                // Log
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "Error", false, 2, null, msg);

                await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
                return new ServerMethodResponseBase(false, msg);
            }
            else
            {
                msg = string.Format("Created TPM job {0} for process '{1}', file '{2}', options '{3}'", tpmJobId, tpmServiceToUse, inputFilePath, tpmOptions);

                // Log success
                DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "Success", false, 2, null, msg);
            }

            await Clients.Caller.logMessage("Sent to caller:\r\n" + msg);
            return new ServerMethodResponseBase(true, msg);
        }

        /// <summary>
        /// Puts the connection in a group named after the user, so all of that user's connections
        /// can be addressed together. It also makes sure the per-connection temp folder exists
        /// before any hub method uses it.
        /// </summary>
        public override Task OnConnected()
        {
            string userName = this.Context.User.Identity.Name;
            Groups.Add(this.Context.ConnectionId, userName);

            string tempDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp", "WebViewer", this.Context.ConnectionId);
            if (Directory.Exists(tempDir) == false)
            {
                Directory.CreateDirectory(tempDir);
            }


            return base.OnConnected();
        }
        /// <summary>
        /// Removes the connection's model entry before deleting its temp folder with all contents.
        /// Any error during deletion is swallowed, so the disconnect still completes when files are
        /// locked.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            string tempDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Temp","WebViewer", this.Context.ConnectionId);
            string resultModelId;
            resultModelIds.TryRemove(this.Context.ConnectionId, out resultModelId);
            try
            {
                if (Directory.Exists(tempDir) == true)
                {
                    Directory.Delete(tempDir,true);
                }
            }
            catch
            {
            }

            return base.OnDisconnected(stopCalled);
        }


        /// <summary>
        /// Reconnecting adds no work; the temp folder and the model entry from before remain in
        /// place.
        /// </summary>
        public override Task OnReconnected()
        {
            return base.OnReconnected();
        }

        /// <summary>
        /// Returns true for a non-empty name that is not "." or ".." and has no character from
        /// Path.GetInvalidFileNameChars, so it cannot climb or split a path when combined.
        /// </summary>
        private static bool IsSinglePathSegment(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }

    /// <summary>
    /// Log of execution step in server
    /// </summary>
    public class ProcessStepTiming
    {
        public int Order { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Seconds from request receipt till completion of operation
        /// </summary>
        public float Seconds { get; set; }
    }



    /// <summary>
    /// Contents of the response returned by hub methods
    /// </summary>
    public class ServerMethodResponseBase
    {
        /// <summary>
        /// Both fields are set only in the constructor, so a response cannot change after it is
        /// built.
        /// </summary>
        private bool _ok;
        private string _message;

        /// <summary>
        /// If the operation was able to be performed.  OK is independent of a computed result's validity.
        /// </summary>
        public bool Ok { get { return _ok; } }
        /// <summary>
        /// In this hub, the message is usually the same text that was also sent to the caller's
        /// log.
        /// </summary>
        public string Message { get { return _message; } }
        /// <summary>
        /// Construct a ServerMethodResponseBase
        /// </summary>
        /// <param name="ok">See OK property.</param>
        /// <param name="message">See Message property</param>
        public ServerMethodResponseBase(bool ok, string message)
        {
            _ok = ok;
            _message = message;
        }
    }

    /// <summary>
    /// Adds a flag for whether an earlier optimization result was reused instead of a new job being
    /// started.
    /// </summary>
    public class ApplyOptimizationResponse : ServerMethodResponseBase
    {
        private bool _existingDataFound;

        public bool ExistingDataFound { get { return _existingDataFound; } }
        /// <summary>
        /// The ok and message values pass unchanged to the base constructor; only the flag is
        /// stored here.
        /// </summary>
        public ApplyOptimizationResponse(bool ok, string message,bool existingDataFound)
            :base(ok, message)
        {
            _existingDataFound = existingDataFound;
        }
    }
}
