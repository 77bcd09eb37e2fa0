/*
 * Keeps the FolderContent links between folders and items in order, and deletes models.
 * SetAsFolderContent brings an item's links in line with a wanted folder list. DeleteModel removes
 * a model's rows and links. It can also remove its experiences through DeleteExperience and its
 * output files from disk, and it deletes its DataDir\VRData folder. The two cleanup methods trim
 * duplicate links and links to folders that are gone. Each method commits its own changes with
 * SaveChanges on the context it is given.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using static DraroTra.Logic.UsageLogHelper;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Makes the item (a file, or a folder when isFolder is set) the content of exactly the given
        /// folders: links to other folders are removed and missing links added. An empty list takes
        /// it out of every folder.
        /// </summary>
        public static void SetAsFolderContent(ApplicationDbContext context, string contentId, bool isFolder, string[] folderIds)
        {
            // Null becomes an empty list, and empty ids and repeats are dropped, so {"a", "", "a",
            // "b"} becomes {"a", "b"} and no folder gets two links.
            string[] wanted = (folderIds ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToArray();
            // The links are loaded once, so the removal and the addition below compare against the
            // same snapshot.
            List<FolderContent> existing = context.FolderContents.Where(a => a.ContentId == contentId).ToList();
            // Links to folders that are not wanted are removed; with an empty wanted list, every
            // link of the item goes.
            context.FolderContents.RemoveRange(existing.Where(a => !wanted.Contains(a.FolderId)));
            // Only wanted folders without a link get a new one; an existing link keeps its
            // IsFolder value.
            foreach (string folderId in wanted.Where(f => !existing.Any(a => a.FolderId == f)))
            {
                context.FolderContents.Add(new FolderContent() { FolderId = folderId, ContentId = contentId, IsFolder = isFolder });
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Overload for files: new links get IsFolder false.
        /// </summary>
        public static void SetAsFolderContent(ApplicationDbContext context, string contentId, string[] folderIds)
        {
            SetAsFolderContent(context, contentId, false, folderIds);
        }

        /// <summary>
        /// Removes a model with its folder links, tags, renderer recommendations, metadata and data
        /// directory. Its experiences go when deleteExperiences is set, its output files when
        /// deleteOutputFiles is set; removedFiles lists the files deleted from disk.
        /// </summary>
        public static bool DeleteModel(ApplicationDbContext context, string userId, string modelId, bool deleteExperiences, bool deleteOutputFiles, out List<string> removedFiles)
        {
            removedFiles = new List<string>();

            // If no model has this id, nothing is logged, but the cleanup of links below still
            // runs.
            foreach (ModelFile model in context.ModelFiles.Where(a => a.Id == modelId).ToArray())
            {
                AddUsageLogEntry("Model", "Delete", true, 1, userId, string.Format("Model Id={0} Name={1}", model.Id, model.Name));
                context.ModelFiles.Remove(model);
            }

            // Experience ids are read before their ModelExperiences links are removed, since the
            // model can no longer find them afterwards.
            string[] experienceIds = context.ModelExperiences.Where(a => a.ModelId == modelId).Select(a => a.ExperienceId).ToArray();
            context.ModelExperiences.RemoveRange(context.ModelExperiences.Where(a => a.ModelId == modelId));
            context.FolderContents.RemoveRange(context.FolderContents.Where(a => a.ContentId == modelId));
            context.ModelTags.RemoveRange(context.ModelTags.Where(a => a.ModelId == modelId));
            context.ModelRendererRecommendations.RemoveRange(context.ModelRendererRecommendations.Where(a => a.ModelId == modelId));
            context.ModelMetadata.RemoveRange(context.ModelMetadata.Where(a => a.ModelId == modelId));
            context.ModelNonProcFiles.RemoveRange(context.ModelNonProcFiles.Where(a => a.ModelId == modelId));
            context.ModelSliceOutputs.RemoveRange(context.ModelSliceOutputs.Where(a => a.ModelId == modelId));
            // This save commits the model row and its links before any experience is deleted.
            context.SaveChanges();

            if (deleteExperiences)
            {
                foreach (string expId in experienceIds)
                {
                    DeleteExperience(context, userId, expId, deleteOutputFiles);
                }
            }

            // These are read even when outputs are kept, because the ModelOutput links are removed
            // in either case.
            ModelOutput[] modelOutputs = context.ModelOutputFiles.Where(a => a.ModelId == modelId).ToArray();
            if (deleteOutputFiles)
            {
                foreach (ModelOutput mo in modelOutputs)
                {
                    foreach (OutputFile o in context.OutputFiles.Where(a => a.Id == mo.OutputId).ToArray())
                    {
                        // A null path or a missing file skips the disk delete, but the OutputFile
                        // row is still removed.
                        if (o.Filepath != null && File.Exists(o.Filepath))
                        {
                            // Only an IOException is caught. It is logged as DeleteFail, and the
                            // file stays out of removedFiles.
                            try
                            {
                                File.Delete(o.Filepath);
                                removedFiles.Add(o.Filepath);
                                AddUsageLogEntry("Output", "Delete", true, 1, userId, string.Format("Output Id={0} Name={1}", o.Id, o.Name));
                            }
                            catch (IOException)
                            {
                                AddUsageLogEntry("Output", "DeleteFail", true, 1, userId, string.Format("Output Id={0} Name={1}", o.Id, o.Name));
                            }
                        }
                        context.OutputFiles.Remove(o);
                    }
                }
            }
            // The links go whether or not the output files were deleted.
            context.ModelOutputFiles.RemoveRange(modelOutputs);
            context.SaveChanges();

            // With DataDir unset, the path is the relative VRData\<modelId>.
            string modelDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"] ?? "", "VRData", modelId);
            // The empty-id check matters: an empty modelId would make the path name the whole
            // VRData folder.
            if (!string.IsNullOrEmpty(modelId) && Directory.Exists(modelDir))
            {
                // Files are listed before the recursive delete, since they cannot be listed after
                // it.
                removedFiles.AddRange(Directory.GetFiles(modelDir, "*", SearchOption.AllDirectories));
                Directory.Delete(modelDir, true);
            }
            // Whenever the method returns, the result is true.
            return true;
        }

        /// <summary>
        /// Keeps each item in one folder only: of several links, the first one made stays.
        /// </summary>
        public static void EnsureContentIsNotInMultipleFolders(ApplicationDbContext context)
        {
            // These are the content ids that appear in more than one FolderContent row.
            var duplicates = context.FolderContents.GroupBy(a => a.ContentId).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
            foreach (string contentId in duplicates)
            {
                // Ordering by Id keeps the link with the lowest Id: rows with Ids 3, 7 and 9 keep
                // 3 and remove 7 and 9.
                var links = context.FolderContents.Where(a => a.ContentId == contentId).OrderBy(a => a.Id).ToArray();
                context.FolderContents.RemoveRange(links.Skip(1));
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Removes links into folders that no longer exist, and links to subfolders that no longer
        /// exist.
        /// </summary>
        public static void RemoveBadFolderContent(ApplicationDbContext context)
        {
            // A link is bad when its FolderId names no Folder, or when it is a folder link whose
            // ContentId names no Folder. File links are never checked against their content.
            var bad = context.FolderContents.Where(fc => !context.Folders.Any(f => f.Id == fc.FolderId)
                || (fc.IsFolder && !context.Folders.Any(f => f.Id == fc.ContentId))).ToArray();
            context.FolderContents.RemoveRange(bad);
            context.SaveChanges();
        }
    }
}
