/*
 * Finds the top-level project folders and sorts them by name, then splits them for one user by a
 * per-folder visibility flag. Top-level means no Owner, a name other than "Common", and no
 * FolderContents row that lists the folder as content. The two permission-filtered queries also
 * keep only folders where GetFolderUserPermission is at least the requested level. Visibility
 * comes from IsProjectVisibleToUser, which treats a missing setting as visible.
 */
using System.Collections.Generic;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Returns true when the user has no FolderVisibilityPermissions row for the folder, or
        /// when the first matching row has FolderVisibility set. It returns false only when a row
        /// exists with the flag cleared. With duplicate rows, FirstOrDefault picks one without any
        /// ordering, so only that row counts.
        /// </summary>
        public static bool IsProjectVisibleToUser(ApplicationDbContext context, string folderId, string userId)
        {
            var createdProject = false;

            var permission = context.FolderVisibilityPermissions
                .Where(a => a.FolderId == folderId && a.UserId == userId)
                .FirstOrDefault();
            if (permission == null)
            {
                createdProject = true;
            }

            if (permission != null && permission.FolderVisibility)
            {
                createdProject = true;
            }

            return createdProject;
        }


        public static Folder[] GetProjectFoldersForUser(ApplicationDbContext context, string userId,
            FolderPermissionLevel permission)
        {
            var folderStructure = new List<Folder>();
            var allFolders = context.Folders;

            // ToList runs the root-folder query once, so the loop below works on loaded entities.
            // Each folder then costs its own permission and visibility lookups.
            folderStructure = allFolders.Where(a => a.Owner == null)
                .Where(a => a.Name != "Common")
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                .OrderBy(a => a.Name)
                .Select(f => f)
                .ToList();
            
            List<Folder> viewableFolders = new List<Folder>();
            foreach (var folder in folderStructure)
            {
                var userPermission = GetFolderUserPermission(context,folder.Id,userId, false);
                var visibleToUser = IsProjectVisibleToUser(context, folder.Id, userId);
                // The >= test depends on the ordering of FolderPermissionLevel values: a folder
                // passes when the user's level is the requested one or any level that sorts above
                // it.
                if (userPermission >= permission && visibleToUser)
                {
                    viewableFolders.Add(folder);
                }
            }

            folderStructure.Clear();

            return viewableFolders.ToArray();
        }


        public static Folder[] GetHiddenProjectFoldersForUser(ApplicationDbContext context, string userId,
            FolderPermissionLevel permission)
        {
            var folderStructure = new List<Folder>();
            var allFolders = context.Folders;

            folderStructure = allFolders.Where(a => a.Owner == null)
                .Where(a => a.Name != "Common")
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                .OrderBy(a => a.Name)
                .Select(f => f)
                .ToList();

           var  viewableFolders = new List<Folder>();
            foreach (var folder in folderStructure)
            {
                var userPermission = GetFolderUserPermission(context,folder.Id,userId, false);
                var visibleToUser = IsProjectVisibleToUser(context, folder.Id, userId);
                // Same permission test as the visible list, but the visibility check is inverted.
                // A folder with no visibility row counts as visible, so it never appears here.
                if (userPermission >= permission && !visibleToUser)
                {
                    viewableFolders.Add(folder);
                }
            }

            folderStructure.Clear();

            return viewableFolders.ToArray();
        }


        /// <summary>
        /// Unlike the two permission-filtered queries, this returns every visible root folder
        /// whatever the user's permission level; userId is used only for the visibility lookup.
        /// </summary>
        public static Folder[] GetAllProjectFolders(ApplicationDbContext context, string userId)
        {
            var folderStructure = new List<Folder>();
            var allFolders = context.Folders;

            folderStructure = allFolders.Where(a => a.Owner == null)
                .Where(a => a.Name != "Common")
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                .OrderBy(a => a.Name)
                .Select(f => f)
                .ToList();
            
            var viewableFolders = new List<Folder>();
            foreach (var folder in folderStructure)
            {
                var visibleToUser = IsProjectVisibleToUser(context, folder.Id, userId);
                if (visibleToUser)
                {
                    viewableFolders.Add(folder);
                }
            }

            folderStructure.Clear();

            return viewableFolders.ToArray();
        }

        /// <summary>
        /// Returns the complement of GetAllProjectFolders over the same name-ordered root set, so
        /// together the two arrays contain each root folder exactly once.
        /// </summary>
        public static Folder[] GetAllHiddenProjectFolders(ApplicationDbContext context, string userId)
        {
            var folderStructure = new List<Folder>();
            var allFolders = context.Folders;

            folderStructure = allFolders.Where(a => a.Owner == null)
                .Where(a => a.Name != "Common")
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                .OrderBy(a => a.Name)
                .Select(f => f)
                .ToList();
            
            var viewableFolders = new List<Folder>();
            foreach (var folder in folderStructure)
            {
                var visibleToUser = IsProjectVisibleToUser(context, folder.Id, userId);
                if (!visibleToUser)
                {
                    viewableFolders.Add(folder);
                }
            }

            folderStructure.Clear();

            return viewableFolders.ToArray();
        }
    }
}
