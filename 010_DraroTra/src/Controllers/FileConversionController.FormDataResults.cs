/*
 * Handles the completion notice for a TPM conversion job, which arrives as form fields holding
 * JobId, OutputId, Status and Error. When the output belongs to a reprocessing schedule, the
 * method first shifts that model's earlier saves one slot up. It then finds or creates the
 * conversion log record and stamps the result on it. Next it registers the converted model from
 * the output folder, or a placeholder built from the input if conversion failed, and records each
 * posted experience and extra output file. After removing output records whose files are gone, it
 * may start an ARR upload, a background metadata update and email notices, and it logs a summary.
 * IsPathInsideBaseFolder limits posted file paths to the configured data directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.SessionState;
using System.Configuration;

using Microsoft.AspNet.Identity;
using CsvHelper;
using Newtonsoft.Json;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Authentication;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {
        /// <summary>
        /// Returns false only when JobId is missing or not an integer, and in that case sets
        /// outputMessage. Any other run that finishes returns true and leaves outputMessage as it
        /// was. The request is only passed on to the email helpers. The output id is used in turn
        /// as the schedule model id, the conversion log key, the output folder name, the ModelFile
        /// id and the link key for experiences and outputs.
        /// </summary>
        private bool ProcessFormDataResults(HttpRequestMessage request, ref string outputMessage, NameValueCollection nvc)
        {
            bool returnValue = false;

            //See: https://www.asp.net/web-api/overview/advanced/sending-html-form-data-part-2

            var jobIdString = WebApiHelper.GetValuesFromNvc(nvc, "JobId").FirstOrDefault();
            var outputId = WebApiHelper.GetValuesFromNvc(nvc, "OutputId").FirstOrDefault();
            var status = WebApiHelper.GetValuesFromNvc(nvc, "Status").FirstOrDefault();
            var error = WebApiHelper.GetValuesFromNvc(nvc, "Error").FirstOrDefault();

            int jobId = -1;
            // A blank value or one like "12a" fails here, and the raw text is placed in the
            // message.
            if (string.IsNullOrWhiteSpace(jobIdString) || (Int32.TryParse(jobIdString, out jobId) == false))
            {
                outputMessage = string.Format("Failed to parse \"{0}\" as integer for TPM job Id.", jobIdString);
                returnValue = false;
                return returnValue;
            }

            // Only the final usage log entry reads this message and the four counters and type
            // lists below it.
            string resultMessage = "";

            int experienceFileCount = 0;
            int outputFileCount = 0;
            List<string> expFileTypes = new List<string>();
            List<string> outputFileTypes = new List<string>();
            
            #region Rotate Scheduled File Reprocessing

            // Rotation runs only when an output id was posted, and it uses its own context, which
            // is disposed before the conversion log is touched.
            if (!string.IsNullOrWhiteSpace(outputId))
            {
                using (ApplicationDbContext rotationContext = new ApplicationDbContext())
                {
                    var frs = rotationContext.FileReprocessingSchedules.Where(a => a.ModelId == outputId).FirstOrDefault();
                    // A rotation count greater than zero means the schedule keeps that many
                    // earlier saves of the model, numbered 1 and up.
                    if (frs != null && frs.ModelRotationCount > 0)
                    {
                        // Slots numbered at or above the count are deleted before shifting,
                        // because the shift moves every slot up by one. With a count of 3 and
                        // slots 1 to 3, slot 3 is deleted. Then 2 moves to 3, 1 moves to 2 and the
                        // current model goes to 1, so three saves remain.
                        var frsmrs = rotationContext.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId == frs.Id && a.Number >= frs.ModelRotationCount);
                        var allFrsmrs = (frsmrs != null) ? frsmrs.OrderBy(a => a.Number).ToArray() : null;
                        if (allFrsmrs != null && allFrsmrs.Length > 0)
                        {
                            foreach (var rFmrs in allFrsmrs)
                            {
                                List<string> removedOutputPaths = new List<string>();
                                // Each trimmed slot's stored model is deleted, then its rotation
                                // row is removed and saved, in ascending order of slot number. The
                                // list of removed paths is not used afterward.
                                FolderHelper.DeleteModel(rotationContext, null, rFmrs.ModelId, false, true, out removedOutputPaths);
                                rotationContext.FileReprocessingScheduleModelRotations.Remove(rFmrs);
                                rotationContext.SaveChanges();
                            }
                        }
                        // The current model's name labels each copy, for example "Bracket
                        // (Previous save 2)".
                        string newModelName = (from mf in rotationContext.ModelFiles where mf.Id == frs.ModelId select mf.Name).FirstOrDefault();

                        var frsmrs2 = rotationContext.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId == frs.Id);
                        // FirstOrDefault gives 0 when no slots remain, so the loop then runs only
                        // for i = 0 and creates slot 1 from the current model.
                        int maxNumber2 = (from a in frsmrs2 select a.Number).ToList().OrderByDescending(a => a).FirstOrDefault();
                        // The loop walks from the highest slot down, so slot i is copied into slot
                        // i+1 before slot i itself receives the model from slot i-1.
                        for (int i = maxNumber2; i >= 0; i--)
                        {
                            // For i = 0 this lookup is normally empty and unused, because the else
                            // branch below copies from the schedule's own model instead.
                            var frsmrsExisting = rotationContext.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId == frs.Id && a.Number == i).FirstOrDefault();

                            var frsmrsNew = rotationContext.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId == frs.Id && a.Number == i + 1).FirstOrDefault();

                            string newModelNameI = string.Format("{0} (Previous save {1})", newModelName, i + 1);

                            // A missing target slot gets a new row with a fresh model id. It is
                            // saved at once so the transfer below, and later passes of the loop,
                            // can find it.
                            if (frsmrsNew == null)
                            {
                                frsmrsNew = new FileReprocessingScheduleModelRotation()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    ScheduleId = frs.Id,
                                    ModelId = Guid.NewGuid().ToString(),
                                    Number = i + 1
                                };
                                rotationContext.FileReprocessingScheduleModelRotations.Add(frsmrsNew);
                                rotationContext.SaveChanges();
                            }

                            if (i > 0)
                            {
                                FolderHelper.TransferModelToNewGuid(rotationContext, frsmrsExisting.ModelId, frsmrsNew.ModelId, newModelNameI);
                            }
                            else
                            {
                                //Copy the current model into the first rotation slot.
                                FolderHelper.TransferModelToNewGuid(rotationContext, frs.ModelId, frsmrsNew.ModelId, newModelNameI);
                            }
                        }
                    }
                }
            }

            #endregion


            // This holds the id that names the output folder and the first experience. Every
            // branch below sets it from the log record or from outputId.
            string outputFileIdFromTpmOptionsString = "";
            // Disposed in the finally block at the end, so every database step below shares this
            // one context until then.
            ApplicationDbContext context = new ApplicationDbContext();
            try
            {
                // The first lookup needs both the job id and the output id to match, and takes the
                // newest submission. A hit only fixes the folder id, since its completion fields
                // are set further down.
                FileConversionLog cif = context.ConversionLogs.Where(a => a.TpmJobId == jobId && a.OutputFileId == outputId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
                if (cif != null)
                {
                    outputFileIdFromTpmOptionsString = cif.OutputFileId;
                    context.SaveChanges();

                    resultMessage = string.Format("Updating conversion log for job {0}.", jobId);

                }
                else
                {
                    // If no record has this job id, the newest record for the same output is
                    // treated as a resubmission. It is rebound to the new job and its completion
                    // fields are cleared before they are filled again below.
                    cif = context.ConversionLogs.Where(a => a.OutputFileId == outputId).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();

                    if (cif != null)
                    {
                        int previousJobId = cif.TpmJobId;
                        cif.TpmJobId = jobId;
                        cif.TpmCompletedDateTime = null;
                        cif.TpmStatus = null;
                        cif.TpmError = null;
                        context.SaveChanges();
                        outputFileIdFromTpmOptionsString = cif.OutputFileId;
                        resultMessage = string.Format("Existing output {0} has been reprocessed by TPM. JobId changed from {1} to {2}.", cif.OutputFileId, previousJobId, jobId);
                    }
                    else
                    {
                        // With no record at all, a missing output id is replaced by a new Guid,
                        // and from then on that Guid serves as the model id for everything below.
                        if (string.IsNullOrWhiteSpace(outputId))
                        {
                            outputId = Guid.NewGuid().ToString();
                        }

                        cif = new FileConversionLog()
                        {
                            OutputFileId = outputId,
                            TpmJobId = jobId,
                        };
                        context.ConversionLogs.Add(cif);
                        context.SaveChanges();
                        outputFileIdFromTpmOptionsString = outputId;

                        resultMessage = string.Format("No record of TPM job {0} or output {1} exists in conversion logs. Accepting input.", jobId, outputId);
                    }
                }

                // Output folders live at <DataDir>\VRData\<output id>. The folder is created if
                // absent so that the file scan below finds an empty folder rather than failing.
                string dataDirFull = ConfigurationManager.AppSettings["DataDir"];
                string expDir = Path.Combine(dataDirFull, "VRData");
                if (!Directory.Exists(expDir))
                {
                    Directory.CreateDirectory(expDir);
                }

                string outDir = Path.Combine(expDir, outputFileIdFromTpmOptionsString);
                if (!Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                if (cif != null)
                {
                    // The completion time is the server's local time. Status and Error are stored
                    // exactly as posted, and the email step at the end compares that status to
                    // "Fail" and "Ok".
                    cif.TpmCompletedDateTime = DateTime.Now;
                    cif.TpmStatus = status;
                    cif.TpmError = error;
                    context.SaveChanges();
                }

                // Only .bin files at the top level of the output folder are candidates for the
                // converted model.
                string[] outputFiles = Directory.GetFiles(outDir, "*.bin");
                if (outputFiles.Length > 0)
                {
                    //Some of the .bin files may be an 'update only' binary of geometry and metadata that is for incremental slice and highlight rendering.
                    List<string> slicedModelFilepaths = new List<string>();
                    foreach (var of in outputFiles)
                    {
                        // Files ending in "_Alt_Bin.bin" are dropped from the candidates, so a
                        // folder holding "part.bin" and "part_Alt_Bin.bin" leaves only "part.bin".
                        if (of.EndsWith("_Alt_Bin.bin"))
                        {
                            slicedModelFilepaths.Add(of);
                        }
                    }
                    outputFiles = outputFiles.Where(a => !slicedModelFilepaths.Contains(a)).ToArray();
                }


                //Save ModelFile record to stream in the model file.
                if (outputFiles.Length > 0)
                {
                    // The first remaining entry is taken as the model file. Directory.GetFiles
                    // promises no order, so which file is used when several qualify is not fixed.
                    FileInfo outputFileInfo = new FileInfo(outputFiles[0]);

                    // The ModelFile id equals the output id, which ties the model to its
                    // conversion record and output folder.
                    var mf = context.ModelFiles.Where(a => a.Id == outputId).FirstOrDefault();

                    if (mf == null)
                    {
                        // A new model takes its name from the file name without extension, and its
                        // size and times from the file on disk.
                        mf = new ModelFile()
                        {
                            Id = outputId,
                            Name = System.IO.Path.GetFileNameWithoutExtension(outputFileInfo.Name),
                            FileSize = outputFileInfo.Length,
                            CreatedDate = outputFileInfo.CreationTime,
                            ModifiedDate = outputFileInfo.LastWriteTime
                        }; 

                        // This finds the model's ":Lib_Component" value through its renderer
                        // recommendation links. When one exists, the name is made unique among
                        // models with that value, and any rename is written to the usage log.
                        string libComponent = (from rr in context.ModelRendererRecommendations.Where(a => a.ModelId == mf.Id).Select(a => a.RendererRecommendationId)
                                               from lc in context.RendererRecommendations.Where(a => a.Id == rr && a.Name == ":Lib_Component").Select(a => a.Value)
                                               select lc).FirstOrDefault();
                        if (libComponent != null)
                        {
                            string uniqueName = FileConversionHelper.MakeModelNameUniqueForLibComponent(context, mf.Name, libComponent);
                            if (mf.Name != uniqueName)
                            {
                                string renameMessage = string.Format("There is already a model in Lib_Component value '{0}' with this name, changed to '{1}'", mf.Name, uniqueName);
                                UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, 1, null, renameMessage);
                                mf.Name = uniqueName;
                            }
                        }

                        context.ModelFiles.Add(mf);
                        context.SaveChanges();
                    }
                    else
                    {
                        // For an existing model only the size and modified date are refreshed, and
                        // its name is kept.
                        mf.FileSize = outputFileInfo.Length;
                        mf.ModifiedDate = outputFileInfo.LastWriteTime;
                        context.SaveChanges();

                        // Recommendations come back as a table with Name and Value columns. Only
                        // whether an ExternalModelId row exists, and the ExternalServerUrl value,
                        // are read here.
                        var md = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, mf.Id, false);
                        bool hasExternalModelId = md.Rows.Cast<DataRow>().Where(a => a["Name"] as string == "ExternalModelId").Any();
                        string externalServerUrl = md.Rows.Cast<DataRow>().Where(a => a["Name"] as string == "ExternalServerUrl").Select(a => a["Value"] as string).FirstOrDefault();
                        
                        // The external-server email goes out only when the model has an
                        // ExternalModelId, the external helper exists, and it is not set to
                        // process files on the external server. The mail is sent in the name of
                        // the user of the current request.
                        if (hasExternalModelId && Global.ExternalFileProcessingHelper != null && !Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
                        {
                            FileConversionHelper.SendEmail_OnProcessingCompletedForExternalServer(request, externalServerUrl, User.Identity.GetUserName());
                        }
                    }


                    // bool.TryParse leaves the flag false when the setting is missing or is not
                    // "true"/"false". The check runs for both new and existing models.
                    string displayMaterialGeneration = ConfigurationManager.AppSettings["MakeEmptyLayoutForNewModels"];
                    bool autoEmptyLayout = false;
                    bool.TryParse(displayMaterialGeneration, out autoEmptyLayout);
                    var modelLCValuess = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, mf.Id, ":Lib_Component", false).Any();
                    // This is true when any experience linked to the model is of type
                    // ProductionLayout or FactoryLayout.
                    bool productionInstructionExists = (from me in context.ModelExperiences.Where(a => a.ModelId == mf.Id)
                                                         from e in context.ExperienceFiles.Where(a => a.Id == me.ExperienceId && (a.Type == "ProductionLayout" || a.Type == "FactoryLayout"))
                                                         select e.Id).Any();

                    // An empty factory layout is created only when the setting is on, the model
                    // has no Lib_Component value and it has no such layout yet, so a repeated
                    // notice adds no second layout. The new experience id comes back through expId
                    // and is not used here.
                    if (autoEmptyLayout && !modelLCValuess && !productionInstructionExists)
                    {
                        string expId = null;
                        string expType = "Initial";
                        string expDesc = string.Format("Factory Layout for {0}", mf.Name);
                        var modelIds = new string[] { mf.Id };
                        bool isReadonly = false;
                        var items = (List<KeyValuePair<String, String>>)null;
                        ExperienceDataHelper.CreateFactoryLayoutExperience(expType, expDesc, modelIds, isReadonly, items, ref expId);
                    }


                    string autoDesignReviewGeneration = ConfigurationManager.AppSettings["MakeEmptyDesignReviewForNewModels"];
                    bool autoDesignReview = false;
                    bool.TryParse(autoDesignReviewGeneration, out autoDesignReview);
                    // This is the same Lib_Component test as above, repeated for the design review
                    // rule.
                    var modelLCValuesd = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, mf.Id, ":Lib_Component", false).Any();
                    bool designExists = (from me in context.ModelExperiences.Where(a => a.ModelId == mf.Id)
                                         from e in context.ExperienceFiles.Where(a => a.Id == me.ExperienceId && a.Type == "DesignReview")
                                         select e.Id).Any();

                    // As with the layout, a design review is created only when the setting is on,
                    // the model has no Lib_Component value and no DesignReview experience is
                    // linked yet.
                    if (autoDesignReview && !modelLCValuesd && !designExists)
                    {
                        string expId = null;
                        string expType = "Initial";
                        string expDesc = string.Format("Design Review for {0}", mf.Name);
                        var modelIds = new string[] { mf.Id };
                        bool isReadonly = false;
                        var items = (List<KeyValuePair<String, String>>)null;
                        ExperienceDataHelper.CreateDesignReviewExperience(expType, expDesc, modelIds, isReadonly, items, ref expId);
                    }

                    // The model id leaves the pending update list only after its ModelFile record
                    // exists.
                    PendingUpdateHelper.Instance.RemoveModelId(outputId);
                }
                else
                {
                    // When no model file was produced, this setting decides whether the source
                    // data is kept as the output of a placeholder.
                    bool doInputDataCopyOnConversionFailure = false;
                    var idc = ConfigurationManager.AppSettings["IfConversionFailsHaveSourceDataAsOutputOfModelPlaceholder"];
                    bool.TryParse(idc, out doInputDataCopyOnConversionFailure);
                    if (doInputDataCopyOnConversionFailure)
                    {
                        //Copy Input to Output and make a ModelPlaceHolder for the Output 
                        FileInfo existingInput = null;
                        // The input is looked up as the first file in
                        // <DataDir>\InputData\<InputFileId>, and only when the log record names an
                        // input.
                        if (cif != null && cif.InputFileId != null)
                        {
                            string expDirInput = Path.Combine(dataDirFull, "InputData", cif.InputFileId);
                            if (Directory.Exists(expDirInput))
                            {
                                existingInput = new FileInfo(Directory.GetFiles(expDirInput).FirstOrDefault());
                            }
                        }
                        // The placeholder reuses the output id and is created only when none
                        // exists, so repeated failures for the same output reuse one placeholder.
                        if ((existingInput != null) && (existingInput.Exists))
                        {
                            //Save a ModelPlaceHolder for this failed file conversion.
                            var mph = context.ModelPlaceholders.Where(a => a.Id == outputId).FirstOrDefault();
                            if (mph == null)
                            {
                                mph = new ModelPlaceholder()
                                {
                                    Id = outputId,
                                    Name = System.IO.Path.GetFileNameWithoutExtension(existingInput.Name),
                                    CreatedDate = existingInput.CreationTime,
                                    ModifiedDate = existingInput.LastWriteTime
                                };

                                context.ModelPlaceholders.Add(mph);
                                context.SaveChanges();
                            }

                            //Keep the placeholder name unique within its Lib_Component value.
                            string libComponent = (from rr in context.ModelRendererRecommendations.Where(a => a.ModelId == mph.Id).Select(a => a.RendererRecommendationId)
                                                   from lc in context.RendererRecommendations.Where(a => a.Id == rr && a.Name == ":Lib_Component").Select(a => a.Value)
                                                   select lc).FirstOrDefault();

                            // A renamed placeholder is already tracked by this context, so the new
                            // name is written by the next SaveChanges on it, at the latest the one
                            // after the cleanup step below.
                            if (libComponent != null)
                            {
                                string uniqueName = FileConversionHelper.MakeModelNameUniqueForLibComponent(context, mph.Name, libComponent);
                                if (mph.Name != uniqueName)
                                {
                                    string renameMessage = string.Format("There is already a model in Lib_Component value '{0}' with this name, changed to '{1}'", mph.Name, uniqueName);
                                    UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, 1, null, renameMessage);
                                    mph.Name = uniqueName;
                                }
                            }

                            // The extension is stored upper case without its dot, so "Part.stp"
                            // gives "STP".
                            string extension = Path.GetExtension(existingInput.Name).ToUpper();
                            if (extension.StartsWith("."))
                            {
                                extension = extension.Substring(1);
                            }

                            // The input file itself is registered as the output file of the
                            // placeholder.
                            FileConversionHelper.SaveModelOutputFileInfo(outputId, existingInput.Name, existingInput.FullName, extension);
                        }
                    }
                }

                //Save ExperienceFile record and record to stream in the file.
                foreach (int i in WebApiHelper.GetIndicesFromNvc(nvc, "Experience_Name_"))
                {
                    // Each experience is posted as a group of four fields sharing an index, found
                    // through the "Experience_Name_" keys.
                    string expNameKey = string.Format("Experience_Name_{0}", i);
                    string expTypeKey = string.Format("Experience_Type_{0}", i);
                    string expDescKey = string.Format("Experience_Desc_{0}", i);
                    string expFilePathKey = string.Format("Experience_File_{0}", i);

                    string expName = WebApiHelper.GetValuesFromNvc(nvc, expNameKey).FirstOrDefault();
                    string expType = WebApiHelper.GetValuesFromNvc(nvc, expTypeKey).FirstOrDefault();
                    string expDesc = WebApiHelper.GetValuesFromNvc(nvc, expDescKey).FirstOrDefault();
                    string expFilePath = WebApiHelper.GetValuesFromNvc(nvc, expFilePathKey).FirstOrDefault();

                    // An experience is accepted only with a name, a type and an existing file
                    // inside the data directory. The description may be empty.
                    if (!string.IsNullOrWhiteSpace(expName) && !string.IsNullOrWhiteSpace(expType) && !string.IsNullOrWhiteSpace(expFilePath) && IsPathInsideBaseFolder(expFilePath, dataDirFull) && File.Exists(expFilePath))
                    {
                        // The type test ignores case. When the license disallows animation, the
                        // posted file is deleted and skipped, and it is not counted, so the next
                        // accepted experience can still take the first slot.
                        if( (string.Compare(expType, "Animation", true) == 0) && (Global.FlexLicManager.CanUseAnimation == false) )
                        {
                            //No Experiences For This License
                            File.Delete(expFilePath);
                            continue;
                        }

                        string expId = outputFileIdFromTpmOptionsString;

                        // experienceFileCount counts accepted experiences only, so just the first
                        // accepted one shares the output id.
                        if (experienceFileCount > 0)
                        {
                            //First input file gets a matched guid.  It is the reference file for this model (.jt or .ft) and we must ensure the same
                            //UID for both Model File and Experience File.  Any other inputs files scenarios will get a new Guid id because they are either
                            //secondary inputs (no Model File) or they come from a download link which is generated.
                            expId = Guid.NewGuid().ToString();

                            string expDirFull = Path.Combine(dataDirFull, "ExperienceData", expId);
                            if (!Directory.Exists(expDirFull))
                            {
                                Directory.CreateDirectory(expDirFull);
                            }

                            string from = expFilePath;
                            string to = Path.Combine(expDirFull, Path.GetFileName(expFilePath));

                            File.Copy(from, to);

                            File.Delete(expFilePath);

                            expFilePath = to;
                        }

                        FileInfo expFileInfo = new FileInfo(expFilePath);

                        // An existing record with the same id has all its fields overwritten. A
                        // repeated notice therefore updates the first experience instead of adding
                        // a duplicate.
                        ExperienceFile ef = context.ExperienceFiles.Where(a => a.Id == expId).FirstOrDefault();

                        if (ef == null)
                        {
                            ef = new ExperienceFile()
                            {
                                Id = expId,
                                Name = expName,
                                Description = expDesc,
                                Type = expType,
                                CreatedDate = expFileInfo.CreationTime,
                                ModifiedDate = expFileInfo.LastWriteTime,
                                FileSize = expFileInfo.Length
                            };

                            context.ExperienceFiles.Add(ef);
                        }
                        else
                        {
                            ef.Name = expName;
                            ef.Description = expDesc;
                            ef.Type = expType;
                            ef.CreatedDate = expFileInfo.CreationTime;
                            ef.ModifiedDate = expFileInfo.LastWriteTime;
                            ef.FileSize = expFileInfo.Length;
                        }
                        context.SaveChanges();

                        // The model link is added only if it is missing, which keeps one link per
                        // experience and model.
                        if (!context.ModelExperiences.Where(a => a.ExperienceId == ef.Id && a.ModelId == outputId).Any())
                        {
                            ModelExperience me = new ModelExperience()
                            {
                                ExperienceId = ef.Id,
                                ModelId = outputId
                            };
                            context.ModelExperiences.Add(me);
                            context.SaveChanges();
                        }

                        experienceFileCount++;
                        expFileTypes.Add(expType);
                    }

                }

                //Save OutputFile (outputFile) record and record to stream in the file.
                foreach (int i in WebApiHelper.GetIndicesFromNvc(nvc, "AdditionalOutputFile_Path_"))
                {
                    // Extra outputs are indexed through the "AdditionalOutputFile_Path_" keys.
                    // Name and SliceUid may be absent.
                    string outNameKey = string.Format("AdditionalOutputFile_Name_{0}", i);
                    string outTypeKey = string.Format("AdditionalOutputFile_Type_{0}", i);
                    string outFilePathKey = string.Format("AdditionalOutputFile_Path_{0}", i);
                    string outFilePlusGuidKey = string.Format("AdditionalOutputFile_SliceUid_{0}", i);

                    string outName = WebApiHelper.GetValuesFromNvc(nvc, outNameKey).FirstOrDefault();
                    string outType = WebApiHelper.GetValuesFromNvc(nvc, outTypeKey).FirstOrDefault();
                    string outFilePath = WebApiHelper.GetValuesFromNvc(nvc, outFilePathKey).FirstOrDefault();
                    string outFilePlusGuid = WebApiHelper.GetValuesFromNvc(nvc, outFilePlusGuidKey).FirstOrDefault();

                    // An output is recorded only when both its type and its path are given, and
                    // IsPathInsideFolder returns true for the data directory and that path.
                    if (!string.IsNullOrWhiteSpace(outType) && !string.IsNullOrWhiteSpace(outFilePath) && IsPathInsideFolder(dataDirFull, outFilePath))
                    {
                        // Without a SliceUid the file is saved as a plain model output. With one,
                        // it is saved as a slice output under that uid.
                        if (string.IsNullOrWhiteSpace(outFilePlusGuid))
                        {
                            //Standard Model File
                            FileConversionHelper.SaveModelOutputFileInfo(outputId, outName, outFilePath, outType);
                            outputFileCount++;
                            outputFileTypes.Add(outType);
                            // An "Alt_Bin" type clears the model's pending slice entry, and any
                            // other type clears its pending output entry. Both branches count the
                            // file.
                            if (outType == "Alt_Bin")
                            {
                                PendingUpdateHelper.Instance.RemoveSliceOutputId(outputId);
                            }
                            else
                            {
                                PendingUpdateHelper.Instance.RemoveOutputId(outputId);
                            }
                        }
                        else
                        {
                            //Slice Output File
                            FileConversionHelper.SaveModelSliceOutputFileInfo(outputId, outName, outFilePath, outType, outFilePlusGuid);
                            outputFileCount++;
                            outputFileTypes.Add(outType);
                            if (outType == "Alt_Bin")
                            {
                                PendingUpdateHelper.Instance.RemoveSliceOutputId(outputId);
                            }
                            else
                            {
                                PendingUpdateHelper.Instance.RemoveOutputId(outputId);
                            }
                        }

                        
                    }
                }

                // Clean up any output file folders with no output files.

                var outputFilesFolders = from mo in context.ModelOutputFiles.Where(a => a.ModelId == outputId)
                                         from of in context.OutputFiles.Where(b => b.Id == mo.OutputId)
                                         select new { mo, of };

                // Every output record linked to this model whose Filepath is null or missing on
                // disk is gathered here. Both the link and the file record are gathered, since
                // each has to be removed.
                List<ModelOutput> toRemove = new List<ModelOutput>();
                List<OutputFile> toRemove2 = new List<OutputFile>();
                foreach (var oFolder in outputFilesFolders)
                {
                    if ((oFolder.of.Filepath == null) || !File.Exists(oFolder.of.Filepath))
                    {
                        toRemove.Add(oFolder.mo);
                        toRemove2.Add(oFolder.of);
                    }
                }
                context.OutputFiles.RemoveRange(toRemove2);
                context.ModelOutputFiles.RemoveRange(toRemove);

                //The above removes any OutputFiles from the database that have an outputId for this set of outputs but whose file doesn't exist,
                //The below removes the actual slice outputs at that folder.

                foreach (var outId in toRemove2.Select(a => a.Id))
                {
                    // Slice outputs that point at a removed output id are removed too, so no slice
                    // row is left without its output.
                    context.ModelSliceOutputs.RemoveRange(context.ModelSliceOutputs.Where(a => a.OutputId == outId));
                }

                // One save commits all removals above, together with any other edits still pending
                // on this context.
                context.SaveChanges();


                // The option needs whitespace before it, so "-a Output_ARR" matches while a string
                // that starts with "Output_ARR" does not. A null option string counts as empty.
                Regex ARRRegex = new Regex(@"\sOutput_ARR\s?");
                if (ARRRegex.IsMatch((cif.TpmOptionString != null) ? cif.TpmOptionString : ""))
                {
                    //If this conversion has the ARR option on at the TPM, start an upload and conversion process to Azure.
                    //1) Check if the ARR folder has either FBX or GLTF.
                    //2) If it does, that's the file to upload.
                    //-else-
                    //3) Check for GLTF/FBX files in the input file.
                    //4) If it exists, use it as the source.

                    string fileUpload = null;

                    // Files in the ARR subfolder are compared by extension with case-sensitive
                    // rules, so ".fbx" and ".gltf" match but ".FBX" does not.
                    string arrFolder = Path.Combine(outDir, "ARR");
                    if (Directory.Exists(arrFolder))
                    {
                        //Check for an FBX or GLTF file in the ARR folder.
                        fileUpload = Directory.GetFiles(arrFolder).Where(a => ((string.Compare(Path.GetExtension(a), ".fbx") == 0) || (string.Compare(Path.GetExtension(a), ".gltf") == 0))).FirstOrDefault();
                    }

                    // The fallback uses the first file in the job's input folder, and it accepts
                    // .fbx, .gltf or .glb in any case.
                    if ((fileUpload == null) && (cif.InputFileId != null))
                    {
                        //If the file does not exist there, then check if the input was an FBX or GLTF file.
                        FileInfo existingInput = null;
                        string expDirInput = Path.Combine(dataDirFull, "InputData", cif.InputFileId);
                        if (Directory.Exists(expDirInput))
                        {
                            existingInput = new FileInfo(Directory.GetFiles(expDirInput).FirstOrDefault());
                        }
                        if ((existingInput != null) && ((string.Compare(Path.GetExtension(existingInput.Name), ".fbx", true) == 0) || (string.Compare(Path.GetExtension(existingInput.Name), ".gltf", true) == 0) || (string.Compare(Path.GetExtension(existingInput.Name), ".glb", true) == 0)))
                        {
                            fileUpload = existingInput.FullName;
                        }
                    }

                    // With nothing to upload, the job is only noted in the usage log.
                    if (fileUpload == null)
                    {
                        UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, "ARR output was requested but an FBX/GLTF file wasn't uploaded or generated to support that.");
                    }
                    else
                    {
                        // The checks run in the order none, static, dynamic, so when several
                        // appear the last match wins. Only the all-lowercase and capitalised
                        // spellings are recognised, and the mode stays null when none is given.
                        string setSceneGraphMode = null;
                        if ((cif != null) && (cif.ServerOptions != null))
                        {
                            if (cif.ServerOptions.Contains("ARR_SceneGraphMode none") || (cif.ServerOptions.Contains("ARR_SceneGraphMode None")))
                            {
                                setSceneGraphMode = "none";
                            }
                            if (cif.ServerOptions.Contains("ARR_SceneGraphMode static") || (cif.ServerOptions.Contains("ARR_SceneGraphMode Static")))
                            {
                                setSceneGraphMode = "static";
                            }
                            if (cif.ServerOptions.Contains("ARR_SceneGraphMode dynamic") || (cif.ServerOptions.Contains("ARR_SceneGraphMode Dynamic")))
                            {
                                setSceneGraphMode = "dynamic";
                            }
                        }
                        AzureRemoteRendererHelper.UploadFileToAzureThenConvertWithArrAndSaveSasUrl(fileUpload, outputId, setSceneGraphMode);
                    }
                }


                {
                    //Append the special (old) experience if it exists in the TPM inputs (<dataDir>\TPM\Uploads\<TPM Job Id>\exp\<experience new filename]) or at
                    //<dataDir>\TPM\TPMOutputs\Node<#>\<TPM Job Id>\exp\<experience new filename].

                    string expFileNewName = (WebApiHelper.GetValuesFromNvc(nvc, "ExpName").FirstOrDefault());
                    // ExpName, ExpType and ExpDesc describe a single experience posted outside the
                    // indexed fields.
                    string expFileType = (WebApiHelper.GetValuesFromNvc(nvc, "ExpType").FirstOrDefault());
                    string expDesc = (WebApiHelper.GetValuesFromNvc(nvc, "ExpDesc").FirstOrDefault());

                    // This path runs only when no indexed experience was accepted. It needs a .exp
                    // file in <DataDir>\ExperienceData\<output id>, and no experience record may
                    // already use that id.
                    if( experienceFileCount == 0)
                    {
                        string checkForExpExpFolderPath = Path.Combine(Path.Combine(dataDirFull, "ExperienceData"), outputFileIdFromTpmOptionsString);
                        if( Directory.Exists(checkForExpExpFolderPath) && (Directory.GetFiles(checkForExpExpFolderPath, "*.exp").Count() > 0))
                        {
                            if (context.ExperienceFiles.Where(a => a.Id == outputFileIdFromTpmOptionsString).Any() == false)
                            {
                                //TPMs sometimes won't output a converted model, but will still generate an experience file.  If this happens, save the
                                //experience file (.exp) as the experience.
                                
                                var fileInfo = new FileInfo(Directory.GetFiles(checkForExpExpFolderPath, "*.exp")[0]);
                        
                                var ef = new ExperienceFile()
                                {
                                    Id = outputFileIdFromTpmOptionsString,
                                    Name = expFileNewName,
                                    Description = expDesc,
                                    Type = expFileType,
                                    CreatedDate = fileInfo.CreationTime,
                                    ModifiedDate = fileInfo.LastWriteTime,
                                    FileSize = fileInfo.Length
                                };

                                context.ExperienceFiles.Add(ef);
                                context.SaveChanges();

                                if (context.ModelExperiences.Where(a => a.ExperienceId == ef.Id && a.ModelId == outputId).Any() == false)
                                {
                                    ModelExperience me = new ModelExperience()
                                    {
                                        ExperienceId = ef.Id,
                                        ModelId = outputId
                                    };
                                    context.ModelExperiences.Add(me);
                                    context.SaveChanges();
                                }
                            }
                        }
                    }

                    // The metadata file must be inside the data directory and exist, and an output
                    // id must be present.
                    string metadataFilePath = (WebApiHelper.GetValuesFromNvc(nvc, "MetadataFile").FirstOrDefault());
                    if ((outputId != null) && (metadataFilePath != null) && IsPathInsideBaseFolder(metadataFilePath, dataDirFull) && File.Exists(metadataFilePath))
                    {
                        //THIS PROCESS ONLY RUNS AFTER THE OUTPUT CONVERSION ITEMS HAVE BEEN PROPERLY CREATED
                        //This will add metadata to an existing one.  We need to run it after ALL other processing has been completed
                        //or it will fail with a 'where argument was null' or be over-written by the TPM conversion process.

                        string metadataUpdate = "overwriteexisting"; //appendexisting, overwriteexisting, removeexisting
                        // The later assignment decides the mode, so the remove branch below is the
                        // one taken.
                        metadataUpdate = "removeexisting";  //appendexisting, overwriteexisting, removeexisting

                        // Only a .csv file fills the table, and any other extension leaves it
                        // empty. The columns DataShortName and Value read below are taken from the
                        // file's header row.
                        DataTable dtNew = new DataTable();
                        string extension = Path.GetExtension(metadataFilePath).ToLower();
                        if (extension == ".csv")
                        {
                            using (FileStream fs = new FileStream(metadataFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    using (CsvReader reader = new CsvReader(sr, System.Globalization.CultureInfo.CurrentCulture, false))
                                    {
                                        using (CsvDataReader dr = new CsvDataReader(reader))
                                        {
                                            dtNew.Load(dr);
                                        }
                                    }
                                }
                            }
                        }

                        // The task is started but never awaited, so this method can return before
                        // it finishes and does not see its errors. It opens its own context
                        // because the outer one is disposed in the finally block.
                        new Task(() =>
                        {
                            var ctx = new ApplicationDbContext();
                            try
                            {
                                // Metadata is keyed by a ModelName equal to the output id.
                                ModelApplicationData ma = ctx.ModelApplicationDatas.Where(a => a.ModelName == outputFileIdFromTpmOptionsString).FirstOrDefault();

                                if (ma == null)
                                {
                                    //No existing metadata for a model named this file name.  Create a new one.
                                    ma = new ModelApplicationData()
                                    {
                                        ModelName = outputFileIdFromTpmOptionsString
                                    };

                                    System.Collections.Generic.List<MetadataKeyValueItem> combinedList = new System.Collections.Generic.List<MetadataKeyValueItem>();

                                    foreach (DataRow dataRow in dtNew.Rows)
                                    {
                                        // New records read the first three columns by position.
                                        // Any cell that is not a string becomes null through the
                                        // as cast.
                                        MetadataKeyValueItem mKvp = new MetadataKeyValueItem() { Key = dataRow.ItemArray[0] as string, Value = dataRow.ItemArray[1] as string, Type = dataRow.ItemArray[2] as string };
                                        combinedList.Add(mKvp);
                                    }

                                    ma.Data = JsonConvert.SerializeObject(combinedList);

                                    ctx.ModelApplicationDatas.Add(ma);
                                    ctx.SaveChanges();

                                }
                                else
                                {
                                    // Append adds only keys not already present. With stored keys
                                    // A, B, C and rows B and D, the result is A, B, C, D.
                                    if (string.Compare(metadataUpdate, "appendexisting", true) == 0)
                                    {
                                        var dataList = JsonConvert.DeserializeObject<System.Collections.Generic.List<MetadataKeyValueItem>>(ma.Data);
                                        ma.Data = JsonConvert.SerializeObject(dataList);

                                        foreach (DataRow dr in dtNew.Rows)
                                        {
                                            string keyToAppear = dr["DataShortName"] as string;
                                            if (!dataList.Where(a => a.Key == keyToAppear).Any())
                                            {
                                                dataList.Add(new MetadataKeyValueItem() { Key = keyToAppear, Value = dr["Value"] as string });
                                            }
                                        }

                                        ma.Data = JsonConvert.SerializeObject(dataList);
                                        ctx.SaveChanges();
                                    }
                                    else if (string.Compare(metadataUpdate, "overwriteexisting", true) == 0)
                                    {
                                        UsageLogHelper.AddUsageLogEntry("Upload", "OverwriteExistingMetadata", false, 1, null);
                                        var dataList = JsonConvert.DeserializeObject<System.Collections.Generic.List<MetadataKeyValueItem>>(ma.Data);
                                        ma.Data = JsonConvert.SerializeObject(dataList);

                                        foreach (DataRow dr in dtNew.Rows)
                                        {
                                            string keyToAppear = dr["DataShortName"] as string;
                                            // Like append, this branch adds only keys that are
                                            // missing and leaves the values of existing keys as
                                            // they were.
                                            if (!dataList.Where(a => a.Key == keyToAppear).Any())
                                            {
                                                dataList.Add(new MetadataKeyValueItem() { Key = keyToAppear, Value = dr["Value"] as string });
                                            }
                                        }

                                        ma.Data = JsonConvert.SerializeObject(dataList);
                                        ctx.SaveChanges();
                                    }
                                    else if (string.Compare(metadataUpdate, "removeexisting", true) == 0)
                                    {
                                        UsageLogHelper.AddUsageLogEntry("Upload", "RemoveExistingMetadata", false, 1, null);
                                        var dataList = JsonConvert.DeserializeObject<System.Collections.Generic.List<MetadataKeyValueItem>>(ma.Data);
                                        ma.Data = JsonConvert.SerializeObject(dataList);

                                        foreach (DataRow dr in dtNew.Rows)
                                        {
                                            string keyToAppear = dr["DataShortName"] as string;
                                            // Each row removes at most one item, the first whose
                                            // key matches. With stored A, B, C and rows B and D,
                                            // the result is A, C.
                                            var itemForDeletion = dataList.Where(a => a.Key == keyToAppear).FirstOrDefault();
                                            if (itemForDeletion != null)
                                            {
                                                dataList.Remove(itemForDeletion);
                                            }
                                        }
                                        ma.Data = JsonConvert.SerializeObject(dataList);
                                        ctx.SaveChanges();
                                    }
                                }
                            }
                            finally
                            {
                                if (ctx != null)
                                {
                                    ctx.Dispose();
                                }
                            }


                        }, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach).Start();
                    }
                }

                //If we had an option string indicating to send an email to the requester, build a notification here:
                if (cif != null && cif.ServerOptions != null)
                {
                    // The requester is found through the upload record for the log's input file,
                    // and its UploadedBy value is used as the email address.
                    var uploadData = context.UploadedFiles.Where(a => a.Id == cif.InputFileId).FirstOrDefault();

                    if (uploadData != null)
                    {
                        var requesterEmail = uploadData.UploadedBy;

                        // "OnComplete" turns on both flags, so mail goes out for either result.
                        bool doEmailOnFail = cif.ServerOptions.Contains("EmailNotification OnFailure") || cif.ServerOptions.Contains("EmailNotification OnComplete");
                        bool doEmailOnOk = cif.ServerOptions.Contains("EmailNotification OnSuccess") || cif.ServerOptions.Contains("EmailNotification OnComplete");


                        // The status comparisons ignore case. On "Fail" the helper is always
                        // called and receives doEmailOnFail, while on "Ok" mail goes out only when
                        // doEmailOnOk is set.
                        if (string.Compare(cif.TpmStatus, "Fail", true) == 0)
                        {
                            //Email a notification for TPM Processing Failure
                            FileConversionHelper.sendEmail_OnProcessingFail(request, requesterEmail, uploadData.FileName, uploadData.FileSize, uploadData.CadFormatFull, uploadData.UploadDateTime, cif.TpmJobId, cif.TpmSubmitDateTime, cif.TpmCompletedDateTime, cif.TpmStatus, cif.TpmError, doEmailOnFail);
                        }
                        else if ((string.Compare(cif.TpmStatus, "Ok", true) == 0) & doEmailOnOk)
                        {
                            //Email a notification for TPM Processing Success
                            FileConversionHelper.sendEmail_OnProcessingOk(request, requesterEmail, uploadData.FileName, uploadData.FileSize, uploadData.CadFormatFull, uploadData.UploadDateTime, cif.TpmJobId, cif.TpmSubmitDateTime, cif.TpmCompletedDateTime, cif.TpmStatus);
                        }

                    }

                }
            }
            finally
            {
                if (context != null)
                {
                    context.Dispose();
                }
            }

            // The summary joins the types with commas, for example
            // "ExpFileTypes:DesignReview,Animation", and includes the raw status and error.
            string msg = string.Format("{0} MsgDetails = JobId: {1}, OutputFileId: {2}, status: {3}, ExpFileCount:{4}, ExpFileTypes:{5} OutputFileCount:{6}, OutputFileTypes:{7} Error: {8}", resultMessage, jobId, outputId, status, experienceFileCount, string.Join(",", expFileTypes), outputFileCount, string.Join(",", outputFileTypes), error);
            UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, msg);
            returnValue = true;

            return returnValue;
        }

        /// <summary>
        /// Both paths are resolved to full form, which removes ".." segments. An empty base means
        /// the current directory, and the check returns false instead of throwing on null or
        /// invalid input.
        /// </summary>
        private static bool IsPathInsideBaseFolder(string path, string baseFolder)
        {
            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // A trailing separator stops a sibling from matching. With a base of C:\Data,
                // C:\Data2\x fails while C:\Data\x passes, and C:\Data\..\Other\f resolves to
                // C:\Other\f and fails.
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                // The comparison ignores case. A path equal to the base itself, without a file
                // part, does not match because it lacks the trailing separator.
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
