/*
 * Deletes, re-keys and creates records through an Entity Framework context, together with the
 * matching data directories under the configured DataDir. DeleteExperience and DeleteFolder remove
 * rows in stages and call SaveChanges after each group, so rows deleted in earlier stages stay
 * deleted if a later stage throws. DeleteFolder opens its own context, hands model contents to
 * DeleteModel and calls itself for subfolders. TransferModelToNewGuid copies the rows keyed by one
 * model id onto a new id, moves the experience and output links, rewrites the conversion log
 * option strings and copies the model's VRData directory with CopyAll. The remaining helpers
 * create a user's folder, a project folder whose Owner is null, or a subfolder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.OrganizationalTag;
using DraroTra.Models;
using static DraroTra.Logic.UsageLogHelper;

using System.Web.Http;
using System.Data;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Removes everything tied to expId through the caller's context: model links, experience
        /// rows, renderer recommendations, output links (and optionally output files), the data
        /// directory and layout component counts. It returns true whenever it finishes; exceptions
        /// propagate instead.
        /// </summary>
        public static bool DeleteExperience(ApplicationDbContext context, string userId, string expId, bool deleteOutputFiles)
        {
            // If the DataDir app setting is missing, Path.Combine throws ArgumentNullException
            // before anything is removed.
            var dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "ExperienceData");

            // Delete all model-experience links
            ModelExperience[] experienceModels = context.ModelExperiences.Where(a => a.ExperienceId == expId).ToArray();
            // RemoveRange only marks the rows; they are written by the SaveChanges call after the
            // recommendations are marked.
            context.ModelExperiences.RemoveRange(experienceModels);

            // Delete experience 
            // and related entries
            ExperienceFile[] expFiles = context.ExperienceFiles.Where(a => a.Id == expId).ToArray();
            foreach (var expFile in expFiles)
            {
                string stringDescription = string.Format("Experience Id={0} Name={1}", expFile.Id, expFile.Name);
                AddUsageLogEntry("Experience", "Delete", true, 1, userId, stringDescription);
            }

            context.ExperienceFiles.RemoveRange(expFiles);
            expFiles = null;

            //
            // Delete recommended components for the experience
            ExperienceRendererRecommendation[] expRendRecs = context.ExperienceRendererRecommendations.Where(a => a.ExperienceId == expId).ToArray();
            context.ExperienceRendererRecommendations.RemoveRange(expRendRecs);
            expRendRecs = null;

            // save changes
            context.SaveChanges();

            //
            // Delete all output files generated for the experience
            ExperienceOutput[] experienceOuput = context.ExperienceOutputFiles.Where(a => a.ExperienceId == expId).ToArray();
            // With no output links for this experience, this whole block and its SaveChanges calls
            // are skipped.
            if (experienceOuput.Length > 0)
            {
                // When deleteOutputFiles is false, the OutputFile rows and their files on disk
                // remain, and only the ExperienceOutput link rows are removed below.
                if (deleteOutputFiles)
                {
                    // conditional on specific flag passed in
                    foreach (ExperienceOutput eo in experienceOuput)
                    {
                        // delete the actual file
                        OutputFile[] outFile = context.OutputFiles.Where(a => a.Id == eo.OutputId).ToArray();
                        if (outFile.Length > 0)
                        {
                            foreach (OutputFile o in outFile)
                            {
                                // A file that is already gone is skipped without a log entry, but
                                // its OutputFile row is still removed below.
                                if (File.Exists(o.Filepath))
                                {
                                    // Only IOException is caught and logged as DeleteFail, after
                                    // which the row is still removed. Any other exception
                                    // propagates, and the changes saved by earlier SaveChanges
                                    // calls stay committed.
                                    try
                                    {
                                        File.Delete(o.Filepath);
                                        string outputstringDescription = string.Format("Output Id={0} Name={1}", o.Id, o.Name);
                                        AddUsageLogEntry("Output", "Delete", true, 1, userId, outputstringDescription);
                                    }
                                    catch (IOException)
                                    {
                                        string outputstringDescription = string.Format("Output Id={0} Name={1}", o.Id, o.Name);
                                        AddUsageLogEntry("Output", "DeleteFail", true, 1, userId, outputstringDescription);
                                    }
                                }
                            }
                            // delete all items matching
                            context.OutputFiles.RemoveRange(outFile);
                            outFile = null;

                            // save changes
                            context.SaveChanges();
                        }
                    }
                }


                // delete the entry (regardless of if the file exists)
                context.ExperienceOutputFiles.RemoveRange(experienceOuput);
                experienceOuput = null;

                // save changes
                context.SaveChanges();
            }

            // delete the directory if it exists
            string expDeleteDirectory = Path.Combine(dataDir, expId);
            // The recursive flag removes the directory together with all files and subdirectories
            // under it.
            if (Directory.Exists(expDeleteDirectory))
            {
                Directory.Delete(expDeleteDirectory, true);
            }

            // Layout counts are matched on LayoutExperienceId and cleared only after the directory
            // is gone. The final SaveChanges commits them.
            var layoutComponentCounts = context.LayoutExperienceComponentCounts.Where(a => a.LayoutExperienceId == expId).ToArray();
            context.LayoutExperienceComponentCounts.RemoveRange(layoutComponentCounts);
            layoutComponentCounts = null;

            var layoutSliceComponentCounts = context.LayoutExperienceSliceComponentCounts.Where(a => a.LayoutExperienceId == expId).ToArray();
            context.LayoutExperienceSliceComponentCounts.RemoveRange(layoutSliceComponentCounts);
            layoutSliceComponentCounts = null;

            context.SaveChanges();
            return true;
        }

        //
        // Delete a folder by ID
        public static bool DeleteFolder(string userId, string folderId, bool deleteContents)
        {
            bool result = false;

            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {

                //
                // delete folder
                Folder existingFolder = dbContext.Folders.Where(a => a.Id == folderId).FirstOrDefault();
                // A missing folder does not stop the method: links and permissions recorded for
                // folderId are still removed, and the method still returns true.
                if (existingFolder != null)
                {
                    dbContext.Folders.Remove(existingFolder);

                    // save changes
                    dbContext.SaveChanges();
                }


                //
                // Delete folder content connections
                FolderContent[] deletedFolderContents = dbContext.FolderContents.Where(a => a.FolderId == folderId).ToArray();
                if (deleteContents)
                {
                    //
                    // Delete contents of folder (e.g., models, or subfolders)
                    foreach (FolderContent fc in deletedFolderContents)
                    {
                        // if it's a file, delete it
                        if (fc.IsFolder == false)
                        {
                            // Only content ids that match a ModelFiles row reach DeleteModel,
                            // which runs on this method's context. Any other non-folder content
                            // loses only its link when the links are removed below.
                            foreach (string contentId in dbContext.ModelFiles.Where(a => a.Id == fc.ContentId).Select(a => a.Id).ToArray())
                            {
                                List<string> FailDeleteModals = new List<string>();
                                DeleteModel(dbContext, userId, contentId, false, true, out FailDeleteModals);
                            }
                        }
                        else // if it's a subfolder, recurse
                        {
                            // Passing true deletes the whole subtree. The subfolder's own row,
                            // links and permissions are removed and saved by that call before this
                            // level removes the link to it.
                            DeleteFolder(userId, fc.ContentId, true);
                        }
                    }
                }
                // The links are removed even when deleteContents is false. In that case the models
                // and subfolders survive but are no longer listed under this folder.
                dbContext.FolderContents.RemoveRange(deletedFolderContents);

                // save changes
                dbContext.SaveChanges();


                //
                // Delete per-user permissions
                FolderUserPermission[] folderUserPermissions = dbContext.FolderUserPermissions.Where(a => a.FolderId == folderId).ToArray();
                dbContext.FolderUserPermissions.RemoveRange(folderUserPermissions);

                // save changes
                dbContext.SaveChanges();


                //
                // Delete per-visibility permissions
                FolderVisibilityPermission[] folderVisibilityPermissions = dbContext.FolderVisibilityPermissions.Where(a => a.FolderId == folderId).ToArray();
                dbContext.FolderVisibilityPermissions.RemoveRange(folderVisibilityPermissions);

                // save changes
                dbContext.SaveChanges();

                // Reached only after every stage has been saved. Failures surface as exceptions
                // rather than a false result.
                result = true;
            }

            return result;
        }

        //
        // Transfer reference for model to new GUID
        public static bool TransferModelToNewGuid(ApplicationDbContext context, string modelId, string newModelId, string updatedModelName)
        {
            bool result = true;

            //
            // Transfer Model File reference
            foreach (ModelFile model in context.ModelFiles.Where(a => a.Id == modelId).ToArray())
            {
                // A copy is added only while no row exists yet for newModelId, so a repeated call
                // does not add a second ModelFile for the same new id.
                ModelFile existingModelFile = context.ModelFiles.Where(a => a.Id == newModelId).FirstOrDefault();
                if (existingModelFile == null)
                {
                    existingModelFile = new ModelFile();
                    existingModelFile.Id = newModelId;
                    existingModelFile.CreatedDate = model.CreatedDate;
                    existingModelFile.ModifiedDate = model.ModifiedDate;
                    existingModelFile.FileSize = model.FileSize;
                    existingModelFile.Name = model.Name;
                    // A blank or whitespace updatedModelName keeps the source name.
                    if (!String.IsNullOrWhiteSpace(updatedModelName))
                    {
                        existingModelFile.Name = updatedModelName;
                    }
                    context.ModelFiles.Add(existingModelFile);
                    // Each copy is saved at once, because the existence check queries the database
                    // and would not see an entity that is added but not yet saved.
                    context.SaveChanges();
                }
            }

            //
            // Transfer Folder content relationship
            foreach (FolderContent folderContent in context.FolderContents.Where(a => a.ContentId == modelId).ToArray())
            {
                // The folder link for the new id reuses the source folder, so the new model
                // appears in the same folder as the old one.
                FolderContent existingFolderContent = context.FolderContents.Where(a => a.ContentId == newModelId).FirstOrDefault();
                if (existingFolderContent == null)
                {
                    existingFolderContent = new FolderContent();
                    existingFolderContent.ContentId = newModelId;
                    existingFolderContent.FolderId = folderContent.FolderId;
                    context.FolderContents.Add(existingFolderContent);
                    context.SaveChanges();
                }
            }

            //
            // Transfer experience-model reference
            foreach (ModelExperience expModel in context.ModelExperiences.Where(a => a.ModelId == modelId))
            {
                expModel.ModelId = newModelId;
            }

            //
            // Transfer output-model reference
            foreach (ModelOutput modelOutput in context.ModelOutputFiles.Where(a => a.ModelId == modelId))
            {
                modelOutput.ModelId = newModelId;
            }

            context.SaveChanges();

            //
            // Transfer model renderer recommendations
            foreach (ModelRendererRecommendation recom in context.ModelRendererRecommendations.Where(a => a.ModelId == modelId).ToArray())
            {
                ModelRendererRecommendation exiRecom = context.ModelRendererRecommendations.Where(a => a.ModelId == newModelId).FirstOrDefault();
                if (exiRecom == null)
                {
                    exiRecom = new ModelRendererRecommendation();
                    exiRecom.ModelId = newModelId;
                    exiRecom.RendererRecommendationId = recom.RendererRecommendationId;
                    context.ModelRendererRecommendations.Add(exiRecom);
                    context.SaveChanges();
                }
            }

            //
            // Transfer organizational tags
            foreach (ModelTag modelOrgTag in context.ModelTags.Where(a => a.ModelId == modelId).ToArray())
            {
                ModelTag exitingModelTag = context.ModelTags.Where(a => a.ModelId == newModelId).FirstOrDefault();
                if (exitingModelTag == null)
                {
                    exitingModelTag = new ModelTag();
                    // The tag gets a fresh GUID as its own Id, while the source's TagValueId is
                    // reused so the new model carries the same tag value.
                    exitingModelTag.Id = Guid.NewGuid().ToString();
                    exitingModelTag.ModelId = newModelId;
                    exitingModelTag.TagValueId = modelOrgTag.TagValueId;
                    context.ModelTags.Add(exitingModelTag);
                    context.SaveChanges();
                }
            }

            //
            // Transfer model metadata
            foreach (ModelMetadataEntries modelMeta in context.ModelMetadata.Where(a => a.ModelId == modelId).ToArray())
            {
                ModelMetadataEntries meta = context.ModelMetadata.Where(a => a.ModelId == newModelId).FirstOrDefault();
                if (meta == null)
                {
                    meta = new ModelMetadataEntries();
                    meta.ModelId = newModelId;
                    meta.Part = modelMeta.Part;
                    meta.PartInstance = modelMeta.PartInstance;
                    meta.Category = modelMeta.Category;
                    meta.Name = modelMeta.Name;
                    meta.Value = modelMeta.Value;
                    meta.Type = modelMeta.Type;
                    context.ModelMetadata.Add(meta);
                    context.SaveChanges();
                }
            }

            //
            // Transfer conversion log entries
            // these are stored as-is but need to update the output arguments / TPM log
            foreach (FileConversionLog conversion in context.ConversionLogs.Where(a => a.OutputFileId == modelId).ToArray())
            {
                string tpmoptions = conversion.TpmOptionString;
                string userSuppliedOtions = conversion.UserSuppliedOptions;

                // replace the "OutputId X" value with the new GUID
                Regex outputIdRegex = new Regex(@"(.*)\s+OutputId\s+([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+(.*)");
                Match outputIdMatch = outputIdRegex.Match(conversion.TpmOptionString);
                if (outputIdMatch.Success)
                {
                    // The whitespace around the token collapses to a single space on each side in
                    // the rebuilt string.
                    tpmoptions = String.Format("{0} OutputId {1} {2}", outputIdMatch.Groups[1], newModelId, outputIdMatch.Groups[3]);
                }

                // optional update of model name
                if (!String.IsNullOrWhiteSpace(updatedModelName))
                {

                    // Matches a double-quoted value after "ModelName" that has whitespace on both
                    // sides, so an argument at the very end of the string is not rewritten. The
                    // value itself cannot contain a double quote.
                    Regex modelNameArg = new Regex(@"(.*)\s+ModelName\s+""([^""]*)""\s+(.*)");

                    // simple string for users orignal request
                    Match modelNameMatch = modelNameArg.Match(userSuppliedOtions);
                    // The user's original option string is rewritten only when it contains such an
                    // argument; otherwise it is copied unchanged.
                    if (modelNameMatch.Success)
                    {
                        userSuppliedOtions = String.Format("{0} ModelName \"{1}\" {2}", modelNameMatch.Groups[1], updatedModelName, modelNameMatch.Groups[3]);
                    }

                    // same for the TPM option string
                    Match tpmoptionsMatch = modelNameArg.Match(tpmoptions);
                    if (tpmoptionsMatch.Success)
                    {
                        tpmoptions = String.Format("{0} ModelName \"{1}\" {2}", tpmoptionsMatch.Groups[1], updatedModelName, tpmoptionsMatch.Groups[3]);
                    }
                }

                // look for existing conversion
                FileConversionLog exCon = context.ConversionLogs.Where(a => a.OutputFileId == newModelId).FirstOrDefault();
                // A log entry that already exists for the new id keeps its own job data, and only
                // its two option strings are replaced. The ?? fallback takes effect only when the
                // rewritten locals are null, which happens only when the source values were null.
                if (exCon == null)
                {
                    // add new converison
                    exCon = new FileConversionLog();
                    exCon.InputFileId = conversion.InputFileId;
                    exCon.OutputFileId = newModelId;
                    exCon.TpmSubmitDateTime = conversion.TpmSubmitDateTime;
                    exCon.TpmJobId = conversion.TpmJobId;
                    exCon.TpmCompletedDateTime = conversion.TpmCompletedDateTime;
                    exCon.TpmStatus = conversion.TpmStatus;
                    exCon.TpmError = conversion.TpmError;
                    exCon.TpmProcess = conversion.TpmProcess;
                    exCon.TpmOptionString = tpmoptions;
                    exCon.UserSuppliedOptions = userSuppliedOtions;
                    exCon.ServerOptions = conversion.ServerOptions;
                    context.ConversionLogs.Add(exCon);
                }
                else
                {
                    // update existing link (this is mostly redundant, but if the name specified in a previous operation, don't lose it)
                    exCon.TpmOptionString = tpmoptions ?? conversion.TpmOptionString;
                    exCon.UserSuppliedOptions = userSuppliedOtions ?? conversion.UserSuppliedOptions;
                }
                context.SaveChanges();
            }


            //
            // Copy original model to the new model ID
            string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "VRData");
            string srcDir = Path.Combine(dataDir, modelId);
            string dspDir = Path.Combine(dataDir, newModelId);

            // A model without a data directory is transferred without any file copy.
            if (Directory.Exists(srcDir))
            {
                // Copy directory
                var sourceDirectory = new DirectoryInfo(srcDir);
                var targetDirectory = new DirectoryInfo(dspDir);
                CopyAll(sourceDirectory, targetDirectory);
            }

            return result;
        }

        //
        // Given two DirectoryInfo objects (for the source directory and the destination
        // directory), this method will copy all files and subdirectories from the source 
        // directory to the destination directory.
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // CreateDirectory does nothing when the target already exists, which lets the
            // recursion write into directories made by CreateSubdirectory.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                // The overwrite flag replaces any file that already exists in the target with the
                // source copy.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the existing directory when one with that name is
                // already present, so copying into a partly filled target works.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        //
        // Ensure the user has an existing user folder where their files are dumped in
        public static void EnsureFolderForUser(ApplicationDbContext context, string userId)
        {
            // if the user folder doesn't exist, create it
            bool createUserFolder = !(context.Folders.Any(f => f.Owner == userId));
            if (createUserFolder)
            {
                //
                // Get the user's name
                string UserName = context.Users.Where(u => u.Id == userId).Select(a => a.UserName).FirstOrDefault();

                Folder newFolder = new Folder();
                newFolder.Id = Guid.NewGuid().ToString();
                newFolder.Name = UserName;
                newFolder.Description = "User's personal content";
                newFolder.Owner = userId;
                context.Folders.Add(newFolder);

                // save changes
                context.SaveChanges();
            }
        }

        //
        // Create a folder for a project
        public static string CreateFolderForProject(string projectName, string projectDesc)
        {
            string result = null;

            //
            // Do not put this in common folder
            if (String.Compare(projectName, "Common") == 0 || String.IsNullOrWhiteSpace(projectName))
            {
                return null;
            }

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                //
                // See if this project already exists
                Folder existingFolder = context.Folders.Where(a => a.Owner == null && a.Name == projectName).FirstOrDefault();
                if (existingFolder == null)
                {
                    Folder newFolder = new Folder();
                    newFolder.Id = Guid.NewGuid().ToString();
                    newFolder.Name = projectName;
                    newFolder.Description = projectDesc;
                    newFolder.Owner = null;
                    context.Folders.Add(newFolder);

                    // save changes
                    context.SaveChanges();
                    result = newFolder.Id;
                }
            }

            return result;
        }

        //
        // Create a subfolder under a parent folder
        public static string CreateSubfolder(string parentFolderId, string folderName, string folderDesc)
        {
            // Opens a context just for this call and disposes it once the context-taking overload
            // returns its result.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                return CreateSubfolder(context, parentFolderId, folderName, folderDesc);
            }
        }
    }
}
