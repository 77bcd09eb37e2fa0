/*
 * Finds the stored files behind an id and decides whether a user may open a model. The access
 * helpers combine ASP.NET Identity roles with folder ownership and the permission level from
 * FolderHelper. Each file lookup first converts the id with ShowGuidInDFormat. It then reads a
 * file path from a database record, or looks inside a folder named after the id under the DataDir
 * app setting. Some lookups try the record first and fall back to the folder. Every lookup returns
 * a FileInfo, or null when nothing usable is found.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Configuration;

using System.Data.Entity;
using System.Data.Entity.Validation;

using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Models;

namespace DraroTra.Logic
{
    public partial class VRData
    {

        /// <summary>
        /// Is the user denoted by user in the role Role.
        /// </summary>
        public bool IsUserInRole(ApplicationDbContext context, string user, string role)
        {
            // Stays false without asking for roles when no user has this Id, so an unknown id
            // reads as "not in role".
            bool ret = false;

            // A new manager is built over the given context on every call, so nothing is cached
            // between calls.
            var UserManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));

            if (UserManager.Users.Any(a => a.Id == user))
            {
                ret = UserManager.IsInRole(user, role);
            }


            return ret;
        }

        public string GetCommonFolderId(ApplicationDbContext context)
        {
            // The Common folder is found by name alone. This returns null when no such folder
            // exists, and whichever row the query yields first if there are several.
            return context.Folders.Where(a => a.Name == "Common").Select(a => a.Id).FirstOrDefault();
        }

        /// <summary>
        /// Get the ids of all folders that the specified userId can view
        /// </summary>
        public string[] GetFolderIdsUserCanAccess(ApplicationDbContext context, string userId)
        {
            // build the list of folders
            string[] folderIds = new string[] { };
            // Anonymous callers see only the Common folder. If that folder is missing, the array
            // holds one null entry rather than being empty.
            if (userId == null)
            {
                folderIds = new string[] { this.GetCommonFolderId(context) };
            }
            else
            {
                // One query returns the user's own folders together with Common, and each matching
                // folder appears once.
                folderIds = context.Folders.Where(f => f.Owner == userId || f.Name == "Common").Select(f => f.Id).ToArray();
            }
            return folderIds;
        }

        public bool DoesUserHaveAccessToModel(ApplicationDbContext context, string userId, string modelId)
        {
            bool userHasAccess = false;
            // Admins are let through before any folder lookup. A null userId skips this branch and
            // is judged by the folder rules below.
            if (userId != null && this.IsUserInRole(context, userId, "Admin"))
            {
                userHasAccess = true;
            }
            else
            {
                var folder = this.GetModelFolder(context, modelId);
                if (folder != null)
                {
                    // Both enum values are cast to int, so levels are compared by their numeric
                    // order; any level at or above Read grants access.
                    userHasAccess = (int)FolderHelper.GetFolderUserPermission(context, folder.Id, userId, false) >= (int)FolderHelper.FolderPermissionLevel.Read;
                }
                else
                {
                    // A model with no folder can be read only by Admin or SubAdmin users.
                    userHasAccess = this.IsUserInRole(context, userId, "Admin") ||
                                        this.IsUserInRole(context, userId, "SubAdmin");
                }

            }

            return userHasAccess;
        }


        public FileInfo GetCadFileBinary(string id)
        {
            FileInfo file = null;
            // The converted id, not the raw one, names the folder searched below.
            id = this.ShowGuidInDFormat(id);
            // DataDir is the root of every folder-based lookup in this class.
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = System.IO.Path.Combine(System.IO.Path.Combine(csvPath, "VRData"), id);
            if (Directory.Exists(directory))
            {
                // Only .bin files count. When there are several, the first one listed is returned.
                var files = Directory.GetFiles(directory, "*.bin");
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo GetCadFileThumbnail(string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "VRData"), id);
            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory, "*.png");
                int fileCount = files.Count();

                if (fileCount > 0)
                {
                    string filepath = files[0];
                    // With several PNGs the largest file wins. For example, sizes 10, 40 and 25
                    // bytes pick index 1. Ties keep the earlier file because the comparison is
                    // strict.
                    if (fileCount > 1)
                    {
                        // pick the one with the largest filesize
                        int largestFileIndex = 0;
                        // Starting at 0 means that when every PNG is empty, index 0 is kept.
                        long largestFilesize = 0;

                        for (int i = 0; i < fileCount; i++)
                        {
                            FileInfo fileTemp = new FileInfo(files[i]);
                            var len = fileTemp.Length;
                            if (len > largestFilesize)
                            {
                                largestFilesize = len;
                                largestFileIndex = i;
                            }
                        }
                        filepath = files[largestFileIndex];
                    }

                    file = new FileInfo(filepath);
                }
            }
            return file;
        }

        public FileInfo GetExperienceFile(string id)
        {
            id = this.ShowGuidInDFormat(id);
            FileInfo file = null;
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "ExperienceData"), id);
            if (Directory.Exists(directory))
            {
                // Only .exp files count; the first one listed is returned.
                var files = Directory.GetFiles(directory, "*.exp");
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo GetOutputFile(ApplicationDbContext context, string modelId, string type)
        {
            // files have different names in the Conversion Data space so we have to query for them
            var modelOutputIds = context.ModelOutputFiles.Where(mo => mo.ModelId == modelId).Select(mo => mo.OutputId);
            FileInfo file = null;

            // For each output id linked to the model, this keeps the output files with that id and
            // the requested Type. No order is imposed, so FirstOrDefault takes whichever match
            // comes first.
            var matches = modelOutputIds.SelectMany(oid => context.OutputFiles.Where(of => of.Id == oid && of.Type == type), (oid, of) => of);
            var outputFile = matches.FirstOrDefault();
            // Returns null when the model has no output of this type, or when the record has no
            // path.
            if (outputFile == null || outputFile.Filepath == null) return null;

            file = new FileInfo(outputFile.Filepath);
            // A recorded path whose file no longer exists gives null, not a FileInfo for a missing
            // file.
            if (!file.Exists) return null;

            return file;
        }


        public FileInfo GetExternalSceneFile(string id)
        {
            id = this.ShowGuidInDFormat(id);
            FileInfo file = null;
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "ExternalSceneData"), id);
            if (Directory.Exists(directory))
            {
                // Any extension is accepted here, and the first file listed is returned.
                var files = Directory.GetFiles(directory);
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo GetNonProcFile(ApplicationDbContext context, string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);
            // if we created it in the new db, then grab the filepath from there - otherwise use the old path

            var fileMatch = context.NonProcFiles.Where(npf => npf.Id == id).Select(npf => npf).FirstOrDefault();
            // The record's path is used only when the file exists on disk. Otherwise control falls
            // through to the NonProc folder search.
            if (fileMatch != null && fileMatch.Filepath != null)
            {
                string tempFilePath = fileMatch.Filepath;
                if (System.IO.File.Exists(tempFilePath))
                {
                    file = new FileInfo(tempFilePath);
                    return file;
                }
            }
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "NonProc"), id);
            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory);
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo GetScanDataFile(ApplicationDbContext context, string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);
            // if we created it in the new db, then grab the filepath from there - otherwise use the old path

            var fileMatch = context.ScanDataFiles.Where(npf => npf.Id == id).Select(npf => npf).FirstOrDefault();
            // Same order as the NonProc lookup: use the record's path if the file exists, else
            // search the ScanData folder named after the id.
            if (fileMatch != null && fileMatch.Filepath != null)
            {
                string tempFilePath = fileMatch.Filepath;
                if (System.IO.File.Exists(tempFilePath))
                {
                    file = new FileInfo(tempFilePath);
                    return file;
                }
            }
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "ScanData"), id);
            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory);
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo GetAdvProcSettingFile(ApplicationDbContext context, string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);
            // if we created it in the new db, then grab the filepath from there - otherwise use the old path

            var fileMatch = context.AdvProcSettingFiles.Where(npf => npf.Id == id).Select(npf => npf).FirstOrDefault();
            // Same order again: the record's path first, then the AdvProcSetting folder named
            // after the id.
            if (fileMatch != null && fileMatch.Filepath != null)
            {
                string tempFilePath = fileMatch.Filepath;
                if (System.IO.File.Exists(tempFilePath))
                {
                    file = new FileInfo(tempFilePath);
                    return file;
                }
            }
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "AdvProcSetting"), id);
            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory);
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        /// <summary>
        /// The context argument is never read; the template is found on disk only.
        /// </summary>
        public FileInfo GetTemplateFile(ApplicationDbContext context, string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);

            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string templateDir = Path.Combine(Path.Combine(csvPath, "MultiUserSessionData"), "Templates");
            string directory = Path.Combine(templateDir, id);

            // Both the Templates folder and the id's folder under it must exist, or null is
            // returned.
            if (Directory.Exists(templateDir) && Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory);
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }

            return file;
        }

        public FileInfo GetGuideFile(string id)
        {
            FileInfo file = null;
            id = this.ShowGuidInDFormat(id);
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(csvPath, "GuideData"), id);
            if (Directory.Exists(directory))
            {
                // Extensions are lowercased before matching, so "A.ZIP" counts. Files with other
                // extensions are ignored even if they come first.
                string[] wantedExtensions = { ".exp", ".zip", ".guide" };
                string[] files = Directory.EnumerateFiles(directory)
                                    .Where(a => wantedExtensions.Contains(Path.GetExtension(a).ToLower()))
                                    .ToArray();
                if (files.Count() > 0)
                {
                    file = new FileInfo(files[0]);
                }
            }
            return file;
        }

        public FileInfo Get360ViewerFile(string id)
        {
            FileInfo file = null;
            // Here the id is converted through a new VRData built with UTF-8, not through this
            // instance.
            VRData idConverter = new VRData(Encoding.UTF8);
            id = idConverter.ShowGuidInDFormat(id);
            string csvPath = ConfigurationManager.AppSettings["DataDir"];
            string directory = Path.Combine(Path.Combine(Path.Combine(csvPath, "360ViewerData"), "Packages"), id);
            if (Directory.Exists(directory))
            {
                // Only a file named exactly 360ViewerPackage.zip is returned; any other files in
                // the folder are ignored.
                string zipFilepath = System.IO.Path.Combine(directory, "360ViewerPackage.zip");
                if (File.Exists(zipFilepath))
                {
                    file = new FileInfo(zipFilepath);
                }
            }
            return file;
        }

    }
}
