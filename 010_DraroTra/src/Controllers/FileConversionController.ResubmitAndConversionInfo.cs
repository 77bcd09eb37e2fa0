/*
 * Three HTTP endpoints share the conversion log records that track jobs sent to TPM for one output
 * model. A resubmit endpoint finds the stored input file for an input id, checks the caller's
 * rights and takes the newest conversion log for the model. It then builds a TPM option string,
 * either from fresh form settings or by reusing the stored one, and submits the job. On success it
 * rewrites that same log row in place with the new job id, times and options. The two GET
 * endpoints read the newest log row for a model back: one returns the user-supplied options saved
 * by a "NewSettings" resubmit, and the other returns the Output_ tokens found in the saved option
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data.Entity;
using System.IO;
using System.Web;
using System.Diagnostics;
using Microsoft.AspNet.Identity;
using System.Web.UI.WebControls;

using DraroTra.EFContext.Application;
using DraroTra.EFContext.TpmFileConversion;
using DraroTra.EFModels.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using System.Configuration;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Text;
using DraroTra.EFModels.TpmFileConversion;
using Microsoft.Web.Administration;
using System.Net.Http.Headers;
using System.Web.UI;
using System.Numerics;
using System.Collections.Specialized;
using System.Security.Claims;
using System.Web.Http.Results;
using System.Data.SqlClient;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.Controllers {
    public partial class FileConversionController : ApiController {
        /// <summary>
        /// Resubmits the input file behind a model to TPM and updates the model's newest conversion
        /// log row rather than adding a new one. The steps run in a fixed order: role check, form
        /// parsing, schedule and server URL, locating the source file, per-model permission, option
        /// building, submission, then saving. Every early exit returns before SaveChanges, so the
        /// log row is only changed after a job id other than -1 comes back.
        /// </summary>
        [HttpPost]
        [Route("ResubmitTpmJob")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ResubmitTpmJob(HttpRequestMessage request) {
            string rtnMsg = null;
            HttpResponseMessage sendResult = null;

            // Any one of these roles is enough to pass; a non-null result is a ready-made
            // rejection response and is returned unchanged.
            var roleFilters = new[] { "Admin", "SubAdmin", "CadFileUploader" };
            sendResult = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleFilters);
            if (sendResult != null) {
                return sendResult;
            }

            var contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header or media type becomes an empty string, so the JSON
            // comparison below fails instead of throwing.
            var contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection formData = null;
            // Form-urlencoded, multipart and JSON bodies are all flattened into one name/value
            // collection. Any other content type leaves formData null.
            if (request.Content.IsFormData()) {
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent()) {
                formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentMediaType == "application/json") {
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Each field takes only its first value; fields that are absent come back null from
            // FirstOrDefault.
            var inputId = WebApiHelper.GetValuesFromNvc(formData, "InputId").FirstOrDefault();
            var modelId = WebApiHelper.GetValuesFromNvc(formData, "ModelId").FirstOrDefault();
            var process = WebApiHelper.GetValuesFromNvc(formData, "Process").FirstOrDefault();
            var config = WebApiHelper.GetValuesFromNvc(formData, "Config").FirstOrDefault();
            var useCustomOptions = WebApiHelper.GetValuesFromNvc(formData, "UseCustomOptions").FirstOrDefault();
            var useCustomBool = false;
            // bool.TryParse accepts "true"/"false" in any letter case and leaves false for null or
            // other text. The following check also accepts "on", the value a browser posts for a
            // checked HTML checkbox.
            bool.TryParse(useCustomOptions, out useCustomBool);
            if (useCustomOptions != null && useCustomOptions.ToLower() == "on") {
                useCustomBool = true;
            }
            var customOptions = WebApiHelper.GetValuesFromNvc(formData, "Options").FirstOrDefault();
            // Keeps every posted value, because several additional outputs can be chosen at once.
            // Later code filters it with Contains and Where and reassigns it with ToArray.
            var additionalOutput = WebApiHelper.GetValuesFromNvc(formData, "AdditionalOutput");
            var resubmitChoice = WebApiHelper.GetValuesFromNvc(formData, "ResubmitChoice")
                .FirstOrDefault();

            var emailSetting = WebApiHelper.GetValuesFromNvc(formData, "EmailNotification")
                .FirstOrDefault();

            DateTime? delayStartTime = null;
            var delayExecution = false;
            // A start time is only computed when TpmStartDelay parses as true. Otherwise
            // delayStartTime stays null.
            bool.TryParse(WebApiHelper.GetValuesFromNvc(formData, "TpmStartDelay").FirstOrDefault(), out delayExecution);
            if (delayExecution) {
                var timeString = WebApiHelper.GetValuesFromNvc(formData, "TpmStartTime").FirstOrDefault();
                var dateString = WebApiHelper.GetValuesFromNvc(formData, "TpmStartDate").FirstOrDefault();
                if (timeString != null) {
                    // The @ prefix makes this the literal six-character text backslash-u-2-0-0-e,
                    // and that text is removed from both strings before parsing.
                    timeString = timeString.Replace(@"\u200e", string.Empty);
                }
                if (dateString != null) {
                    dateString = dateString.Replace(@"\u200e", string.Empty);
                }
                DateTime parsedDate, parsedTime;
                // Both strings must parse. When either fails, delayStartTime stays null even
                // though a delay was requested.
                bool dateResult = DateTime.TryParse(timeString, out parsedTime);
                if (DateTime.TryParse(dateString, out parsedDate) && dateResult) {
                    // Takes the calendar day from the date field and only the hour and minute from
                    // the time field, and sets seconds to zero. For example, a time field of
                    // "14:30:45" gives 14:30:00 on the parsed day.
                    delayStartTime = new DateTime(parsedDate.Year, parsedDate.Month,
                        parsedDate.Day, parsedTime.Hour, parsedTime.Minute, 0);
                }
            }

            // InstDir and DataDir are passed to the option-string builder. DataDir is also the
            // root under which input files are stored.
            var wwwBase = ConfigurationManager.AppSettings["InstDir"];
            var dataDirBase = ConfigurationManager.AppSettings["DataDir"];
            // Uses the global TPM server URL when one is set. Otherwise it uses the request's
            // scheme, host and port plus the application's root virtual path.
            string serverUrl = Global.ServerUrlForTpm != null ? Global.ServerUrlForTpm :
                request.RequestUri.GetLeftPart(UriPartial.Authority) +
                VirtualPathUtility.ToAbsolute("~");
            Uri uriResult;
            // A ServerUrlForTpm app setting that parses as an absolute URI overrides both choices
            // above. Only its scheme, host and port are kept, so any path in the setting is
            // dropped.
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ServerUrlForTpm"])) {
                if (Uri.TryCreate(ConfigurationManager.AppSettings["ServerUrlForTpm"],
                    UriKind.Absolute, out uriResult)) {
                    serverUrl = uriResult.GetLeftPart(UriPartial.Authority);
                }
            }

            string dataFile = null;
            // Input files live in DataDir/InputData/<InputId>. InputId must be present, because
            // Path.Combine throws on a null segment.
            string sourcePath = Path.Combine(dataDirBase, "InputData", inputId);
            if (Directory.Exists(sourcePath)) {
                using (var appdbctx = new ApplicationDbContext()) {
                    // The recorded upload name is tried first. When no upload record exists,
                    // dataFile stays null and the request ends as 404 below.
                    var sourceFile = appdbctx.UploadedFiles
                        .Where(a => a.Id == inputId)
                        .Select(a => a.FileName)
                        .FirstOrDefault();
                    if (sourceFile != null) {
                        var candidateFile = Path.Combine(sourcePath, sourceFile);
                        if (File.Exists(candidateFile)) {
                            dataFile = candidateFile;
                        }
                        else {
                            // When the recorded file is gone from the folder, the first file
                            // Directory.GetFiles returns is used instead. The order of that list
                            // is not defined.
                            candidateFile = Directory.GetFiles(sourcePath).FirstOrDefault();
                            if (candidateFile != null && File.Exists(candidateFile)) {
                                dataFile = candidateFile;
                            }
                        }
                    }
                }
            }
            // Every path that fails to locate an existing file ends here with 404 and a plain-text
            // message.
            if (dataFile == null || !File.Exists(dataFile)) {
                rtnMsg = "Source data not found, can't re-submit job";
                sendResult = new HttpResponseMessage(HttpStatusCode.NotFound);
                sendResult.Content = new StringContent(rtnMsg, Encoding.UTF8);
                return sendResult;
            }

            // Admin and SubAdmin skip the per-model checks. A user who is only an uploader needs
            // write permission on the model, and a conversion log must already pair this model
            // with this input id, otherwise the answer is 403.
            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") &&
                User.IsInRole("CadFileUploader")) {
                using (var idenDbCtx = new ApplicationDbContext()) {
                    sendResult = WebApiHelper.RedirectIfMissingWritePermissionOnModel(idenDbCtx,
                        User.Identity.GetUserId(), modelId);
                    if (sendResult != null) {
                        return sendResult;
                    }
                    if (!idenDbCtx.ConversionLogs.Any(a => a.OutputFileId == modelId && a.InputFileId == inputId)) {
                        return new HttpResponseMessage(HttpStatusCode.Forbidden);
                    }
                }
            }
            // The check looks at the posted Options text whatever resubmit choice was made. Any
            // occurrence of the substring rejects the request with 400.
            if (!string.IsNullOrWhiteSpace(customOptions) &&
                customOptions.Contains("extract_top_level_assy")) {
                rtnMsg = "Extract top level assembly option is unsupported with resubmissions.\n" +
                    "Unable to re-submit job.";
                sendResult = new HttpResponseMessage(HttpStatusCode.BadRequest);
                sendResult.Content = new StringContent(rtnMsg, Encoding.UTF8);
                return sendResult;
            }

            using (var db = new ApplicationDbContext()) {
                // Only log rows with an input file count, and the one with the latest
                // TpmSubmitDateTime wins. That field is rewritten on each resubmit, so the row
                // updated last time is normally the one found again. With no such row, the model
                // is treated as converted elsewhere and the request is answered with 202.
                FileConversionLog lastConvLog = db.ConversionLogs
                    .Where(a => a.OutputFileId == modelId && a.InputFileId != null)
                    .OrderByDescending(a => a.TpmSubmitDateTime)
                    .FirstOrDefault();
                if (lastConvLog != null) {
                    var priorJobId = lastConvLog.TpmJobId;
                    string tpmOptionString = null;
                    // The posted Process value is discarded at this point. The process comes from
                    // the log row, or from FileConversionHelper.DecideTpmProcess when the row has
                    // none.
                    process = lastConvLog.TpmProcess;
                    if (process == null) {
                        process = FileConversionHelper.DecideTpmProcess();
                    }
                    // An unknown process name falls back to the first process row in the table.
                    // Only an empty table produces the 400 below.
                    var processConfig = db.TpmProcesses.Where(a => a.Name == process).FirstOrDefault();
                    if (processConfig == null) {
                        processConfig = db.TpmProcesses.FirstOrDefault();
                    }
                    if (processConfig == null) {
                        var msgs = new List<string>();
                        msgs.Add("Process not recognised");
                        sendResult = WebApiHelper.RedirectBadRequestInvalidInput(request, msgs);
                        return sendResult;
                    }
                    process = processConfig.Name;
                    var outputname = lastConvLog.OutputFileId;
                    // Starts from the posted Options text. This text is used only when
                    // UseCustomOptions is true or "on", or when resubmitChoice is not
                    // "NewSettings", in which case configOptions is only saved and never
                    // submitted.
                    var configOptions = customOptions;
                    if (resubmitChoice == "NewSettings") {
                        // Generate TPM option string with values of the Option Name/Option Value pairs.  
                        if (!useCustomBool) {
                            // Replaces the custom text with the options string of the named
                            // configuration for this process. It becomes null when the name does
                            // not match.
                            configOptions = db.TpmProcessConfigurations
                                .Where(a => a.Name == config && a.TpmProcessId == processConfig.Id)
                                .Select(a => a.OptionsString)
                                .FirstOrDefault();
                        }
                        var modelNameInteded = WebApiHelper.GetValuesFromNvc(formData, "ModelName").FirstOrDefault();
                        if (modelNameInteded != null) {
                            // Limits the cleaned model name to 245 characters before it is quoted
                            // into the options as ModelName "<name>".
                            var lenLimit = 245;
                            modelNameInteded = WebApiHelper.MakeValidWindowsFileName(modelNameInteded, lenLimit);
                            if (!string.IsNullOrWhiteSpace(modelNameInteded)) {
                                configOptions += string.Format(@" ModelName ""{0}""", modelNameInteded);
                            }
                        }
                        var useTdpAsModelName = false;
                        // An unset or unparsable app setting counts as false.
                        bool.TryParse(ConfigurationManager.AppSettings["UseTdpAsModelName"], out useTdpAsModelName);
                        if (useTdpAsModelName) {
                            if (configOptions == null) {
                                configOptions = "";
                            }
                            // The flag counts as present only when whitespace comes before it,
                            // either followed by more whitespace or at the end of the text. If no
                            // such match is found, the flag is appended once.
                            var tdpOptModel = new Regex(@"\s+UseTdpAsModelName\s+|\s+UseTdpAsModelName$");
                            if (!tdpOptModel.IsMatch(configOptions)) {
                                configOptions += " UseTdpAsModelName";
                            }
                        }
                        if (additionalOutput.Contains("FBX_QUADS")) {
                            var quadAngleValue = WebApiHelper.GetValuesFromNvc(formData,
                                "AdditionalOutputSettings:FBX_QUADS:QuadsFeatureAngle")
                                .FirstOrDefault();
                            if (quadAngleValue != null) {
                                string quadAngle = null;
                                // IsValueInRange is given the bounds "0" and "180" and fills
                                // quadAngle through ref. The angle is written only when it returns
                                // true.
                                if (VRData.IsValueInRange(quadAngleValue, "0", "180", ref quadAngle)) {
                                    var regexName = "quads_feature_angle";
                                    // Matches the option name followed by an alphanumeric or
                                    // dotted value, including one surrounding space on each side.
                                    // For example, in "a quads_feature_angle 30 b" with a new
                                    // angle of 45, the match is " quads_feature_angle 30 " and the
                                    // text becomes "a quads_feature_angle 45 b".
                                    var settingRegex = new Regex(@"(?:^|\s+?)" + regexName +
                                        @"\s+([a-zA-Z0-9\.]+)(?:\s+?|$)");
                                    var settingMatch = settingRegex.Match(configOptions ?? "");
                                    if (!settingMatch.Success) {
                                        configOptions += string.Format(" {0} {1}",
                                            regexName, quadAngle);
                                    }
                                    else if (settingMatch.Success) {
                                        configOptions = configOptions.Replace(settingMatch.Value,
                                            string.Format(" {0} {1} ", regexName, quadAngle));
                                    }
                                }
                            }
                        }
                        if (additionalOutput.Contains("UnityAssetBundle")) {
                            var platform = WebApiHelper.GetValuesFromNvc(formData,
                                    "AdditionalOutputSettings:UnityAssetBundle:UnityPlatform")
                                .FirstOrDefault();
                            if (platform != null) {
                                // String concatenation treats a null configOptions as empty, so
                                // this appends safely after a missing configuration.
                                configOptions = configOptions + " UABPlatform " + platform;
                            }
                        }
                        if (additionalOutput.Contains("JT")) {
                            var jtOutType = WebApiHelper.GetValuesFromNvc(formData,
                                "AdditionalOutputSettings:JT:StructureOutputType")
                                .FirstOrDefault();
                            // Only PLMXML, PLMXMLJT and STEPBOM add a structure-type token here.
                            // The value "JT" adds nothing, but like PLMXMLJT it makes the
                            // structure option below be read.
                            switch (jtOutType) {
                                case "PLMXML":
                                    configOptions = configOptions + " JT_StructureOutputType_PLMXML";
                                    break;
                                case "PLMXMLJT":
                                    configOptions = configOptions + " JT_StructureOutputType_PLMXMLJT";
                                    break;
                                case "STEPBOM":
                                    configOptions = configOptions + " JT_StructureOutputType_STEPBOM";
                                    break;
                            }
                            if (jtOutType == "JT" || jtOutType == "PLMXMLJT") {
                                var jtStructOption = WebApiHelper.GetValuesFromNvc(formData,
                                        "AdditionalOutputSettings:JT:StructureOption")
                                    .FirstOrDefault();
                                switch (jtStructOption) {
                                    case "Monolithic":
                                        configOptions = configOptions + " JT_StructureOption_Monolithic";
                                        break;
                                    case "PerPart":
                                        configOptions = configOptions + " JT_StructureOption_PerPart";
                                        break;
                                    case "FullShatter":
                                        configOptions = configOptions + " JT_StructureOption_FullShatter";
                                        break;
                                }
                            }
                        }
                        if (additionalOutput.Contains("GLTF")) {
                            var v2GltfAsGlb = WebApiHelper.GetValuesFromNvc(formData,
                                    "AdditionalOutputSettings:GLTF:ExportAsGlb")
                                .FirstOrDefault();
                            var v2GltfAsGlbBool = false;
                            // The GLB flag is added for "on" in any letter case, or for text that
                            // parses as true.
                            if (v2GltfAsGlb != null && (string.Compare(v2GltfAsGlb, "on", true) == 0 ||
                                (bool.TryParse(v2GltfAsGlb, out v2GltfAsGlbBool) && v2GltfAsGlbBool))) {
                                configOptions += " gltf_export_as_glb";
                            }
                        }
                        if (additionalOutput.Contains("ARR")) {
                            // FOR_ARR is always added when ARR is chosen. Passthrough is added
                            // only when its setting parses as true. The ARR scene graph mode goes
                            // into the server options further down instead.
                            configOptions += " FOR_ARR";
                            var includePassthroughData = false;
                            bool.TryParse(WebApiHelper.GetValuesFromNvc(formData,
                                "AdditionalOutputSettings:ARR:SourceDataPassthrough").FirstOrDefault(),
                                out includePassthroughData);
                            if (includePassthroughData) {
                                configOptions += " ARR_SourceData_Passthrough";
                            }
                        }
                        if (additionalOutput.Contains("SVG")) {
                            var svgAxis = WebApiHelper.GetValuesFromNvc(formData,
                                    "AdditionalOutputSettings:SVG:ViewAxis")
                                .FirstOrDefault();
                            // Only the X and Y axes add a token. Any other value or a missing one
                            // adds nothing.
                            switch (svgAxis) {
                                case "X":
                                    configOptions += " SVG_ViewAxis_X";
                                    break;
                                case "Y":
                                    configOptions += " SVG_ViewAxis_Y";
                                    break;
                            }
                        }
                        if (additionalOutput.Contains("JT")) {
                            // Without a JT licence, JT is removed from the chosen outputs, in any
                            // letter case, so no Output_JT token is emitted. Tokens already added
                            // to configOptions for JT are left in place.
                            if (!Global.FlexLicManager.CanProduceJtOutput) {
                                additionalOutput = additionalOutput.Where(a => string.Compare(a, "JT", true) != 0).ToArray();
                            }
                            else {
                                var jtStructOutTypeKey = "AdditionalOutputSettings:JT:StructureOutputType";
                                var jt_structure_output_type = WebApiHelper.GetValuesFromNvc(formData, jtStructOutTypeKey).FirstOrDefault();
                                if (jt_structure_output_type != null) {
                                    // This block adds key/value tokens, such as
                                    // "JT_StructureOutputType PLMXML". These are separate from the
                                    // single-word tokens added earlier for the same form fields.
                                    if (jt_structure_output_type == "PLMXML" || jt_structure_output_type == "PLMXMLJT" || jt_structure_output_type == "STEPBOM") {
                                        configOptions = configOptions + " JT_StructureOutputType " + jt_structure_output_type;
                                    }
                                }
                                var jtStructOptionKey = "AdditionalOutputSettings:JT:StructureOption";
                                var jt_structure_option = WebApiHelper.GetValuesFromNvc(formData, jtStructOptionKey).FirstOrDefault();
                                if (jt_structure_option != null) {
                                    if (jt_structure_option == "PER_PART" || jt_structure_option == "FULL_SHATTER") {
                                        configOptions = configOptions + " JT_StructureOption " + jt_structure_option;
                                    }
                                }
                            }
                        }
                        // Support additional selected outputs
                        tpmOptionString = FileConversionHelper.GenerateTpmCustomOptionsString(process,
                            serverUrl, outputname, configOptions, wwwBase, dataDirBase);
                        foreach (var addOut in additionalOutput) {
                            tpmOptionString += " Output_" + addOut;
                        }
                    }
                    else {
                        // Any other choice reuses the previous option string exactly. The posted
                        // AdditionalOutput list is still checked below for GLTF and ARR.
                        tpmOptionString = lastConvLog.TpmOptionString;
                    }
                    bool appendGlbOutput = false;
                    bool.TryParse(ConfigurationManager.AppSettings["ModelViewer_AlwaysCreateGlbIfPossible"], out appendGlbOutput);
                    // Applies to both resubmit choices when the setting is true and GLTF is a
                    // licensed output.
                    if (appendGlbOutput && Global.FlexLicManager.LicensedOutputs.Contains("GLTF")) {
                        if (additionalOutput.Contains("GLTF")) {
                            // Matches gltf_export_as_glb as a whole word separated by whitespace
                            // or the string ends. The flag is appended only when it is absent, so
                            // it never appears twice from this step.
                            var gltfAsGlb = new Regex(@"(^|^.*?\s+)gltf_export_as_glb(\s+.*?$|$)");
                            if (!gltfAsGlb.IsMatch(tpmOptionString)) {
                                tpmOptionString += " gltf_export_as_glb";
                            }
                        }
                        else {
                            // GLTF was not chosen, so it is added as an output along with the GLB
                            // flag.
                            tpmOptionString += " Output_GLTF gltf_export_as_glb";
                        }
                    }
                    string varserverOptionString = null;
                    if (!string.IsNullOrWhiteSpace(emailSetting)) {
                        varserverOptionString = string.Format(@"EmailNotification {0}", emailSetting);
                    }
                    if (additionalOutput.Contains("ARR")) {
                        var arrSceneGraphMode = WebApiHelper.GetValuesFromNvc(formData,
                                "AdditionalOutputSettings:ARR:SceneGraphMode").FirstOrDefault();
                        if (arrSceneGraphMode != null) {
                            if (varserverOptionString == null) {
                                // When no email setting exists, the text starts with a leading
                                // space. Otherwise the scene graph mode is appended after the
                                // EmailNotification pair.
                                varserverOptionString = string.Format(" {0} {1}", "ARR_SceneGraphMode", arrSceneGraphMode);
                            }
                            else {
                                varserverOptionString += string.Format(" {0} {1}", "ARR_SceneGraphMode", arrSceneGraphMode);
                            }
                        }
                    }
                    // Server options are set on the tracked entity before submission. They are
                    // persisted only when SaveChanges runs after a successful job.
                    lastConvLog.ServerOptions = varserverOptionString;
                    var success = -1;
                    // success is the new job id, and -1 means no job was created. A true return
                    // with -1 still produces the "Failed to resubmit" message, and a false return
                    // gives the service-unavailable message.
                    if (FileConversionHelper.SubmitFileToTpm(dataFile, process, tpmOptionString, delayStartTime, out success)) {
                        rtnMsg = success != -1 ? string.Format("Tpm Job {0} resubmitted as job {1} with options: {2}",
                            priorJobId, success, tpmOptionString) :
                            string.Format("Failed to resubmit job {0}", priorJobId);
                    }
                    else {
                        rtnMsg = "Failed to submit to TPM at this time. Please try again later or verify that the TPM services are running and have sufficent licenses.";
                    }
                    // Either failure form ends with 503 and a failed usage-log entry. Nothing is
                    // saved to the database.
                    if (success == -1) {
                        sendResult = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                        sendResult.Content = new StringContent(rtnMsg, Encoding.UTF8);
                        UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "JobResubmit",
                            false, 2, User.Identity.GetUserId(), rtnMsg);
                        return sendResult;
                    }
                    // The existing log row is overwritten with the new job. The submit time
                    // becomes the delayed start or now, the status and error are cleared, and the
                    // completion time is reset, so the row reads as a fresh pending job.
                    lastConvLog.TpmJobId = success;
                    lastConvLog.TpmSubmitDateTime = delayStartTime.HasValue ? delayStartTime.Value : DateTime.Now;
                    lastConvLog.TpmStatus = "";
                    lastConvLog.TpmError = "";
                    lastConvLog.TpmCompletedDateTime = null;

                    lastConvLog.TpmOptionString = tpmOptionString;
                    if (resubmitChoice == "NewSettings") {
                        // Only a "NewSettings" resubmit records the options used.
                        // GetConvertedFileOptions returns this value.
                        lastConvLog.UserSuppliedOptions = configOptions;
                    }
                    db.SaveChanges();
                }
                else {
                    // Answered with 202 Accepted rather than an error status, and no usage-log
                    // entry is written.
                    rtnMsg = "Action is unavailable for files processed on an external server";
                    sendResult = new HttpResponseMessage(HttpStatusCode.Accepted);
                    sendResult.Content = new StringContent(rtnMsg, Encoding.UTF8);
                    return sendResult;
                }
            }
            // Reached only after SaveChanges. The body carries the message with the new job id and
            // its option string.
            sendResult = new HttpResponseMessage(HttpStatusCode.OK);
            sendResult.Content = new StringContent(rtnMsg, Encoding.UTF8);
            UsageLogHelper.AddUsageLogEntry("TpmJobSubmission", "JobResubmit", 
                true, 2, User.Identity.GetUserId(), rtnMsg);
            return sendResult;
        }

        
        /// <summary>
        /// Returns the user-supplied options text from the model's newest conversion log as plain
        /// text. Access rules match the resubmit endpoint's role and write-permission checks,
        /// without the input-pairing check.
        /// </summary>
        [HttpGet]
        [Route("ConversionInfo/{outputFileId}/useroptions")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetConvertedFileOptions(string outputFileId) {

            HttpResponseMessage sendResult = null;

            var roleFilters = new[] { "Admin", "SubAdmin", "CadFileUploader" };
            sendResult = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleFilters);
            if (sendResult != null) {
                return sendResult;
            }
            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") &&
                User.IsInRole("CadFileUploader")) {
                using (var idenDbCtx = new ApplicationDbContext()) {
                    sendResult = WebApiHelper.RedirectIfMissingWritePermissionOnModel(idenDbCtx,
                        User.Identity.GetUserId(), outputFileId);
                    if (sendResult != null) {
                        return sendResult;
                    }
                }
            }
            bool foundMatch = false;
            string userOpts = null;
            using (var db = new ApplicationDbContext()) {
                // Unlike resubmission, rows without an input file are included here. The newest
                // row by submit time is used.
                FileConversionLog lastConvLog = db.ConversionLogs
                    .Where(a => a.OutputFileId == outputFileId)
                    .OrderByDescending(a => a.TpmSubmitDateTime)
                    .FirstOrDefault();
                if (lastConvLog != null) {
                    foundMatch = true;
                    userOpts = lastConvLog.UserSuppliedOptions;
                }
            }
            // Returns 404 with an empty body when no log exists, and also when the newest log
            // holds no user options. This happens when its last resubmit did not use "NewSettings"
            // or when no resubmit set it at all.
            if (foundMatch && userOpts != null) {
                sendResult = new HttpResponseMessage(HttpStatusCode.OK);
                sendResult.Content = new StringContent(userOpts, Encoding.UTF8);
            }
            else {
                sendResult = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return sendResult;
        }
        
        /// <summary>
        /// Lists the outputs that the model's newest conversion log requested, one name per line,
        /// taken from the Output_ tokens of its TPM option string.
        /// </summary>
        [HttpGet]
        [Route("ConversionInfo/{outputFileId}/requestedoutputs")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetConvertedFileRequestedOutputs(string outputFileId) {

            HttpResponseMessage sendResult = null;

            var roleFilters = new[] { "Admin", "SubAdmin", "CadFileUploader" };
            sendResult = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleFilters);
            if (sendResult != null) {
                return sendResult;
            }
            // Same checks as the other endpoints. Uploader-only users need write permission on the
            // model, while Admin and SubAdmin skip the check.
            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") &&
                User.IsInRole("CadFileUploader")) {
                using (var idenDbCtx = new ApplicationDbContext()) {
                    sendResult = WebApiHelper.RedirectIfMissingWritePermissionOnModel(idenDbCtx,
                        User.Identity.GetUserId(), outputFileId);
                    if (sendResult != null) {
                        return sendResult;
                    }
                }
            }
            bool foundMatch = false;
            string requestedOutputList = null;

            using (var db = new ApplicationDbContext()) {
                var conversionLog = db.ConversionLogs
                    .Where(a => a.OutputFileId == outputFileId)
                    .OrderByDescending(a => a.TpmSubmitDateTime)
                    .FirstOrDefault();
                if (conversionLog != null) {
                    foundMatch = true;
                    var allOutputs = new StringBuilder();
                    // Captures everything after "Output_" up to the next space. For example, "...
                    // Output_FBX Output_GLTF gltf_export_as_glb" yields FBX and GLTF, each
                    // followed by a line break.
                    var listRegex = new Regex(@"Output_([^ ]+)");
                    foreach (Match listItemMatch in listRegex.Matches(conversionLog.TpmOptionString)) {
                        allOutputs.AppendLine(listItemMatch.Groups[1].Value);
                    }
                    // The builder always produces a string once a log is found. A log without
                    // Output_ tokens therefore returns 200 with an empty body, not 404.
                    requestedOutputList = allOutputs.ToString();
                }
            }
            if (foundMatch && requestedOutputList != null) {
                sendResult = new HttpResponseMessage(HttpStatusCode.OK);
                sendResult.Content = new StringContent(requestedOutputList, Encoding.UTF8);
            }
            else {
                // Reached only when no conversion log exists for the model.
                sendResult = new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            return sendResult;
        }
    }
}
