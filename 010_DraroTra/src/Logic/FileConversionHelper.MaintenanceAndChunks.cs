/*
 * Maintenance routines that reconcile the database's model, experience, scene, output and
 * conversion-log records with the data folders under the configured DataDir, plus helpers for
 * upload manifests and chunked uploads. Each maintenance method opens its own
 * ApplicationDbContext, walks rows or directories, changes disk or database, and some log a count
 * through UsageLogHelper. ReRunBinThumbnailGenerator sets aside existing PNGs and queues requests
 * by appending lines to a text file. For uploads, HaveReceivedAllChunksOfUploadedFile builds
 * verifiedChunks in byte order, and CreateFileFromUploadedChunks then appends exactly that list to
 * the destination file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Data.Entity;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.WebData;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic {
    public static partial class FileConversionHelper {
        /// <summary>
        /// Gives every ModelFile that no FolderContents row points to (by ContentId) a place in the
        /// given user's folder.
        /// </summary>
        public static void MoveAllOrphanedModelsToUsersFolder(string userId) {
            using (var context = new ApplicationDbContext()) {
                string usersFolderID = FolderHelper.GetUserFolderId(context, userId);
                var orphanedModels = context.ModelFiles.Where(mf => !context.FolderContents.Where(b => b.ContentId == mf.Id).Any());
                // The ids are read into an array first, so the orphan query has finished running
                // before SetAsFolderContent starts working with the same context.
                var orphanedModelIds = orphanedModels.Select(mf => mf.Id).ToArray();
                foreach (var ms in orphanedModelIds) {
                    FolderHelper.SetAsFolderContent(context, ms, new string[] { usersFolderID });
                }
            }
        }
        /// <summary>
        /// Deletes any Converted models from the filesystem that are not in the Database 
        /// possibly due to new database created without updating datafiles.
        /// </summary>
        public static void DeleteModelsNotInDb() {
            //Get models in filesystem
            string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
            int deleted = 0;
            int not_deleted = 0;
            VRData vrData = new VRData(System.Text.Encoding.UTF8);
            string[] ids = vrData.GetArrayOfModelIdsInDataDir();
            //Get models that are in the database
            using (var context = new ApplicationDbContext()) {
                foreach (string dirId in ids) {
                    string id = dirId;
                    Guid guid;
                    // Directory names that do not parse as a GUID cannot match a model and are
                    // removed; Directory.Delete without the recursive flag only removes an empty
                    // directory, otherwise it throws and the catch counts it as not deleted.
                    if (!Guid.TryParse(id, out guid)) {
                        string invalidFilePath = Path.Combine(dataDir, id);
                        try {
                            Directory.Delete(invalidFilePath);
                            deleted += 1;
                            string usage1 = string.Format("Deleted '{0}' as not found in model list", id);
                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdate",
                                                            "DeleteModelsInFileSystemIfNotInDb",
                                                            false, 2, null, usage1);
                        } catch { not_deleted += 1; }
                        continue;
                    }
                    // Guid.ToString() gives the lowercase hyphenated form, so "{ABCDEF01-...}"
                    // becomes "abcdef01-..." before the database lookup and the path are built.
                    id = guid.ToString();
                    if (context.ModelFiles.Where(a => a.Id == id).FirstOrDefault() == null) {
                        string modelFilePath = Path.Combine(dataDir, id);
                        try {
                            // Recursive delete removes the model's directory together with all its
                            // data files.
                            Directory.Delete(modelFilePath, true);
                            deleted += 1;
                            string usage2 = string.Format("Deleted '{0}' as not found in model list", id);
                            UsageLogHelper.AddUsageLogEntry("DatabaseUpdate",
                                                            "DeleteModelsInFileSystemIfNotInDb",
                                                            false, 2, null, usage2);
                        } catch { not_deleted += 1; }
                    }
                }
            }
        }
        /// <summary>
        /// Removes database models whose data directory is missing or holds no .bin file, the
        /// reverse of DeleteModelsNotInDb.
        /// </summary>
        public static void DeleteModelsWithNoData() {
            string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
            VRData vrData = new VRData(System.Text.Encoding.UTF8);
            string[] ids = vrData.GetArrayOfModelIdsInDataDir();
            using (var context = new ApplicationDbContext()) {
                var modelFilesToRemove = new List<ModelFile>();
                foreach (var mf in context.ModelFiles) {
                    bool bMarkedForRemoved = false;
                    //Check if data files exist - if they don't remove the model from the db
                    var vrDataDir = Path.Combine(dataDir, mf.Id);
                    if (!Directory.Exists(vrDataDir)) {
                        //Remove from db
                        bMarkedForRemoved = true;
                    } else if (Directory.GetFiles(vrDataDir, "*.bin").Any() == false) {
                        bMarkedForRemoved = true;
                    }
                    if (bMarkedForRemoved) {
                        modelFilesToRemove.Add(mf);
                    }
                }
                // Removals are collected during the loop and applied afterwards, so one
                // SaveChanges deletes them all together.
                context.ModelFiles.RemoveRange(modelFilesToRemove);
                context.SaveChanges();
                // The logged message carries the count, which can be zero when nothing was
                // removed.
                string username = String.Format("Deleted {0} models that were missing data", modelFilesToRemove.Count);
                UsageLogHelper.AddUsageLogEntry("DatabaseUpdate",
                                                "DeleteModelsInDbIfNotInFileSystem",
                                                false, 2, null, username);
            }
        }
        /// <summary>
        /// Copies creation time, last write time and length from each record's file on disk into
        /// its CreatedDate, ModifiedDate and FileSize.
        /// </summary>
        public static void UpdateFileSizeAndDateEntries() {
            //Get models in filesystem
            string dataDir = ConfigurationManager.AppSettings["DataDir"];
            //Get models that are in the database
            using (var context = new ApplicationDbContext()) {
                string vrDataDir = Path.Combine(dataDir, "VRData");
                // ToList loads every row before the loop, so the query is finished before
                // SaveChanges runs against the same context.
                foreach (ModelFile mf in context.ModelFiles.ToList()) {
                    //loop through all the mf to get id (filePath)
                    //extract info from the binary
                    string modelDataDir = Path.Combine(vrDataDir, mf.Id);
                    // Takes the first .bin file GetFiles returns; a missing directory or no .bin
                    // file gives null and the row keeps its old values.
                    string fileFullPath = Directory.Exists(modelDataDir) ? Directory.GetFiles(modelDataDir, "*.bin").FirstOrDefault() : null;
                    if (fileFullPath != null) {
                        FileInfo fileInfo = new FileInfo(fileFullPath);
                        if (fileInfo.Exists) {
                            mf.CreatedDate = fileInfo.CreationTime;
                            mf.ModifiedDate = fileInfo.LastWriteTime;
                            mf.FileSize = fileInfo.Length;
                        }
                    }
                }
                // Model rows are saved in one call, while the experience, scene and output loops
                // below save after each updated row.
                context.SaveChanges();
                string expDir = Path.Combine(dataDir, "ExperienceData");
                foreach (ExperienceFile ef in context.ExperienceFiles.ToList()) {                    
                    // Takes the first .exp file in the experience's own directory under
                    // ExperienceData.
                    string fileFullPath = Directory.GetFiles(Path.Combine(expDir, ef.Id), "*.exp").FirstOrDefault();
                    if (fileFullPath != null) {
                        FileInfo fileInfo = new FileInfo(fileFullPath);
                        if (fileInfo.Exists) {
                            ef.CreatedDate = fileInfo.CreationTime;
                            ef.ModifiedDate = fileInfo.LastWriteTime;
                            ef.FileSize = fileInfo.Length;
                            context.SaveChanges();
                        }
                    }
                }
                string sceneDir = Path.Combine(dataDir, "ExternalSceneData");
                foreach (ExternalScene es in context.ExternalScenes.ToList()) {
                    // External scenes use the first file of any extension in their directory.
                    string fileFullPath = Directory.GetFiles(Path.Combine(sceneDir, es.Id)).FirstOrDefault();
                    if (fileFullPath != null) {
                        FileInfo fileInfo = new FileInfo(fileFullPath);
                        if (fileInfo.Exists) {
                            es.CreatedDate = fileInfo.CreationTime;
                            es.ModifiedDate = fileInfo.LastWriteTime;
                            es.FileSize = fileInfo.Length;
                            context.SaveChanges();
                        }
                    }
                }
                string outputDir = Path.Combine(dataDir, "OutputData");
                foreach (OutputFile outputFile in context.OutputFiles.ToList()) {
                    // Output files are read from their stored full Filepath instead of a directory
                    // search; a null path leaves the row unchanged.
                    string filepath = outputFile.Filepath;
                    if (filepath != null) {
                        FileInfo fileInfo = new FileInfo(filepath);
                        if (fileInfo.Exists) {
                            outputFile.CreatedDate = fileInfo.CreationTime;
                            outputFile.ModifiedDate = fileInfo.LastWriteTime;
                            outputFile.FileSize = fileInfo.Length;
                            context.SaveChanges();
                        }
                    }
                }
            }
        }
        public static void DedupeRecords() {
            using (var context = new ApplicationDbContext()) {
                // Groups conversion logs by OutputFileId and keeps only groups with more than one
                // entry, that is, the duplicates.
                var logEntriesGroupedByOutputId = context.ConversionLogs.GroupBy(a => a.OutputFileId).Where(a => a.Count() > 1);
                foreach (var conversionLogGroup in logEntriesGroupedByOutputId) {
                    //Determine which one to keep
                    FileConversionLog fclToKeep = conversionLogGroup.OrderByDescending(a => a.TpmCompletedDateTime).FirstOrDefault();
                    foreach (var fcl in conversionLogGroup) {
                        // fclToKeep comes out of this same group, so the reference comparison
                        // singles out exactly that instance and removes the rest.
                        if (fcl != fclToKeep) {
                            context.ConversionLogs.Remove(fcl);
                        }
                    }
                }
                // All removals across every group are committed by one SaveChanges.
                context.SaveChanges();
            }
        }
        /// <summary>
        /// In the event thumbnails didn't get generate, can append to a file and then pick it up in the service
        /// </summary>
        public static void ReRunBinThumbnailGenerator(string userId) { //Runner app should pick up
            //Generate path
            string thumnailFileToGenerate = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM\\Utilities\\DR\\ThumbnailFile.txt");
            VRData vrData = new VRData(System.Text.Encoding.UTF8);
            int iNumberOfFilesHandled = 0;
            int iNumberOfLinesWritten = 0;
            using (var context = new ApplicationDbContext()) {
                // Every model in the database is visited, and each visit counts toward the handled
                // total, even when it has no binary.
                foreach (var id in context.ModelFiles.Select(a => a.Id)) {
                    iNumberOfFilesHandled++;
                    var file = vrData.GetCadFileBinary(id);
                    if (file != null && file.Exists) {
                        // Each existing PNG beside the model binary is renamed to ".old" by copy
                        // and delete, so the generator writes a fresh thumbnail.
                        var png_files = Directory.GetFiles(Path.GetDirectoryName(file.FullName), "*.png");
                        foreach (string png_file in png_files) {
                            try {
                                string png_file_old = png_file + ".old";
                                // File.Copy without overwrite throws when the target exists, so an
                                // older backup is deleted first; any failure skips that PNG
                                // silently.
                                if (File.Exists(png_file_old))
                                    File.Delete(png_file_old);
                                File.Copy(png_file, png_file_old);
                                File.Delete(png_file); 
                            } catch { }
                        }
                        var inputFile = file.FullName;
                        // The thumbnail path is the binary's path with a .png extension, e.g.
                        // "...\abc\model.bin" gives "...\abc\model.png".
                        var outputFile = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileNameWithoutExtension(inputFile) + ".png");
                        // Each line is the input and output paths, each wrapped in double quotes
                        // and separated by a comma.
                        string thumbnailGeneratorLine = string.Format("\"{0}\",\"{1}\"", inputFile, outputFile);
                        // Only lines that AppendLineToTextFile reports as written are counted, so
                        // the log can show fewer lines than models.
                        if (AppendLineToTextFile(thumnailFileToGenerate, thumbnailGeneratorLine))
                            iNumberOfLinesWritten++;
                    }
                }
            }
            string usagelogOutput = string.Format("Of {0} models wrote {1} lines to thumbnail generator file", iNumberOfFilesHandled, iNumberOfLinesWritten);
            UsageLogHelper.AddUsageLogEntry("Miscellaneous",
                                            "RegenerateThumbnails",
                                            true, 1, userId, usagelogOutput);
        }
        /// <summary>
        /// Earlier versions made some mistakes so running this fixes those logs.  Might need to rename experienceServer directory first.
        /// It will change model ids to guids
        /// </summary>
        public static void FixNonGuidModelIds() {
            //Generate path
            Guid guidout;
            VRData vrData = new VRData(System.Text.Encoding.UTF8);
            using (var context = new ApplicationDbContext()) {
                List<string> IdFixesToMake = new List<string>();
                foreach (var id in context.ModelFiles.Select(a => a.Id)) {
                    // Non-GUID ids are collected first, because the loop below adds and removes
                    // ModelFiles and saves changes through the same context.
                    if (!Guid.TryParse(id, out guidout)) {
                        IdFixesToMake.Add(id);
                    }
                }
                foreach (var id in IdFixesToMake) {
                    //Create new one
                    string newId = Guid.NewGuid().ToString();
                    //Rename Directory if it exists - root directory is in VRData directory
                    string originalDirectory = null;
                    FileInfo fileOptional = vrData.GetCadFileBinary(id);
                    if (fileOptional != null && fileOptional.Exists) {
                        // This is the path of the .bin file itself; its parent folder is the model
                        // directory that gets renamed.
                        originalDirectory = fileOptional.FullName; //points to the location of the bin file
                    }
                    string dirName = null;
                    string newDirName = null;
                    if (originalDirectory != null) {
                        dirName = Path.GetDirectoryName(originalDirectory);
                        // The new directory sits beside the old one, e.g. "VRData\old1\x.bin"
                        // gives dirName "VRData\old1" and newDirName "VRData\<newId>".
                        newDirName = Path.Combine(Path.GetDirectoryName(dirName), newId);
                        // The directory is moved before any database change, and only when a
                        // binary was found; otherwise no path rewriting happens below.
                        Directory.Move(dirName, newDirName);
                    }
                    //Update ModelFile
                    foreach (ModelFile mf in context.ModelFiles.Where(a => a.Id == id).ToArray()) {
                        // The key is changed by adding a copy under newId and removing the old
                        // row, since Entity Framework does not allow a tracked entity's key to
                        // change; only Name, CreatedDate and FileSize carry over, and ModifiedDate
                        // becomes now.
                        var newModelFile = new ModelFile {
                            Id = newId,
                            CreatedDate = mf.CreatedDate,
                            ModifiedDate = DateTime.Now,
                            FileSize = mf.FileSize,
                            Name = mf.Name
                        };
                        context.ModelFiles.Add(newModelFile);
                        context.ModelFiles.Remove(mf);
                        context.SaveChanges();
                    }
                    //Update ModelExperience
                    foreach (ModelExperience me in context.ModelExperiences.Where(a => a.ModelId == id).ToArray()) {
                        // Each table holding a ModelId is repointed to newId so that its rows
                        // follow the renamed model.
                        me.ModelId = newId;
                    }
                    //Update ModelOutputFile
                    foreach (ModelOutput mo in context.ModelOutputFiles.Where(a => a.ModelId == id).ToArray()) {
                        mo.ModelId = newId;
                        if (dirName != null && newDirName != null) {
                            foreach (OutputFile of in context.OutputFiles.Where(a => a.Id == mo.OutputId).ToArray()) {
                                // Only output files linked to this model through ModelOutput have
                                // the old directory text in Filepath replaced with the new
                                // directory.
                                var newPath = of.Filepath.Replace(dirName, newDirName);
                                if (newPath != of.Filepath) {
                                    of.Filepath = newPath;
                                }
                            }
                        }
                    }
                    //Update ModelRendererRecommendation
                    foreach (ModelRendererRecommendation mr in context.ModelRendererRecommendations.Where(a => a.ModelId == id).ToArray()) {
                        mr.ModelId = newId;
                    }
                    //Parts and instances
                    foreach (Part p in context.Parts.Where(a => a.ModelId == id).ToArray()) {
                        p.ModelId = newId;
                    }
                    foreach (PartInstance pi in context.PartInstances.Where(a => a.ModelId == id).ToArray()) {
                        pi.ModelId = newId;
                    }
                    // The repointed dependent rows for this id are committed here, once per fixed
                    // id.
                    context.SaveChanges();
                }
            }
        }
        /// <summary>
        /// Returns true and fills rootFiles with the Name of each flagged root entry; on any
        /// exception it logs a failure, returns false and leaves rootFiles as the caller passed it.
        /// </summary>
        public static bool ReadRootFilesFromManifestXml(Stream manifest, ref string[] rootFiles) {
            bool bResult = false;
            List<string> vFiles = new List<string>();
            try {
                // Main.
                XmlDocument doc0 = new XmlDocument();
                // With no XmlResolver, Load does not fetch external DTDs or entities named in the
                // manifest.
                doc0.XmlResolver = null;
                doc0.Load(manifest);
                // Matches only FileEntry elements that are direct children of the root element and
                // whose RootFlag is exactly "True"; the XPath comparison is case-sensitive.
                XmlNodeList RootNodes = doc0.DocumentElement.SelectNodes("FileEntry[@RootFlag='True']");
                foreach (XmlElement RootNode in RootNodes) {
                    string hfs_filename = RootNode.GetAttribute("Name");
                    vFiles.Add(hfs_filename);
                }
                rootFiles = vFiles.ToArray();
                bResult = true;
            } catch {
                bResult = false;
                UsageLogHelper.AddUsageLogEntry("FileUpload",
                                                "FindTdpRoot",
                                                false, 1, null, "failed");
            }
            return bResult;
        }
        #region UploadedFileChunk Helpers
        /// <summary>
        /// Walks the saved chunks of one upload, keyed by file name, user and upload instance, from
        /// byte 0 upward and returns true only when a contiguous run of verified chunks ends
        /// exactly at the file size; verifiedChunks receives the chunks used, in order, even on
        /// failure.
        /// </summary>
        public static bool HaveReceivedAllChunksOfUploadedFile(ApplicationDbContext context, UploadedFileChunk ufc, string partialUploadsDir, ref List<UploadedFileChunk> verifiedChunks) {
            bool bAllChunksReceived = false;
            verifiedChunks = new List<UploadedFileChunk>();
            //get all the saved chunks to see if a) any duplicates exist b) they are all there
            //order by RangeFrom so that continually goes up (ie. no missing chunks) and ReceiveDate so if duplicates we get the first one submitted
            var chunksReceived = context.UploadedFileChunks.Where(a =>
                                            a.FileName == ufc.FileName &&
                                            a.UserId == ufc.UserId &&
                                            a.UploadInstanceId == ufc.UploadInstanceId
                                         ).OrderBy(a => a.RangeFrom).ThenByDescending(a => a.ReceiveDate).ToArray();
            //check if all chunks exist
            if (chunksReceived.Length == 0)
                return false;
            // The expected size is the largest FileSize any chunk recorded; if that largest value
            // is -1, the method returns false.
            long iFileSize = chunksReceived.OrderByDescending(a => a.FileSize).Select(a => a.FileSize).First();
            if (iFileSize == -1)
                return false;
            long iCheckedFrom = 0;
            //Note o iCheckedFrom gets modified in the while loop so recheck when,...
            while (iCheckedFrom >= 0 && iCheckedFrom < iFileSize) {
                // Candidates are chunks starting exactly where the verified data ends; the query's
                // ordering tries the most recently received one first.
                var chunksAtThisLevel = chunksReceived.Where(a => a.RangeFrom == iCheckedFrom).ToArray();
                bool bThisLevelHasValidFile = false;
                //loop down all chunks that match this range (either to find corresponding data files or to find a file the right size
                foreach (var chunk in chunksAtThisLevel) {
                    if (chunk == null)
                        break;
                    //check file exists and is the right size
                    var fi = new FileInfo(Path.Combine(partialUploadsDir, chunk.Id));
                    // A chunk counts only if its file on disk holds exactly RangeTo + 1 -
                    // RangeFrom bytes, e.g. range 0 to 999 needs 1000 bytes and moves iCheckedFrom
                    // to 1000.
                    if (fi.Exists && (fi.Length == chunk.RangeTo + 1 - chunk.RangeFrom)) {
                        iCheckedFrom = chunk.RangeTo + 1;
                        bThisLevelHasValidFile = true; //flag that we can move to next range
                        verifiedChunks.Add(chunk);
                        break; //don't need to check other files on this line as found one that corresponds to data file
                    }
                }
                // A gap or a missing or wrong-sized chunk file ends the walk with false.
                if (!bThisLevelHasValidFile) {
                    //i.e. no chunk matched the file size, there must be an error so should report this to the user
                    break; //while loop
                }
                // Example: FileSize 2500 with chunks 0-999, 1000-1999 and 2000-2499 moves
                // iCheckedFrom through 1000, 2000 and 2500, which equals the size, so the result
                // is true; a last chunk running past the size ends the loop with false.
                if (iCheckedFrom == iFileSize) {
                    //WE HAVE SUCCESS!!!!                    
                    bAllChunksReceived = true;
                    break;//out of the while loop
                }
            }
            return bAllChunksReceived;
        }
        public static bool CreateFileFromUploadedChunks(string filePath, string partialUploadsDir, List<UploadedFileChunk> verifiedChunks) {
            bool bFileCreated = false;
            // FileMode.Append creates the file when absent and otherwise keeps its existing bytes,
            // writing the chunks after them.
            using (var fsDest = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read)) {
                foreach (var chunk in verifiedChunks) {
                    // Chunks are copied in list order, so the caller must pass the ordered list
                    // that HaveReceivedAllChunksOfUploadedFile produced.
                    using (var fsSrc = new FileStream(Path.Combine(partialUploadsDir, chunk.Id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        fsSrc.CopyTo(fsDest);
                    }
                }
                // True is set only after every chunk has been copied; an exception from opening or
                // copying propagates to the caller instead of returning false.
                bFileCreated = true;
            }
            return bFileCreated;
        }
        #endregion
    }
}
