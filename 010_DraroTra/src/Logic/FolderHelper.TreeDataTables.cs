/*
 * Builds folder trees as DataTables named "ArrayOfFolder", one row per folder with Id, Name,
 * Description, Type and, in tree mode, ParentId. The trees cover several scopes: the shared Common
 * folder, the user's own folder, project folders, other users' top-level folders, or the
 * descendants of one folder. Each builder adds root rows and then calls
 * AddFolderSubFoldersToFoldersDataTable to append descendants. A finished table can then be passed
 * to AddContentCountsToFolderTree or AddContentToFolderTree, which read each row's Id and attach
 * per-type counts or content columns. Content that sits in no folder is counted separately and
 * reported for rows with no usable Id.
 */
using NodaTime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Counts viewer files whose Id is the ContentId of no FolderContents row, meaning they sit
        /// in no folder. The second Select is an identity projection and does not change the count.
        /// </summary>
        public static int GetOrphaned360ViewerCount(ApplicationDbContext context)
        {
            return context._360ViewerFiles
                 .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                 .Select(a => a.Id)
                 .Select(id => id).Count();
        }

        /// <summary>
        /// Same orphan test as the viewer count, applied to QR code image targets.
        /// </summary>
        public static int GetOrphanedQrCodeImageTargetCount(ApplicationDbContext context)
        {
            return context.QrCodeImageTargets
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id))
                .Select(a => a.Id)
                .Select(id => id).Count();
        }

        /// <summary>
        /// Counts only the direct child folders of folderId, the FolderContents rows flagged
        /// IsFolder, not deeper descendants.
        /// </summary>
        public static int GetSubfolderCountForFolder(ApplicationDbContext context, string folderId)
        {
            return context.FolderContents
                .Where(a => a.FolderId == folderId && a.IsFolder)
                .Select(id => id).Count();
        }

        /// <summary>
        /// Both branches fill the same eight keys, so callers can index any key without checking
        /// whether it exists.
        /// </summary>
        public static Dictionary<string, int> GetContentTypeCountForFolder(ApplicationDbContext context, string folderId)
        {
            var retVal = new Dictionary<string, int>();


            // A null id or the default Guid string means "no folder". The counts then cover every
            // unassigned item in the database, and Subfolder is fixed at 0.
            if (folderId != null && folderId != new Guid().ToString())
            {
                retVal.Add("Model", GetModelCountForFolder(context, folderId));
                retVal.Add("Experience", GetExperienceCountForFolder(context, folderId));
                retVal.Add("Guide", GetGuideCountForFolder(context, folderId));
                retVal.Add("NonProc", GetNonProcCountForFolder(context, folderId));
                retVal.Add("ScanData", GetScanDataCountForFolder(context, folderId));
                retVal.Add("Viewer360", Get360ViewerCountForFolder(context, folderId));
                retVal.Add("QrCodeImageTarget", GetQrCodeImageTargetCountForFolder(context, folderId));
                retVal.Add("Subfolder", GetSubfolderCountForFolder(context, folderId));
            }
            else// Content not assigned a folder
            {
                retVal.Add("Model", GetOrphanedModelCount(context));
                retVal.Add("Experience", GetOrphanedExperienceCount(context));
                retVal.Add("Guide", GetOrphanedGuideCount(context));
                retVal.Add("NonProc", GetOrphanedNonProcCount(context));
                retVal.Add("ScanData", GetOrphanedScanDataCount(context));
                retVal.Add("Viewer360", GetOrphaned360ViewerCount(context));
                retVal.Add("QrCodeImageTarget", GetOrphanedQrCodeImageTargetCount(context));
                retVal.Add("Subfolder", 0);
            }

            return retVal;
        }

        public static void AddContentCountsToFolderTree(ApplicationDbContext context, DataTable dt)
        {
            // Columns.Add throws DuplicateNameException if this runs twice on the same table, so
            // call it once per table.
            dt.Columns.Add("ContentCounts", typeof(Dictionary<string,int>));

            foreach (DataRow row in dt.Rows.Cast<DataRow>())
            {
                // The `as string` cast yields null for DBNull, so a row without an Id gets the
                // unassigned counts rather than an error.
                string folderId = row["Id"] as string;

                row["ContentCounts"] = GetContentTypeCountForFolder(context, folderId);
            }
        }

        /// <summary>
        /// Will add a content table per folder row for each of the content type specified 
        /// with matching column name and content item values
        /// </summary>
        public static void AddContentToFolderTree(ApplicationDbContext context, DataTable dt, bool getModels = false, bool getGuides = false, bool getNonProc = false, bool getScanData = false, bool get360Viewer = false, bool getQrImgTargets = false)
        {
            // The columns are created before the row loop so the per-type helpers find them on
            // every row they touch.
            if (getModels)
            {
                dt.Columns.Add("Models", typeof(DataTable));
            }
            if (getGuides)
            {
                dt.Columns.Add("Guides", typeof(DataTable));
            }
            if (getNonProc)
            {
                dt.Columns.Add("NonProcFiles", typeof(DataTable));
            }
            if (getScanData)
            {
                dt.Columns.Add("ScanData", typeof(DataTable));
            }
            if (get360Viewer)
            {
                dt.Columns.Add("Viewer360Files", typeof(DataTable));
            }
            if (getQrImgTargets)
            {
                dt.Columns.Add("QrCodeImageTargets", typeof(DataTable));
            }


            // Rows.Count is re-read on each pass, so rows appended to dt during the loop are still
            // reached unless skipped.
            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                string folderId = dt.Rows[i]["Id"] as string;
                // Totals the counts returned by the helpers enabled for this row.
                int retValCounter = 0;
                if (getModels)
                {
                    retValCounter += AddFolderModelsToTreeDataTable(context, dt, folderId);
                }
                if (getGuides)
                {
                    retValCounter += AddFolderGuideToTreeDataTable(context, dt, folderId);
                }
                if (getNonProc)
                {
                    retValCounter += AddFolderNonProcFileToTreeDataTable(context, dt, folderId);
                }
                if (getScanData)
                {
                    retValCounter += AddFolderScanDataToTreeDataTable(context, dt, folderId);
                }
                if (get360Viewer)
                {
                    retValCounter += AddFolder360ViewerToTreeDataTable(context, dt, folderId);
                }
                if (getQrImgTargets)
                {
                    retValCounter += AddFolderQrCodeImageTargetToTreeDataTable(context, dt, folderId);
                }

                // The loop index moves past that many rows after the current one, so those rows
                // are not treated as folders. For example, if the helpers return 2 and 1 at i = 0,
                // rows 1 to 3 are skipped and the next pass reads row 4.
                i += retValCounter;
            }
        }

        /// <summary>
        /// Get the user's "Common" folders tree
        /// </summary>
        public static DataTable GetCommonFoldersTreeDataTableForUser(ApplicationDbContext context, string userId, FolderPermissionLevel permission)
        {
            bool isDisabled = false;
            // TryParse leaves false when the setting is missing or not a boolean, so the Common
            // folder stays enabled by default.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out isDisabled);

            var retVal = new DataTable("ArrayOfFolder");
            retVal.Columns.Add("Id");
            retVal.Columns.Add("Name");
            retVal.Columns.Add("Description");
            retVal.Columns.Add("ParentId");
            retVal.Columns.Add("Type");

            if (isDisabled)
            {
                // When disabled, the table is returned empty but keeps the full column set, so
                // callers see the same schema either way.
                return retVal;
            }

            string commonFolderId = GetCommonFolderId(context);
            var commonFolder = context.Folders.Where(a => a.Id == commonFolderId).FirstOrDefault();
            // The >= comparison depends on the numeric order of FolderPermissionLevel. A user
            // below the requested level gets an empty table.
            if (GetFolderUserPermission(context, commonFolderId, userId, false) >= permission)
            {
                // The root row leaves ParentId as DBNull, which marks it as the top of the tree.
                // Descendant rows point back to their parent through ParentId.
                var row = retVal.Rows.Add();
                row["Id"] = commonFolder.Id;
                row["Name"] = commonFolder.Name;
                row["Description"] = commonFolder.Description;
                row["Type"] = "Common";

                AddFolderSubFoldersToFoldersDataTable(context, retVal, commonFolder.Id, recursive: true);
            }

            return retVal;
        }

        public static DataTable GetCurrentUserFoldersTreeDataTableForUser(ApplicationDbContext context, string userId)
        {
            var retVal = new DataTable("ArrayOfFolder");
            retVal.Columns.Add("Id");
            retVal.Columns.Add("Name");
            retVal.Columns.Add("Description");
            retVal.Columns.Add("ParentId");
            retVal.Columns.Add("Type");

            // A null user has no personal folder, so only the empty schema is returned.
            if (userId == null)
            {
                return retVal;
            }

            string userFolderId = GetUserFolderId(context, userId);
            var userFolder = context.Folders.Where(a => a.Id == userFolderId).FirstOrDefault();
            var row = retVal.Rows.Add();
            row["Id"] = userFolder.Id;
            row["Name"] = userFolder.Name;
            row["Description"] = userFolder.Description;
            // The user's own root is typed "Self", matching the type
            // GetFolderSubFolderDescendantsTable gives it.
            row["Type"] = "Self";

            AddFolderSubFoldersToFoldersDataTable(context, retVal, userFolder.Id, recursive: true);

            return retVal;
        }

        ///<summary>
        /// Get projects the current user has access to
        ///</summary>
        public static DataTable GetProjectFoldersTreeDataTableForUser(ApplicationDbContext context, string userId, FolderPermissionLevel permission)
        {
            // The permission filtering for projects happens inside GetProjectFoldersForUser. Every
            // folder it returns is added without another check.
            var projectFolders = GetProjectFoldersForUser(context, userId, permission);

            var retVal = new DataTable("ArrayOfFolder");
            retVal.Columns.Add("Id");
            retVal.Columns.Add("Name");
            retVal.Columns.Add("Description");
            retVal.Columns.Add("ParentId");
            retVal.Columns.Add("Type");

            // Each project's root row is followed directly by its full subtree, so the table holds
            // one project block after another.
            foreach (var folder in projectFolders)
            {
                var row = retVal.Rows.Add();
                row["Id"] = folder.Id;
                row["Name"] = folder.Name;
                row["Description"] = folder.Description;
                row["Type"] = "Project";

                AddFolderSubFoldersToFoldersDataTable(context, retVal, folder.Id, recursive: true);
            }

            return retVal;
        }

        public static DataTable GetOtherUserFoldersTreeDataTableForUser(ApplicationDbContext context, string userId, FolderPermissionLevel permission)
        {
            // Picks folders that are the content of no other folder (top-level roots), have an
            // owner other than userId, and are not named "Common", sorted by name. Folders with a
            // null Owner are excluded.
            var otherUserFolders = context.Folders
                .Where(a => !context.FolderContents.Any(b => b.ContentId == a.Id) && a.Owner != null && a.Owner != userId && a.Name != "Common")
                .OrderBy(a => a.Name).Select(f => f).ToList();

            var folders = new List<Folder>();
            foreach (var folder in otherUserFolders)
            {
                // Runs one permission lookup per candidate folder, keeping the name order for the
                // folders that pass.
                if (GetFolderUserPermission(context, folder.Id, userId, false) >= permission)
                {
                    folders.Add(folder);
                }
            }
            otherUserFolders.Clear();

            var retVal = new DataTable("ArrayOfFolder");
            retVal.Columns.Add("Id");
            retVal.Columns.Add("Name");
            retVal.Columns.Add("Description");
            retVal.Columns.Add("ParentId");
            retVal.Columns.Add("Type");

            foreach (var folder in folders)
            {
                var row = retVal.Rows.Add();
                row["Id"] = folder.Id;
                row["Name"] = folder.Name;
                row["Description"] = folder.Description;
                row["Type"] = "User";

                AddFolderSubFoldersToFoldersDataTable(context, retVal, folder.Id, recursive: true);
            }

            return retVal;
        }

        public static DataTable GetFolderSubFolderDescendantsTable(ApplicationDbContext context, string userId, string folderId, bool includeFolder, bool recursive)
        {
            var retVal = new DataTable("ArrayOfFolder");
            retVal.Columns.Add("Id");
            retVal.Columns.Add("Name");
            retVal.Columns.Add("Description");
            retVal.Columns.Add("Type");
            // ParentId exists only in recursive mode, because the helper writes ParentId only
            // then. A non-recursive result is a flat list of direct children.
            if (recursive)
            {
                retVal.Columns.Add("ParentId");
            }

            if (includeFolder)
            {
                // If the folder is missing, no root row is added, but its subfolders are still
                // looked up below.
                var folder = context.Folders.Where(a => a.Id == folderId).FirstOrDefault();
                if (folder != null)
                {
                    // The order of the checks sets the priority: a folder matching several tests
                    // takes the first match, and "Folder" is the fallback.
                    string type = "Folder";
                    if (IsCommonFolder(context, folderId))
                    {
                        type = "Common";
                    }
                    else if (IsCurrentUserFolder(context, folderId, userId))
                    {
                        type = "Self";
                    }
                    else if (IsProjectFolder(context, folderId))
                    {
                        type = "Project";
                    }
                    else if (IsUserFolder(context, folderId))
                    {
                        type = "User";
                    }

                    var row = retVal.Rows.Add();
                    row["Id"] = folder.Id;
                    row["Name"] = folder.Name;
                    row["Description"] = folder.Description;
                    row["Type"] = type;
                }
            }

            // This runs even when includeFolder is false or the folder was not found, so the table
            // may hold only subfolders.
            AddFolderSubFoldersToFoldersDataTable(context, retVal, folderId, recursive);

            return retVal;
        }

        private static void AddFolderSubFoldersToFoldersDataTable(ApplicationDbContext context, DataTable dt, string folderId, bool recursive)
        {
            var folderChildIds = new List<string>();
            // Appends all direct children before recursing into any of them. For a root R with
            // children A and B, where A has child A1 and B has child B1, the rows come out as A,
            // B, A1, B1.
            foreach (var sub in GetChildFolders(context, folderId))
            {
                var row = dt.Rows.Add();
                row["Id"] = sub.Id;
                row["Name"] = sub.Name;
                row["Description"] = sub.Description;
                row["Type"] = "Subfolder";
                if (recursive)
                {
                    // The parent link is written only in recursive mode. Callers building a flat
                    // list must not require a ParentId column.
                    row["ParentId"] = folderId;
                    folderChildIds.Add(sub.Id);
                }
            }

            if (recursive)
            {
                // Runs one GetChildFolders query per folder at each level, walking children in the
                // order they were added.
                foreach (var childId in folderChildIds)
                {
                    AddFolderSubFoldersToFoldersDataTable(context, dt, childId, recursive: true);
                }
            }
        }
    }
}
