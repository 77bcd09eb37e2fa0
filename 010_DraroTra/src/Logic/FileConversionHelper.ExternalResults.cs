/*
 * Handles the files and database rows that follow an upload or an external conversion: it deletes
 * chunk files and their rows, copies a result file into a per-model directory, creates or
 * refreshes model and output-file records, and writes name/value properties for a model.
 * Properties are stored as RendererRecommendation rows tied to a model through
 * ModelRendererRecommendation link rows, so lookups join through the link table and each new
 * property adds both rows. The methods that take an ApplicationDbContext call SaveChanges
 * themselves, often several times, so changes are committed step by step rather than as one batch.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Logic
{
    public static partial class FileConversionHelper
    {
        /// <summary>
        /// The first verified chunk only identifies the upload by file name, user and upload
        /// instance; the method then removes every stored chunk of that upload, not only the ones
        /// in the list. It returns true whatever happens to the files.
        /// </summary>
        public static bool ClearUploadedChunks(ApplicationDbContext context, string partialUploadsDir, List<UploadedFileChunk> verifiedChunks)
        {
            // get the first chunk from the verified chunks
            var chunk_one = verifiedChunks.FirstOrDefault();

            // Materialised with ToArray so the same set of rows is used for the file deletes and
            // for RemoveRange.
            UploadedFileChunk[] copiedChunks =
                context.UploadedFileChunks.Where(
                    a => a.FileName == chunk_one.FileName &&
                    a.UserId == chunk_one.UserId &&
                    a.UploadInstanceId == chunk_one.UploadInstanceId)
                .ToArray();

            foreach (var c in copiedChunks)
            {
                try
                {
                    // Each chunk's file on disk is named by the chunk's Id inside
                    // partialUploadsDir; any delete failure is swallowed so the rows below are
                    // still removed.
                    File.Delete(Path.Combine(partialUploadsDir, c.Id));
                }
                catch
                {
                    // do nothing
                }
            }

            // All chunk rows go in one SaveChanges, after the file deletes have been attempted.
            context.UploadedFileChunks.RemoveRange(copiedChunks);
            context.SaveChanges();
            return true;
        }

        /// <summary>
        /// The explicit arguments are added to props before renderData, so they win on a clashing
        /// key. For example, libComp "A" with a renderData pair (":Lib_Component", "B") stores "A".
        /// Among renderData pairs with the same key, the first one is kept. Existing
        /// recommendations that are not in props are left unchanged.
        /// </summary>
        public static void SetPropertiesForModel(
            ApplicationDbContext context,
            string modelId,
            string targetFolder,
            string targetProject,
            string libComp,
            string binCont,
            string externalModelId,
            string reqUrlAuth,
            string uploadedByUser,
            List<KeyValuePair<string, string>> renderData,
            string arrUploadType)
        {
            // get renderer recommendations
            var props = new NameValueCollection();
            if (!string.IsNullOrWhiteSpace(libComp)) props.Add(":Lib_Component", libComp);

            if (!string.IsNullOrWhiteSpace(externalModelId))
            {
                // ExternalServerUrl is recorded only together with an external model id.
                props.Add("ExternalModelId", externalModelId);
                if (!string.IsNullOrWhiteSpace(reqUrlAuth)) props.Add("ExternalServerUrl", reqUrlAuth);
            }

            if (!string.IsNullOrWhiteSpace(uploadedByUser))
            {
                props.Add("Uploaded By", uploadedByUser);
            }

            // Exact, case-sensitive comparison; the folder name is looked up by targetProject and
            // skipped when the lookup returns null.
            if (targetFolder == "Project")
            {
                // get folder name
                var folName = FolderHelper.GetFolderName(context, targetProject);
                if (folName != null) props.Add(":Project", folName);
            }

            if (!string.IsNullOrWhiteSpace(binCont)) props.Add(":Bin_Contents", binCont);
            if (!string.IsNullOrWhiteSpace(arrUploadType)) props.Add("ARR_Upload_Type", arrUploadType);

            if (renderData != null)
            {
                // go through the properties
                foreach (var c in renderData)
                {
                    if (!props.AllKeys.Contains(c.Key))
                    {
                        props.Add(c.Key, c.Value);
                    }
                }
            }

            // update and add new recommendations
            foreach (var key in props.AllKeys)
            {
                // Finds a recommendation with this name that is linked to the model; if several
                // match, only the first is updated.
                var existingRr =
                    (from a in context.ModelRendererRecommendations
                     where a.ModelId == modelId
                     select a.RendererRecommendationId
                    ).SelectMany(rrid =>
                        (
                            from rr in context.RendererRecommendations
                            where rr.Id == rrid && rr.Name == key
                            select rr
                        )
                    ).FirstOrDefault();

                if (existingRr != null)
                {
                    existingRr.Value = props[key];
                    // Each key is saved on its own, so a failure partway leaves the earlier keys
                    // committed.
                    context.SaveChanges();
                }
                else
                {
                    // The link row below refers to this generated id, so both rows must be added
                    // together.
                    var newrr = new RendererRecommendation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = key,
                        Value = props[key]
                    };

                    var newmrr = new ModelRendererRecommendation
                    {
                        ModelId = modelId,
                        RendererRecommendationId = newrr.Id
                    };

                    context.RendererRecommendations.Add(newrr);
                    context.ModelRendererRecommendations.Add(newmrr);
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Copies the file into vrDataDir/modelId, keeping its file name, then recursively deletes
        /// the whole source directory, so the source file must sit in a directory holding nothing
        /// else to keep. For example, "/tmp/abc/model.bin" with modelId "m1" and vrDataDir "/data"
        /// gives "/data/m1/model.bin", and "/tmp/abc" is removed. The new path is returned through
        /// the ref parameter.
        /// </summary>
        public static void MoveToModelFolder(string modelId, string vrDataDir, string filepath, ref string newFilepath)
        {
            var newdirpath = Path.Combine(vrDataDir, modelId);

            if (!Directory.Exists(newdirpath)) Directory.CreateDirectory(newdirpath);

            var newfilepath = Path.Combine(newdirpath, Path.GetFileName(filepath));
            // File.Copy without overwrite throws if the target exists, so an existing copy is
            // deleted first.
            if (File.Exists(newfilepath))
            {
                File.Delete(newfilepath);
                File.Copy(filepath, newfilepath);
            }
            else
            {
                File.Copy(filepath, newfilepath);
            }

            // delete the original file
            Directory.Delete(Path.GetDirectoryName(filepath), true);

            // assign the file path to new path
            newFilepath = newfilepath;
        }

        /// <summary>
        /// fileGuid serves both as the conversion log's OutputFileId and as the ModelFile id. The
        /// log is marked complete, the model row is created or refreshed from the file's metadata,
        /// the model is placed in the user's folder if it has none, and then the supplied
        /// properties are applied.
        /// </summary>
        public static void ProcessBinResultFileFromExternalServer(ApplicationDbContext context, string fileGuid, string filepath, string userId, List<KeyValuePair<string, string>> properties, string userEmail)
        {
            // find if an existing conversion log was started
            var convLog = context.ConversionLogs.Where(a => a.OutputFileId == fileGuid).FirstOrDefault();
            if (convLog != null)
            {
                // update end conversion time for arr log, if not yet set
                if (convLog.TpmCompletedDateTime == null)
                {
                    // Only the first completion sets the time and "Ok" status; later calls leave
                    // both unchanged.
                    convLog.TpmCompletedDateTime = DateTime.Now;
                    convLog.TpmStatus = "Ok";
                    context.SaveChanges();
                }
            }

            var fi = new FileInfo(filepath);
            var mf = context.ModelFiles.Where(a => a.Id == fileGuid).FirstOrDefault();

            if (mf == null)
            {
                mf = new ModelFile
                {
                    Id = fileGuid,
                    Name = Path.GetFileNameWithoutExtension(fi.Name),
                    FileSize = fi.Length,
                    CreatedDate = fi.CreationTime,
                    ModifiedDate = fi.LastWriteTime
                };

                // check if "Lib_Component" already has a value on server
                var lcMatch =
                    (from a in context.ModelRendererRecommendations
                     where a.ModelId == mf.Id
                     select a.RendererRecommendationId
                    ).SelectMany(rr =>
                        (
                            from a in context.RendererRecommendations
                            where a.Id == rr && a.Name == ":Lib_Component"
                            select a.Value
                        )
                ).FirstOrDefault();

                // make the name unique, if (a) another model has this same name AND (b) the same Lib_Component
                if (lcMatch != null)
                {
                    // The Lib_Component lookup runs before the model row exists, so it finds a
                    // value only if recommendation links already exist for this id; the name is
                    // then checked for uniqueness against that value.
                    var newModelName = MakeModelNameUniqueForLibComponent(context, mf.Name, lcMatch);
                    if (mf.Name != newModelName)
                    {
                        var m = String.Format("There is already a model in Lib_Component value '{0}' with this name, changed to '{1}'", mf.Name, newModelName);
                        // The warning is logged without a user id.
                        UsageLogHelper.AddUsageLogEntry("Upload", "EnsureUniqueModelNameLibComp", false, (int)LogSeverity.Warning, null, m);

                        mf.Name = newModelName;
                    }
                }

                context.ModelFiles.Add(mf);
                // The model is saved before its recommendations are written, so they refer to a
                // stored id.
                context.SaveChanges();

                // RendererRecommendations
                var props = new List<KeyValuePair<string, string>>();
                // "Uploaded By" is set only when the model is first created.
                props.Add(new KeyValuePair<string, string>("Uploaded By", userEmail));

                int ad = 0, up = 0, del = 0;
                RendererRecommendationHelper.UpdateModelRendererRecommendations(context, mf.Id, props, false, out ad, out up, out del);

                // log it
                string m1 = String.Format("Set properties for model {0}. Added = {1}, Edited = {2}, Deleted = {3}.", mf.Id, ad, up, del);
                UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForModel", true, (int)LogSeverity.Info, userId, m1);
            }
            else
            {
                // An existing model's name is reset to the file name without its extension,
                // without the Lib_Component uniqueness check made on creation.
                mf.Name = Path.GetFileNameWithoutExtension(fi.Name);
                mf.FileSize = fi.Length;
                mf.CreatedDate = fi.CreationTime;
                mf.ModifiedDate = fi.LastWriteTime;
                context.SaveChanges();
            }

            // check if model needs assignment in folder
            if (string.IsNullOrEmpty(FolderHelper.GetItemFolderId(context, mf.Id)))
            {
                // set the model in the user folder
                var uFolId = FolderHelper.GetUserFolderId(context, userId);
                // The model goes into the user's folder only when it has no folder yet, so an
                // existing folder assignment is kept.
                FolderHelper.SetAsFolderContent(context, mf.Id, new string[] { uFolId });
            }

            // always update properties
            int anum = 0, unum = 0, dnum = 0;
            // Runs for both new and existing models, after any "Uploaded By" update above.
            RendererRecommendationHelper.UpdateModelRendererRecommendations(context, mf.Id, properties, false, out anum, out unum, out dnum);

            // log it
            string m2 = String.Format("Set properties for model {0}. Added = {1}, Edited = {2}, Deleted = {3}.", mf.Id, anum, unum, dnum);
            UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForModel", true, (int)LogSeverity.Info, userId, m2);
        }

        /// <summary>
        /// Keeps one output file per model and data type: the first linked OutputFile whose Type
        /// equals dataType is updated, otherwise a new one is created and linked.
        /// </summary>
        public static void ProcessOutputResultFileFromExternalServer(ApplicationDbContext context, string modelId, string filepath, string dataType)
        {
            var fi = new FileInfo(filepath);

            var outputFile =
                context.ModelOutputFiles.Where(a => a.ModelId == modelId).SelectMany(mo =>
                    (
                        from o in context.OutputFiles
                        where o.Id == mo.OutputId && o.Type == dataType
                        select o
                    )
                ).FirstOrDefault();

            if (outputFile == null)
            {
                // create a new output file
                var outputFileId = Guid.NewGuid().ToString();

                // A new record takes dataType as its Name, while an update uses the file name. For
                // example, dataType "Preview" with ".../img.png" is created as "Preview" and
                // renamed "img" on a later update.
                outputFile = new OutputFile
                {
                    Id = outputFileId,
                    CreatedDate = fi.CreationTime,
                    ModifiedDate = fi.LastWriteTime,
                    Name = dataType,
                    Type = dataType,
                    FileSize = fi.Length,
                    Filepath = filepath
                };

                // The link row ties the new output file to the model; both are saved in one
                // SaveChanges.
                var modelOutput = new ModelOutput
                {
                    ModelId = modelId,
                    OutputId = outputFileId
                };

                context.OutputFiles.Add(outputFile);
                context.ModelOutputFiles.Add(modelOutput);
                context.SaveChanges();
            }
            else
            {
                // update the existing output file
                outputFile.Name = Path.GetFileNameWithoutExtension(fi.Name);
                outputFile.FileSize = fi.Length;
                outputFile.CreatedDate = fi.CreationTime;
                outputFile.ModifiedDate = fi.LastWriteTime;
                // Only the stored path changes; the file at the previous path is not touched.
                outputFile.Filepath = filepath;

                context.SaveChanges();
            }
        }
    }
}
