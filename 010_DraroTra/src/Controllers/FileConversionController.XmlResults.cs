/*
 * Handles a job-completion XML message and records what it reports. First it reads the job id,
 * output id, status and error from the root element's direct children, and rejects bad input by
 * returning false with outputMessage set. It then rotates scheduled-reprocessing saves for the
 * output and finds or creates the conversion log row that picks the VRData folder. Next it walks
 * each Model result to store experiences, additional outputs, metadata files, model files,
 * bounding boxes and default layouts. Last come the placeholder fallback, the ARR conversion,
 * notification emails and one usage-log entry; IsPathInsideFolder bounds every incoming path it is
 * applied to.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Xml;
using CsvHelper;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.Logic;
using DraroTra.Models.FileConversion;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {
        //-- to process an xml input of the TVP upload results
        private bool ProcessXMLResults(HttpRequestMessage request, ref string outputMessage, string xmlString)
        {
            //-- result values to to parsing
            int jobId = -1;
            // Raw text of the JobId element; jobId keeps -1 until that text parses as an integer
            // below.
            string expId = null;
            XmlNode rootNode;
            // Stays true throughout this method, so the Bbox step further down runs whenever a
            // Model result carried a Bbox value.
            bool addRendererRecommendations = true;

            // XmlDocument.LoadXml throws an XmlException on malformed text, so that case leaves
            // the method as an exception rather than as a false return with a message.
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);
            // Guard for a document with no nodes at all; without it, rootNode below would be null
            // and the header loop would throw.
            if (xmlDoc.ChildNodes.Count <= 0)
            {
                outputMessage = "Failed to read information from XML.";
                return false;
            }

            //-- read/save inputs
            string outputId = null;
            string status = null;
            string error = null;
            // The document's first child is used as the root. This header loop and the later
            // results loop both walk only its direct children, so deeper elements are read only
            // inside a Model result.
            rootNode = xmlDoc.FirstChild;
            // Each header value is the Value of the element's first child, i.e. its text:
            // <Status>Ok</Status> gives "Ok". An element with no content leaves its variable null,
            // and unknown element names fall to default and are ignored.
            XmlNode current = rootNode.FirstChild;
            while (current != null)
            {
                switch (current.Name)
                {
                    case "JobId":
                        if (current.FirstChild != null)
                        {
                            expId = current.FirstChild.Value;
                        }
                        break;
                    case "OutputId":
                        if (current.FirstChild != null)
                        {
                            outputId = current.FirstChild.Value;
                        }
                        break;
                    case "Status":
                        if (current.FirstChild != null)
                        {
                            status = current.FirstChild.Value;
                        }
                        break;
                    case "Error":
                        if (current.FirstChild != null)
                        {
                            error = current.FirstChild.Value;
                        }
                        break;
                    default:
                        break;
                }
                current = current.NextSibling;
            }

            //-- check jobid - it is the only one we need, need it to compare against db to find model info id (since TPM doesn't give it to us)
            if (string.IsNullOrWhiteSpace(expId) || !int.TryParse(expId, out jobId))
            {
                List<string> toSend = new List<string>();
                toSend.Add(string.Format("Failed to parse \"{0}\" as integer for TPM job Id.", expId));
                outputMessage = string.Format("Failed to parse \"{0}\" as integer for TPM job Id.", expId);
                return false;
            }

            //-- the output id names a folder under VRData, so it has to resolve to a folder inside it
            if (!string.IsNullOrWhiteSpace(outputId))
            {
                var vrdataBase = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
                if (!IsPathInsideFolder(vrdataBase, Path.Combine(vrdataBase, outputId)))
                {
                    outputMessage = string.Format("Invalid output Id \"{0}\".", outputId);
                    return false;
                }
            }

            //-- setup for logging - outputting to a local file
            string msgToUsageLog = "";
            int msgExpDataCount = 0;
            int msgOutFilesCount = 0;
            List<string> msgExpDataTypes = new List<string>();
            List<string> msgOutFilesTypes = new List<string>();
            List<KeyValuePair<string, string>> msgAddOutFiles = new List<KeyValuePair<string, string>>();
            // Set only when an existing model's renderer recommendations include ExternalModelId;
            // a non-blank value triggers the completion email after the results loop.
            string arrModelIdToConvert = null;

            //-- process schedule stuff if the output is a scheduled reprocess one
            if (!string.IsNullOrWhiteSpace(outputId))
            {
                using (var context = new ApplicationDbContext())
                {
                    var frs = context.FileReprocessingSchedules.FirstOrDefault(a => a.ModelId.Equals(outputId));

                    // Rotation keeps earlier saves of the scheduled model as numbered copies, at
                    // most ModelRotationCount of them; a count of zero or less turns rotation off.
                    if (frs != null && frs.ModelRotationCount > 0)
                    {
                        // Rotations are sorted by Number, so Skip(count - 1) keeps the lowest
                        // count - 1 rows and deletes the rest. Example: count 3 with rotations 1,
                        // 2, 3 deletes rotation 3 (its model through FolderHelper.DeleteModel,
                        // then its row), leaving room for the shift below.
                        var rotations = context.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId.Equals(frs.Id)).OrderBy(a => a.Number).ToArray();
                        if (rotations != null && rotations.Length >= frs.ModelRotationCount)
                        {
                            //-- might not be in increments of one, be safe anyway
                            foreach (var item in rotations.Skip(frs.ModelRotationCount - 1))
                            {
                                var outMsg = new List<string>();
                                // The list of messages returned through outMsg is not read
                                // afterwards.
                                FolderHelper.DeleteModel(context, null, item.ModelId, false, true, out outMsg);
                                context.FileReprocessingScheduleModelRotations.Remove(item);
                                // Saving after each removal means the next query on rotations in
                                // this context no longer sees the deleted rows.
                                context.SaveChanges();
                            }
                        }
                        // The current model's name is the base for every rotated name, e.g. "Pump
                        // (Previous save 2)".
                        var modelfilename = context.ModelFiles.Where(a => a.Id.Equals(frs.ModelId)).Select(a => a.Name).FirstOrDefault();
                        var newRotations = context.FileReprocessingScheduleModelRotations.Where(a => a.ScheduleId.Equals(frs.Id)).Select(a => a.Number);
                        var stList = newRotations.OrderByDescending(a => a).ToList();
                        // With no rotations left, max is 0 and the loop runs once, moving the
                        // current model into a newly created rotation 1.
                        var max = stList.Count > 0 ? stList.Max() : 0;
                        // Walking from the highest number down moves each save into the next slot
                        // before that slot receives the save below it. Example with rotations 1
                        // and 2: i = 2 copies rotation 2 into a new rotation 3, i = 1 copies
                        // rotation 1 into rotation 2, and i = 0 copies the schedule's current
                        // model into rotation 1.
                        for (var i = max; i >= 0; i--)
                        {
                            var rot = context.FileReprocessingScheduleModelRotations.FirstOrDefault(a => a.ScheduleId.Equals(frs.Id) && a.Number.Equals(i));
                            var rotNewName = string.Format("{0} (Previous save {1})", modelfilename, i + 1);
                            var rotNew = context.FileReprocessingScheduleModelRotations.FirstOrDefault(a => a.ScheduleId.Equals(frs.Id) && a.Number.Equals(i + 1));
                            // A missing target slot is created with fresh ids for both the row and
                            // the model it will hold, and saved at once so the transfer can refer
                            // to it.
                            if (rotNew == null)
                            {
                                rotNew = new FileReprocessingScheduleModelRotation()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    ScheduleId = frs.Id,
                                    ModelId = Guid.NewGuid().ToString(),
                                    Number = i + 1
                                };
                                context.FileReprocessingScheduleModelRotations.Add(rotNew);
                                context.SaveChanges();
                            }

                            // For i above zero the source is the existing rotation with that
                            // number; rotation 0 is never looked for here, so the i = 0 pass takes
                            // the schedule's own model instead.
                            if (i > 0)
                            {
                                FolderHelper.TransferModelToNewGuid(context, rot.ModelId, rotNew.ModelId, rotNewName);
                            }
                            else
                            {
                                FolderHelper.TransferModelToNewGuid(context, frs.ModelId, rotNew.ModelId, rotNewName); //-- replace the most recent with the new model file!
                            }
                        }
                    }
                }
            }

            //-- hardcoding -> open up new experience folder
            var dataDirPath = ConfigurationManager.AppSettings["DataDir"];
            var vrdataPath = Path.Combine(dataDirPath, "VRData");
            if (!Directory.Exists(vrdataPath))
            {
                Directory.CreateDirectory(vrdataPath);
            }

            // folderId chooses the VRData subfolder for this job, and the first experience of the
            // message is stored under it. fcl stays in use after this block for the placeholder
            // fallback, the ARR step and the emails.
            string folderId = "";
            EFModels.FileConversion.FileConversionLog fcl = null;
            string fileConvLogPath = null;

            using (var context = new ApplicationDbContext())
            {
                //-- check that job and output don't already exist in TPM log
                fcl = context.ConversionLogs.Where(a => a.TpmJobId.Equals(jobId) && a.OutputFileId.Equals(outputId)).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();

                if (fcl != null) //-- reprocessed by TPM, requeue
                {
                    // The existing record keeps its output id, and that id names the folder.
                    folderId = fcl.OutputFileId;
                    context.SaveChanges();

                    //-- build a log message
                    msgToUsageLog = $"Updating conversion log for job {jobId}.";
                }
                else
                {
                    //-- or allow for reprocessing
                    fcl = context.ConversionLogs.Where(a => a.OutputFileId.Equals(outputId)).OrderByDescending(a => a.TpmSubmitDateTime).FirstOrDefault();
                    if (fcl != null)
                    {
                        //-- reprocessed by TPM, requeue
                        var oldjobid = fcl.TpmJobId;
                        fcl.TpmJobId = jobId;
                        fcl.TpmCompletedDateTime = null;
                        fcl.TpmStatus = null;
                        fcl.TpmError = null;
                        context.SaveChanges();
                        folderId = fcl.OutputFileId;

                        //-- build a log message
                        msgToUsageLog = $"Existing output {fcl.OutputFileId} has been reprocessed by TPM. JobId changed from {oldjobid} to {jobId}.";
                    }
                    else
                    {
                        // A message without an output id gets a new GUID here. From this point
                        // that generated id is the output id for the folder, experience links,
                        // placeholder and log, while the VRData check and the schedule step above
                        // were skipped for it.
                        if (string.IsNullOrWhiteSpace(outputId))
                        {
                            outputId = Guid.NewGuid().ToString();
                        }

                        //-- new entry
                        fcl = new EFModels.FileConversion.FileConversionLog { OutputFileId = outputId, TpmJobId = jobId };
                        context.ConversionLogs.Add(fcl);
                        context.SaveChanges();
                        folderId = outputId;

                        //-- build a log message
                        msgToUsageLog = $"No record of TPM job {jobId} or output {outputId} exists in conversion logs. Accepting input.";
                    }
                }

                //-- save the vrdata path
                fileConvLogPath = Path.Combine(vrdataPath, folderId);
                if (!Directory.Exists(fileConvLogPath))
                {
                    Directory.CreateDirectory(fileConvLogPath);
                }

                //-- save the returned information to the log
                if (fcl != null)
                {
                    fcl.TpmCompletedDateTime = DateTime.Now;
                    fcl.TpmStatus = status;
                    fcl.TpmError = error;
                    context.SaveChanges();
                }
            }

            // A second context for the results phase, so that its saves are separate from the
            // conversion log updates above.
            using (var context = new ApplicationDbContext())
            {
                int modelFileCount = 0;

                //-- folder that holds the output of this id
                var folderContenctId = context.FolderContents.Where(a => a.ContentId.Equals(outputId)).Select(a => a.FolderId).FirstOrDefault();

                //-- go through xml, headers, model file outputs, model vis objs, etc...
                if (xmlDoc != null)
                {
                    //-- results nodes
                    for (var result = rootNode.FirstChild; result != null; result = result.NextSibling)
                    {
                        //-- create reusable variable
                        string expPath = null;
                        string retModel = null;
                        string expType = null, expName = null, expDesc = null;
                        string modelBboxes = null;

                        //-- different types of results have to be saved differently
                        switch (result.Name)
                        {
                            case "Model":
                                //-- model results nodes
                                for (XmlNode modelResult = result.FirstChild; modelResult != null; modelResult = modelResult.NextSibling)
                                {
                                    //-- skip empty nodes
                                    if (modelResult.FirstChild == null)
                                        continue;

                                    //-- different built in data points
                                    switch (modelResult.Name)
                                    {
                                        case "Name":
                                            var tempModelFilename = modelResult.FirstChild.Value;
                                            break;
                                        case "Path":
                                            expPath = modelResult.FirstChild.Value;
                                            break;
                                        case "OutputId":
                                            retModel = modelResult.FirstChild.Value;
                                            break;
                                        case "Bbox":
                                            modelBboxes = modelResult.FirstChild.Value;
                                            break;
                                        case "Experience":
                                            {
                                                // Slot 0 holds the name, 1 the type, 2 the
                                                // description and 3 the exported file path.
                                                string[] expText = new string[4] { null, null, null, null };
                                                //-- experiences nodes
                                                for (var exp = modelResult.FirstChild; exp != null; exp = exp.NextSibling)
                                                {
                                                    switch (exp.Name)
                                                    {
                                                        case "Experience_Name":
                                                            // An empty element yields an empty string and a
                                                            // missing one leaves null; the check below rejects
                                                            // both cases alike.
                                                            expText[0] = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "Experience_Type":
                                                            expText[1] = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "Experience_Desc":
                                                            expText[2] = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "Experience_File":
                                                            expText[3] = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }

                                                //-- do not save empties
                                                if (string.IsNullOrEmpty(expText[0]) || string.IsNullOrEmpty(expText[1]) || string.IsNullOrEmpty(expText[2]) || string.IsNullOrEmpty(expText[3]))
                                                    continue;

                                                //-- save to global
                                                expName = expText[0];
                                                expType = expText[1];
                                                expDesc = expText[2];

                                                //-- check for file, it has to be within the data directory
                                                if (!IsPathInsideFolder(dataDirPath, expText[3]))
                                                    continue;
                                                var exported = new FileInfo(expText[3]);
                                                if (!exported.Exists)
                                                    continue;

                                                //-- drop animations when the license doesn't allow them
                                                if (string.Compare(expType, "Animation", true) == 0 && !Global.FlexLicManager.CanUseAnimation)
                                                {
                                                    File.Delete(expText[3]);
                                                    continue;
                                                }

                                                // The first experience recorded in the whole message
                                                // uses folderId as its id and leaves its file in
                                                // place. Each later one gets a new GUID and its file
                                                // is moved to DataDir\ExperienceData\<guid>.
                                                // Example: a second experience at
                                                // ...\VRData\abc\walk.bin ends up at
                                                // ...\ExperienceData\<guid>\walk.bin.
                                                var targetId = folderId;
                                                if (msgExpDataCount > 0)
                                                {
                                                    //-- copy the file and save the new path
                                                    targetId = Guid.NewGuid().ToString();
                                                    var newExportationPath = Path.Combine(dataDirPath, "ExperienceData", targetId);
                                                    if (!Directory.Exists(newExportationPath))
                                                    {
                                                        Directory.CreateDirectory(newExportationPath);
                                                    }
                                                    var newFileName = Path.Combine(newExportationPath, Path.GetFileName(expText[3]));
                                                    File.Copy(expText[3], newFileName);
                                                    File.Delete(expText[3]);
                                                    expText[3] = newFileName;
                                                }

                                                //-- do not save unexported files
                                                if (exported.Exists)
                                                {
                                                    //-- experience folder this entry from TPM goes into
                                                    var expFile = context.ExperienceFiles.FirstOrDefault(a => a.Id.Equals(targetId));
                                                    if (expFile == null)
                                                    {
                                                        expFile = new EFModels.FileConversion.ExperienceFile
                                                        {
                                                            Id = targetId,
                                                            Name = expName,
                                                            Description = expDesc,
                                                            Type = expType,
                                                            CreatedDate = exported.CreationTime,
                                                            ModifiedDate = exported.LastWriteTime,
                                                            FileSize = exported.Length
                                                        };
                                                        context.ExperienceFiles.Add(expFile);
                                                    }
                                                    else
                                                    {
                                                        expFile.Name = expName;
                                                        expFile.Description = expDesc;
                                                        expFile.Type = expType;
                                                        expFile.CreatedDate = exported.CreationTime;
                                                        expFile.ModifiedDate = exported.LastWriteTime;
                                                        expFile.FileSize = exported.Length;
                                                    }

                                                    //-- save model to experience info
                                                    context.SaveChanges();

                                                    // The link between the experience and the job output
                                                    // is created only once, so repeated messages add no
                                                    // duplicate links.
                                                    var modExp = context.ModelExperiences.Where(a => a.ExperienceId.Equals(expFile.Id) && a.ModelId.Equals(outputId)).FirstOrDefault();
                                                    if (modExp == null)
                                                    {
                                                        modExp = new EFModels.FileConversion.ModelExperience { ExperienceId = expFile.Id, ModelId = outputId };
                                                        context.ModelExperiences.Add(modExp);
                                                        context.SaveChanges();
                                                    }

                                                    // Counted only once the experience has been stored,
                                                    // which also moves later experiences into their own
                                                    // folders.
                                                    msgExpDataCount++;
                                                    msgExpDataTypes.Add(expType);
                                                }
                                            }
                                            break;
                                        case "AdditionalOutput":
                                            {
                                                string tmpAddOutName = null;
                                                string tmpAddOutType = null;
                                                string tmpAddOutPath = null;
                                                string tempAddOutOutputId = null;
                                                string tempAddOutSliceUid = null;

                                                //-- additional output nodes
                                                for (var exp = modelResult.FirstChild; exp != null; exp = exp.NextSibling)
                                                {
                                                    switch (exp.Name)
                                                    {
                                                        case "AdditionalOutputFile_Name":
                                                            tmpAddOutName = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "AdditionalOutputFile_Type":
                                                            tmpAddOutType = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "AdditionalOutputFile_Path":
                                                            tmpAddOutPath = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "AdditionalOutputFile_OutputId":
                                                            tempAddOutOutputId = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        case "AdditionalOutputFile_SliceUid":
                                                            tempAddOutSliceUid = (exp.FirstChild == null) ? string.Empty : exp.FirstChild.Value;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }

                                                //-- skip saving types not desired currently; a file has to be within the data directory
                                                if (!string.IsNullOrWhiteSpace(tempAddOutSliceUid) && (string.IsNullOrWhiteSpace(tmpAddOutPath) || IsPathInsideFolder(dataDirPath, tmpAddOutPath)))
                                                {
                                                    FileConversionHelper.SaveModelSliceOutputFileInfo(tempAddOutOutputId, tmpAddOutName, tmpAddOutPath, tmpAddOutType, tempAddOutSliceUid);

                                                    msgOutFilesCount++;
                                                    msgOutFilesTypes.Add(tmpAddOutType);
                                                }
                                                else if (!string.IsNullOrWhiteSpace(tmpAddOutName) && !string.IsNullOrWhiteSpace(tmpAddOutType) && !string.IsNullOrWhiteSpace(tmpAddOutPath) && !string.IsNullOrWhiteSpace(tempAddOutOutputId) && IsPathInsideFolder(dataDirPath, tmpAddOutPath))
                                                {
                                                    FileConversionHelper.SaveModelOutputFileInfo(tempAddOutOutputId, tmpAddOutName, tmpAddOutPath, tmpAddOutType);

                                                    msgOutFilesCount++;
                                                    msgOutFilesTypes.Add(tmpAddOutType);
                                                }

                                                //-- remove model outputs whose files no longer exist
                                                var outputsToCheck = context.ModelOutputFiles.Where(a => a.ModelId == tempAddOutOutputId)
                                                    .SelectMany(mo => context.OutputFiles.Where(b => b.Id == mo.OutputId), (mo, of) => new { mo, of });
                                                var modelOutputsToRemove = new List<EFModels.FileConversion.ModelOutput>();
                                                var outputFilesToRemove = new List<EFModels.FileConversion.OutputFile>();
                                                foreach (var output in outputsToCheck)
                                                {
                                                    // A null path or a file missing from disk marks both
                                                    // the link and the file row for removal.
                                                    if (output.of.Filepath == null || !File.Exists(output.of.Filepath))
                                                    {
                                                        modelOutputsToRemove.Add(output.mo);
                                                        outputFilesToRemove.Add(output.of);
                                                    }
                                                }
                                                context.OutputFiles.RemoveRange(outputFilesToRemove);
                                                context.ModelOutputFiles.RemoveRange(modelOutputsToRemove);

                                                // Slice-output rows that point at a removed output
                                                // file are removed too, and all of these removals
                                                // are saved together in the one SaveChanges below.
                                                foreach (var ofid in outputFilesToRemove.Select(a => a.Id))
                                                {
                                                    context.ModelSliceOutputs.RemoveRange(context.ModelSliceOutputs.Where(a => a.OutputId == ofid));
                                                }

                                                context.SaveChanges();

                                                //-- clear pending updates if the model output id is in it
                                                if (tmpAddOutType == "Alt_Bin")
                                                {
                                                    PendingUpdateHelper.Instance.RemoveSliceOutputId(tempAddOutOutputId);
                                                }
                                                else
                                                {
                                                    PendingUpdateHelper.Instance.RemoveOutputId(tempAddOutOutputId);
                                                }
                                            }
                                            break;
                                        case "MetadataFile":
                                            {
                                                string tmpExtFilePath = null;
                                                string tmpExtFileOId = null;
                                                // The three update modes by name; the mode chosen
                                                // below is index 2, "removeexisting".
                                                string[] extFileUpdateData = new string[3] { "appendexisting", "overwriteexisting", "removeexisting" };

                                                //-- metadata file nodes
                                                for (var extFile = modelResult.FirstChild; extFile != null; extFile = extFile.NextSibling)
                                                {
                                                    switch (extFile.Name)
                                                    {
                                                        case "MetadataFile_Path":
                                                            tmpExtFilePath = (extFile.FirstChild == null) ? string.Empty : extFile.FirstChild.Value;
                                                            break;
                                                        case "MetadataFile_OutputId":
                                                            tmpExtFileOId = (extFile.FirstChild == null) ? string.Empty : extFile.FirstChild.Value;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }

                                                // Work starts when either a path or an output id was
                                                // given; the file is then processed only if the job
                                                // has an output id and the file exists.
                                                if (!string.IsNullOrEmpty(tmpExtFilePath) || !string.IsNullOrEmpty(tmpExtFileOId))
                                                {
                                                    bool needToPerformExtFileUpdate = outputId != null && tmpExtFilePath != null && File.Exists(tmpExtFilePath);
                                                    string metadataUpdate = extFileUpdateData[2];

                                                    if (needToPerformExtFileUpdate)
                                                    {
                                                        //-- process the external file
                                                        DataTable newDataDt = new DataTable();
                                                        // The extension is lower-cased, so "data.CSV" is
                                                        // loaded as CSV too; other extensions leave the
                                                        // table empty.
                                                        var ext = Path.GetExtension(tmpExtFilePath).ToLower();
                                                        if (ext == ".csv")
                                                        {
                                                            //-- do this expensive work outside of the context write lock
                                                            using (var fs = new FileStream(tmpExtFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                            using (var reader = new StreamReader(fs))
                                                            using (var csvReader = new CsvReader(reader, CultureInfo.CurrentCulture))
                                                            using (var dataReader = new CsvDataReader(csvReader))
                                                            {
                                                                newDataDt.Load(dataReader);
                                                            }
                                                        }

                                                        //-- run the delete and save on a background thread thread with context writing acquired while we do the file processing here
                                                        var huploadExtFileTask = new Task(() =>
                                                        {
                                                            using (var metadataContext = new ApplicationDbContext())
                                                            {
                                                            }
                                                        }, TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning);
                                                        huploadExtFileTask.Start();
                                                    }
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                //-- save the model file output
                                var fileInfo = new FileInfo(expPath);
                                if (fileInfo.Exists)
                                {
                                    //-- msg log stuff
                                    modelFileCount++;
                                    // The file name paired with the model's output id is collected
                                    // for the log lists.
                                    msgAddOutFiles.Add(new KeyValuePair<string, string>(fileInfo.Name, retModel));

                                    //-- save the model file, overwrite the name if it exists
                                    var mf = context.ModelFiles.Where(a => a.Id.Equals(retModel)).FirstOrDefault();
                                    if (mf == null)
                                    {
                                        // The stored name drops the extension: "pump.glb" becomes
                                        // "pump".
                                        mf = new EFModels.FileConversion.ModelFile
                                        {
                                            Id = retModel,
                                            Name = Path.GetFileNameWithoutExtension(fileInfo.Name),
                                            FileSize = fileInfo.Length,
                                            CreatedDate = fileInfo.CreationTime,
                                            ModifiedDate = fileInfo.LastWriteTime
                                        };

                                        // Finds any ":Lib_Component" renderer recommendation value
                                        // already attached to this model id. The query is composed
                                        // on the server and runs only at FirstOrDefault.
                                        var rridsForName = context.ModelRendererRecommendations.Where(a => a.ModelId.Equals(mf.Id)).Select(a => a.RendererRecommendationId);

                                        var names = from rr in rridsForName
                                                    from lc in context.RendererRecommendations.Where(a => a.Id == rr && a.Name == ":Lib_Component").Select(a => a.Value)
                                                    select lc;

                                        string libCompId = names.FirstOrDefault();

                                        if (libCompId != null)
                                        {
                                            // Within one component value the name has to be
                                            // unique; when the helper returns another name, the
                                            // change is written to the usage log before it is
                                            // applied.
                                            string uniqueName = FileConversionHelper.MakeModelNameUniqueForLibComponent(context, mf.Name, libCompId);

                                            if (mf.Name != uniqueName)
                                            {
                                                string msg = $"There is already a model in Lib_Component value '{mf.Name}' with this name, changed to '{uniqueName}'";

                                                UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, 1, null, msg);

                                                mf.Name = uniqueName;
                                            }
                                        }

                                        context.ModelFiles.Add(mf);
                                        context.SaveChanges();

                                    }
                                    else
                                    {
                                        // An existing model keeps its name; only its size and
                                        // modified time are refreshed.
                                        mf.FileSize = fileInfo.Length;
                                        mf.ModifiedDate = fileInfo.LastWriteTime;
                                        context.SaveChanges();

                                        var rendererRecommendations = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, mf.Id, false);
                                        // Both lookups read the Name and Value columns of the
                                        // model's recommendation table; ExternalServerUrl is null
                                        // when it is not there.
                                        bool extMdlNameExists = rendererRecommendations.Rows.Cast<DataRow>().Where(a => a["Name"] as string == "ExternalModelId").Any();
                                        string externalServerUrlValue = rendererRecommendations.Rows.Cast<DataRow>().Where(a => a["Name"] as string == "ExternalServerUrl").Select(a => a["Value"] as string).FirstOrDefault();
                                        // The external URL is kept only when the external helper
                                        // exists and is set not to process files on the external
                                        // server; with several Model results, the last match wins.
                                        if (extMdlNameExists && Global.ExternalFileProcessingHelper != null && !Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer)
                                        {
                                            arrModelIdToConvert = externalServerUrlValue;
                                        }

                                        //-- remove the model from the pending cache file if it is in there (this is a reprocess so there is no point in having it do a preview again...)
                                        PendingUpdateHelper.Instance.RemoveModelId(mf.Id);
                                    }

                                    //-- regardless of new or reprocess, save the bboxes value this time
                                    if (addRendererRecommendations && modelBboxes != null)
                                    {
                                        int added = 0;
                                        int updated = 0;
                                        int removed = 0;

                                        RendererRecommendationHelper.UpdateModelRendererRecommendations(context, mf.Id, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Bbox", modelBboxes) }, false, out added, out updated, out removed);
                                    }

                                    //-- make our layout source experience
                                    string setEmptyQs = System.Configuration.ConfigurationManager.AppSettings["MakeEmptyLayoutForNewModels"];
                                    bool mustMakeEQs = false;
                                    bool.TryParse(setEmptyQs, out mustMakeEQs);

                                    // True when the model carries any ":Lib_Component" value; such
                                    // models get no default layout or design review.
                                    var isArchOrProd = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, mf.Id, ":Lib_Component", false).Any();

                                    // Despite its name, this is true when a ProductionLayout or
                                    // FactoryLayout experience is already linked to the model, and
                                    // that blocks creating another one.
                                    bool qsource_noexisting = context.ModelExperiences.Where(a => a.ModelId.Equals(mf.Id)).Join(context.ExperienceFiles.Where(a => a.Type == "ProductionLayout" || a.Type == "FactoryLayout"), outer => outer.ExperienceId, inner => inner.Id, (outer, inner) => inner.Id).Any();

                                    if (mustMakeEQs && !isArchOrProd && !qsource_noexisting)
                                    {
                                        string forceEQSId = null;
                                        string forceEQSCreation = "Initial";
                                        string forceEQSname = $"Factory Layout for {mf.Name}"; //-- would be nice to have this the same  name as the viz in creation, but its not worth changing how api is called to accomadate it. so just hardcode the name here.
                                        var forceEQSmodelId = new string[] { mf.Id };
                                        bool forceEQSasAnEmpty = false;
                                        List<KeyValuePair<string, string>> forceEQSrrs = null;
                                        // The new experience id comes back through forceEQSId but
                                        // is not read afterwards.
                                        ExperienceDataHelper.CreateFactoryLayoutExperience(forceEQSCreation, forceEQSname, forceEQSmodelId, forceEQSasAnEmpty, forceEQSrrs, ref forceEQSId);
                                    }

                                    string setEmptyDRs = System.Configuration.ConfigurationManager.AppSettings["MakeEmptyDesignReviewForNewModels"];
                                    bool mustMakeEDRs = false;
                                    bool.TryParse(setEmptyDRs, out mustMakeEDRs);

                                    // The same component check is run again for the design review
                                    // decision.
                                    var isArchOrProd2 = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, mf.Id, ":Lib_Component", false).Any();

                                    // True when a DesignReview experience is already linked to the
                                    // model; together with the setting and the component check it
                                    // decides whether one is created.
                                    bool qdr_noexisting = context.ModelExperiences.Where(a => a.ModelId.Equals(mf.Id)).Join(context.ExperienceFiles.Where(a => a.Type == "DesignReview"), outer => outer.ExperienceId, inner => inner.Id, (outer, inner) => inner.Id).Any();

                                    if (mustMakeEDRs && !isArchOrProd2 && !qdr_noexisting)
                                    {
                                        string forceEDRsId = null;
                                        string forceEDRsCreation = "Initial";
                                        string forceEDRsname = $"Design Review for {mf.Name}"; //-- would be nice to have this the same  name as the viz in creation, but its not worth changing how api is called to accomadate it. so just hardcode the name here.
                                        var forceEDRsmodelId = new string[] { mf.Id };
                                        bool forceEDRsasAnEmpty = false;
                                        List<KeyValuePair<string, string>> forceEDRsrrs = null;
                                        ExperienceDataHelper.CreateDesignReviewExperience(forceEDRsCreation, forceEDRsname, forceEDRsmodelId, forceEDRsasAnEmpty, forceEDRsrrs, ref forceEDRsId);
                                    }

                                    //-- if the model output differs from the job output, add it to the folder and give it the job output's renderer recommendation
                                    if (!retModel.Equals(outputId))
                                    {
                                        UserUploadHelper.AddFileToFolder(context, folderContenctId, retModel);

                                        string rrid = context.ModelRendererRecommendations.Where(a => a.ModelId.Equals(outputId)).Select(a => a.RendererRecommendationId).FirstOrDefault();
                                        var mrr = new EFModels.FileConversion.ModelRendererRecommendation { ModelId = retModel, RendererRecommendationId = rrid };
                                        context.ModelRendererRecommendations.Add(mrr);
                                        context.SaveChanges();
                                    }
                                }
                                break;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(arrModelIdToConvert))
                {
                    // The notification goes out in the name of the user making this request, and
                    // at most once per message.
                    FileConversionHelper.SendEmail_OnProcessingCompletedForExternalServer(request, arrModelIdToConvert, User.Identity.GetUserName());
                }

                // When no model file was recorded in the whole message, a setting can make the
                // uploaded source file stand in as the output.
                if (modelFileCount == 0)
                {
                    //-- use this if we don't get any output files - for data integrity reasons
                    bool useInputAnyWayIfOutFilesIsBad = false;

                    bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["IfConversionFailsHaveSourceDataAsOutputOfModelPlaceholder"], out useInputAnyWayIfOutFilesIsBad);
                    if (useInputAnyWayIfOutFilesIsBad)
                    {
                        FileInfo inputFile = null;
                        // The input is taken from DataDir\InputData\<InputFileId>;
                        // Directory.GetFiles returns names in no guaranteed order, so the "first"
                        // file depends on the file system.
                        if (fcl != null && fcl.InputFileId != null)
                        {
                            var inputFolder = Path.Combine(dataDirPath, "InputData", fcl.InputFileId);
                            if (Directory.Exists(inputFolder))
                            {
                                inputFile = new FileInfo(Directory.GetFiles(inputFolder).FirstOrDefault());
                            }
                        }

                        if (inputFile != null && inputFile.Exists)
                        {
                            // A placeholder row keyed by the output id is created only once and is
                            // named after the input file without its extension.
                            var mp = context.ModelPlaceholders.Where(a => a.Id.Equals(outputId)).FirstOrDefault();
                            if (mp == null)
                            {
                                mp = new EFModels.FileConversion.ModelPlaceholder
                                {
                                    Id = outputId,
                                    Name = Path.GetFileNameWithoutExtension(inputFile.Name),
                                    CreatedDate = inputFile.CreationTime,
                                    ModifiedDate = inputFile.LastWriteTime
                                };
                                context.ModelPlaceholders.Add(mp);
                                context.SaveChanges();
                            }

                            {
                                // Same component-name uniqueness rule as for new model files,
                                // applied to the placeholder's name.
                                var rridsForName = context.ModelRendererRecommendations.Where(a => a.ModelId.Equals(mp.Id)).Select(a => a.RendererRecommendationId);

                                var names = from rr in rridsForName
                                            from lc in context.RendererRecommendations.Where(a => a.Id == rr && a.Name == ":Lib_Component").Select(a => a.Value)
                                            select lc;

                                string libCompId = names.FirstOrDefault();

                                if (libCompId != null)
                                {
                                    string uniqueName = FileConversionHelper.MakeModelNameUniqueForLibComponent(context, mp.Name, libCompId);

                                    if (mp.Name != uniqueName)
                                    {
                                        string msg = $"There is already a model in Lib_Component value '{mp.Name}' with this name, changed to '{uniqueName}'";

                                        UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, 1, null, msg);

                                        mp.Name = uniqueName;
                                    }
                                }
                            }

                            //-- save the info to db for the model file
                            var modelFileType = Path.GetExtension(inputFile.Name).ToUpper();
                            //-- remove prefix
                            if (modelFileType.StartsWith("."))
                            {
                                modelFileType = modelFileType.Substring(1);
                            }

                            // The source file itself is then registered as an output file of the
                            // job output.
                            FileConversionHelper.SaveModelOutputFileInfo(outputId, inputFile.Name, inputFile.FullName, modelFileType);
                        }
                    }
                }

                //-- check for arr
                {
                    // Null option strings are treated as empty, so Regex.IsMatch never receives
                    // null.
                    bool arrERCheck(Regex a, string b)
                    {
                        b = b ?? "";
                        return a.IsMatch(b);
                    }

                    // Needs whitespace before Output_ARR: "-q Output_ARR" matches, while options
                    // that start with "Output_ARR" do not.
                    Regex arrERFbx = new Regex(@"\sOutput_ARR\s?");
                    bool forceArrSettingsToDownload = arrERCheck(arrERFbx, fcl.TpmOptionString);
                    if (forceArrSettingsToDownload)
                    {
                        string fileToConvertWithArr = null;
                        // Generated files in VRData\<folderId>\ARR are checked first. This compare
                        // is case-sensitive, so "model.FBX" is skipped here, while the input-file
                        // check below ignores case.
                        var outputArrFolder = Path.Combine(vrdataPath, folderId, "ARR");
                        if (Directory.Exists(outputArrFolder))
                        {
                            fileToConvertWithArr = Directory.GetFiles(outputArrFolder).Where(a => string.Compare(Path.GetExtension(a), ".fbx") == 0 ||
                                                                                                  string.Compare(Path.GetExtension(a), ".gltf") == 0 ||
                                                                                                  string.Compare(Path.GetExtension(a), ".glb") == 0 ||
                                                                                                  string.Compare(Path.GetExtension(a), ".e57") == 0
                                                                                            ).FirstOrDefault();
                        }

                        // With nothing generated, the uploaded input is used if it has one of the
                        // four extensions.
                        if (fileToConvertWithArr == null && fcl.InputFileId != null)
                        {
                            FileInfo inputFile = null;

                            var inputFolder = Path.Combine(dataDirPath, "InputData", fcl.InputFileId);

                            if (Directory.Exists(inputFolder))
                            {
                                inputFile = new FileInfo(Directory.GetFiles(inputFolder).FirstOrDefault());
                            }

                            if (inputFile != null && (string.Compare(Path.GetExtension(inputFile.Name), ".fbx", true) == 0 || string.Compare(Path.GetExtension(inputFile.Name), ".gltf", true) == 0 || string.Compare(Path.GetExtension(inputFile.Name), ".glb", true) == 0 || string.Compare(Path.GetExtension(inputFile.Name), ".e57", true) == 0))
                            {
                                fileToConvertWithArr = inputFile.FullName;
                            }
                        }

                        // With no usable file, the request is only noted in the usage log and no
                        // conversion is started.
                        if (fileToConvertWithArr == null) //-- note that if this happens but the option file thing fails and doesn't upload, we can't do anything because we don't have the arr upload log record (assuming the rest worked / didn't throw an error due to no fbx/gltf)
                        {
                            UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, "ARR output was requested but an FBX/GLTF file wasn't uploaded or generated to support that.");
                        }
                        else
                        {
                            // The checks run in the order none, static, dynamic, so when several
                            // appear the last match wins. Only the lower-case and capitalised
                            // spellings are recognised; with neither, the mode stays null.
                            string sceneGraphModeForArr = null;
                            if (fcl != null && fcl.ServerOptions != null)
                            {
                                if (fcl.ServerOptions.Contains("ARR_SceneGraphMode none") || fcl.ServerOptions.Contains("ARR_SceneGraphMode None"))
                                {
                                    sceneGraphModeForArr = "none";
                                }

                                if (fcl.ServerOptions.Contains("ARR_SceneGraphMode static") || fcl.ServerOptions.Contains("ARR_SceneGraphMode Static"))
                                {
                                    sceneGraphModeForArr = "static";
                                }

                                if (fcl.ServerOptions.Contains("ARR_SceneGraphMode dynamic") || fcl.ServerOptions.Contains("ARR_SceneGraphMode Dynamic"))
                                {
                                    sceneGraphModeForArr = "dynamic";
                                }
                            }

                            // The chosen file is handed over with the job's output id and the
                            // scene-graph mode, which may be null.
                            AzureRemoteRendererHelper.UploadFileToAzureThenConvertWithArrAndSaveSasUrl(fileToConvertWithArr, outputId, sceneGraphModeForArr);
                        }
                    }
                }

                //-- send email if server option has been sent, send mail helper reads from the context.messages field
                {
                    if (fcl != null && fcl.ServerOptions != null)
                    {
                        // Mail is sent only for jobs whose input upload record exists; the
                        // uploader is the recipient.
                        var uploadedFileRecord = context.UploadedFiles.Where(a => a.Id == fcl.InputFileId).FirstOrDefault();
                        if (uploadedFileRecord != null)
                        {
                            string notifyRec = uploadedFileRecord.UploadedBy;
                            // "OnComplete" sets both flags; "OnFailure" and "OnSuccess" each set
                            // one.
                            bool notifyRecOnFailure = fcl.ServerOptions.Contains("EmailNotification OnFailure") || fcl.ServerOptions.Contains("EmailNotification OnComplete");
                            bool notifyRecOnCompletion = fcl.ServerOptions.Contains("EmailNotification OnSuccess") || fcl.ServerOptions.Contains("EmailNotification OnComplete");

                            // Status matching ignores case. The failure mail helper is called for
                            // every "Fail" and gets the failure flag, while the success mail goes
                            // out only for "Ok" with the completion flag set.
                            if (string.Compare(fcl.TpmStatus, "Fail", true) == 0)
                            {
                                FileConversionHelper.sendEmail_OnProcessingFail(request, notifyRec, uploadedFileRecord.FileName, uploadedFileRecord.FileSize, uploadedFileRecord.CadFormatFull, uploadedFileRecord.UploadDateTime, fcl.TpmJobId, fcl.TpmSubmitDateTime, fcl.TpmCompletedDateTime, fcl.TpmStatus, fcl.TpmError, notifyRecOnFailure);
                            }
                            else if (string.Compare(fcl.TpmStatus, "Ok", true) == 0 && notifyRecOnCompletion)
                            {
                                FileConversionHelper.sendEmail_OnProcessingOk(request, notifyRec, uploadedFileRecord.FileName, uploadedFileRecord.FileSize, uploadedFileRecord.CadFormatFull, uploadedFileRecord.UploadDateTime, fcl.TpmJobId, fcl.TpmSubmitDateTime, fcl.TpmCompletedDateTime, fcl.TpmStatus);
                            }
                        }
                    }
                }
            }

            // One summary line with the outcome message, the ids, the counts and types of stored
            // experiences and output files, and the error text.
            string resultMessage = $"{msgToUsageLog} MsgDetails = JobId: {jobId}, OutputFileId: {outputId}, status: {status}, ExpFileCount:{msgExpDataCount}, ExpFileTypes:{string.Join(",", msgExpDataTypes)} OutputFileCount:{msgOutFilesCount}, OutputFileTypes:{string.Join(",", msgOutFilesTypes)} Error: {error}";
            UsageLogHelper.AddUsageLogEntry("TpmNotification", "JobCompleted", false, 1, null, resultMessage);
            return true;
        }

        /// <summary>
        /// True when path resolves inside baseFolder. Both are made absolute, which resolves ".."
        /// and relative parts against the current directory, and base gets exactly one trailing
        /// separator. Example with base C:\Data: C:\Data\VRData\x passes, while C:\DataOther\x and
        /// C:\Data itself fail. An empty or null base stands for the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            // An ordinal, case-insensitive prefix test, so "c:\data\x" counts as inside "C:\Data".
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
