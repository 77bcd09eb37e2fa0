/*
 * Answers questions about a folder tree stored as Folders plus FolderContents link rows, where
 * each row ties a parent FolderId to a ContentId and IsFolder marks child folders. A folder's kind
 * is read from its Owner and Name, and its parent from the link rows. GetFolderAntecedents walks
 * upward by calling GetParentFolder repeatedly, and every method queries through the caller's
 * context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        public static bool IsCommonFolder(ApplicationDbContext context, string folderId)
        {
            // A folder counts as common by its name alone, whatever its owner.
            return context.Folders.Where(f => f.Id == folderId && f.Name == "Common").Any();
        }

        public static bool IsCurrentUserFolder(ApplicationDbContext context, string folderId, string userId)
        {
            return context.Folders.Where(f => f.Id == folderId && f.Owner == userId).Any();
        }

        public static bool IsUserFolder(ApplicationDbContext context, string folderId)
        {
            return context.Folders.Where(f => f.Id == folderId && f.Owner != null).Any();
        }

        public static bool IsProjectFolder(ApplicationDbContext context, string folderId)
        {
            // Project folders are the ownerless ones other than the folder named Common, so folder
            // kinds split on Owner and Name.
            return context.Folders.Where(f => f.Id == folderId && f.Owner == null && f.Name != "Common").Any();
        }

        public static bool IsSubFolder(ApplicationDbContext context, string folderId)
        {
            // A folder is a subfolder when some link row lists it as folder content; a root folder
            // has no such row.
            return context.Folders.Where(f => f.Id == folderId && context.FolderContents.Any(a => a.ContentId == f.Id && a.IsFolder)).Any();
        }

        public static Folder GetParentFolder(ApplicationDbContext context, string folderId)
        {
            // Returns null for a root folder; if several rows list the folder as content,
            // FirstOrDefault picks one with no set order.
            var parentFolder = context.FolderContents.Where(a => a.ContentId == folderId && a.IsFolder).SelectMany(fc => context.Folders.Where(a => a.Id == fc.FolderId), (fc, f) => f).FirstOrDefault();

            return parentFolder;
        }

        public static List<Folder> GetFolderAntecedents(ApplicationDbContext context, string folderId)
        {
            var antecedents = new List<Folder>();

            var moreAntecedents = true;

            var thisFolderId = folderId;
            Folder parentFolder = null;
            while (moreAntecedents)
            {
                parentFolder = FolderHelper.GetParentFolder(context, thisFolderId);

                if (parentFolder == null)
                {
                    moreAntecedents = false;
                    continue;
                }

                // Inserting at the front keeps the result root first: for C inside B inside A, the
                // walk finds B then A and returns [A, B], without the folder itself.
                antecedents.Insert(0, parentFolder);
                thisFolderId = parentFolder.Id;

                // Past 99 ancestors, repeated ids show a cycle in the links and the walk stops; if
                // there are no repeats it keeps going.
                if (antecedents.Count > 99)
                {
                    var countDistinct = antecedents.Select(a => a.Id).Distinct().Count();
                    var countTotal = antecedents.Select(a => a.Id).Count();

                    if (countDistinct != countTotal)
                    {
                        moreAntecedents = false;
                    }
                }
            }

            return antecedents;
        }

        public static List<Folder> GetChildFolders(ApplicationDbContext context, string folderId)
        {
            var folders = context.FolderContents.Where(a => a.FolderId == folderId && a.IsFolder)
                            .SelectMany(fc => context.Folders.Where(a => a.Id == fc.ContentId), (fc, f) => f).ToList();
            return folders;

        }

        public static int GetModelCountForFolder(ApplicationDbContext context, string folderId)
        {
            // Content ids come from every link row of the folder, but only ids matching a
            // ModelFiles row are counted, so child folders drop out.
            var modelIds = context.FolderContents.Where(a => a.FolderId == folderId).Select(a => a.ContentId);

            var modelCount = 
                modelIds.SelectMany(fcid => context.ModelFiles.Where(a => a.Id == fcid).Select(a => a.Id)).Count();

            return modelCount;
        }

        public static int GetExperienceCountForFolder(ApplicationDbContext context, string folderId)
        {
            var modelIds = context.FolderContents.Where(a => a.FolderId == folderId).Select(a => a.ContentId);

            // Distinct makes an experience linked to two models in the folder count once.
            var experienceCount = modelIds.SelectMany(fcid => context.ModelExperiences.Where(a => a.ModelId == fcid).Select(a => a.ExperienceId)).Distinct().Count();

            return experienceCount;
        }
    }
}
