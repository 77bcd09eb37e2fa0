/*
 * Builds paged DataTable listings of experiences, guides and QR code image targets, and of the
 * links between models and non-processed files. Each source table is projected into ListedItem.
 * BuildItemListDataTable then joins the items to their folders, filters, counts, sorts and pages
 * them, and writes one row per item and folder with the user's permission. The public methods
 * choose the items and folder ids. User variants restrict by ReadableFolderIds (experiences
 * through their models' folders); admin variants pass null and mark every row ReadWriteManage.
 * Experience and QR code listings then add columns with further per-row queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    /// <summary>
    /// The experience, guide and QR code image target listings, and the links between models and
    /// non-processed files, built the way the other VRData listings are: items reached through the
    /// user's folders (all items for the admin variants), filtered, sorted, counted and paged.
    /// </summary>
    public partial class VRData
    {
        // One listed item, whatever table it comes from.
        private class ListedItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Always 0 for QR code image targets, which have no file size.
            /// </summary>
            public long FileSize { get; set; }
            public DateTime ModifiedDate { get; set; }
        }

        private class ListedRow
        {
            /// <summary>
            /// The item and its folder; f is null only in the unrestricted join, for an item in no
            /// folder.
            /// </summary>
            public ListedItem m { get; set; }
            public Folder f { get; set; }
        }

        // Folder ids the user can read: common (unless hidden), own and project folders.
        private static string[] ReadableFolderIds(ApplicationDbContext context, string userId, bool hideCommonFolderContent)
        {
            // The columns are declared first so the merged folder trees share one schema.
            DataTable foldersDt = new DataTable("ArrayOfFolder");
            foldersDt.Columns.Add("Id");
            foldersDt.Columns.Add("Name");
            foldersDt.Columns.Add("Description");
            foldersDt.Columns.Add("ParentId");
            foldersDt.Columns.Add("Type");
            if (!hideCommonFolderContent)
            {
                foldersDt.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
            }
            foldersDt.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));
            foldersDt.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
            // The ids are only used with Contains, so an id that comes from more than one tree
            // does no harm.
            return foldersDt.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();
        }

        /// <summary>
        /// Filters, counts, sorts and pages the items with their folders into a table named tableName.
        /// folderIds limits the folders (null: any, and items in no folder too). The Permission column
        /// holds the user's permission on the item's folder (ReadWriteManage for the admin variants).
        /// </summary>
        private DataTable BuildItemListDataTable(ApplicationDbContext context, string tableName, IQueryable<ListedItem> items, string[] folderIds,
            string userId, bool isAdmin, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter,
            string requiredType, string restrictToFolderId, bool hideCommonFolderContent, out int allCount)
        {
            DataTable dt = new DataTable(tableName);
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("FileSize", typeof(string));
            dt.Columns.Add("ModifiedDate", typeof(DateTime));
            dt.Columns.Add("Folder", typeof(string));
            dt.Columns.Add("FolderId", typeof(string));
            dt.Columns.Add("Permission", typeof(string));

            // With null folderIds, left joins keep items that are in no folder (f null, shown as
            // Orphaned). Otherwise inner joins drop items outside the given folders. In both
            // shapes an item in several folders yields one row per folder, so it can appear more
            // than once.
            IQueryable<ListedRow> q = folderIds == null
                ? from m in items
                  from fc in context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty()
                  from f in context.Folders.Where(f => fc != null && f.Id == fc.FolderId).DefaultIfEmpty()
                  select new ListedRow { m = m, f = f }
                : from m in items
                  from fc in context.FolderContents.Where(fc => fc.ContentId == m.Id && folderIds.Contains(fc.FolderId))
                  from f in context.Folders.Where(f => f.Id == fc.FolderId)
                  select new ListedRow { m = m, f = f };

            if (!string.IsNullOrWhiteSpace(requiredType))
            {
                q = q.Where(a => a.m.Type == requiredType);
            }
            if (!string.IsNullOrWhiteSpace(restrictToFolderId))
            {
                // Guid.Empty as the folder id selects items with no folder. With a folder
                // restriction every row has a folder, so it then yields nothing.
                q = restrictToFolderId == Guid.Empty.ToString() ? q.Where(a => a.f == null) : q.Where(a => a.f != null && a.f.Id == restrictToFolderId);
            }
            if (hideCommonFolderContent)
            {
                // Items in the common folder are dropped, while items with no folder are kept.
                string commonFolderId = FolderHelper.GetCommonFolderId(context);
                q = q.Where(a => a.f == null || a.f.Id != commonFolderId);
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Case-insensitive by lower-casing both sides. A match on the item name, the
                // description or the folder name keeps the row.
                string s = search.ToLower();
                q = q.Where(a => a.m.Name.ToLower().Contains(s) || (a.m.Description != null && a.m.Description.ToLower().Contains(s)) || (a.f != null && a.f.Name.ToLower().Contains(s)));
            }
            if (filter != null)
            {
                // Only the Name, Type and Folder keys are read, each as a case-insensitive
                // substring; null values and other keys are ignored.
                if (filter.ContainsKey("Name") && filter["Name"] != null)
                {
                    string s = filter["Name"].ToString().ToLower();
                    q = q.Where(a => a.m.Name.ToLower().Contains(s));
                }
                if (filter.ContainsKey("Type") && filter["Type"] != null)
                {
                    string s = filter["Type"].ToString().ToLower();
                    q = q.Where(a => a.m.Type != null && a.m.Type.ToLower().Contains(s));
                }
                if (filter.ContainsKey("Folder") && filter["Folder"] != null)
                {
                    string s = filter["Folder"].ToString().ToLower();
                    q = q.Where(a => a.f != null && a.f.Name.ToLower().Contains(s));
                }
            }

            // The total after filtering but before paging, for the caller's pager.
            allCount = q.Count();

            // Any sortOrder starting with "desc" in any case sorts descending; null or anything
            // else sorts ascending.
            bool desc = sortOrder != null && sortOrder.StartsWith("desc", StringComparison.OrdinalIgnoreCase);
            // A null or unknown sortField sorts by ModifiedDate.
            switch (sortField)
            {
                case "Id": q = desc ? q.OrderByDescending(a => a.m.Id) : q.OrderBy(a => a.m.Id); break;
                case "Name": q = desc ? q.OrderByDescending(a => a.m.Name.ToLower()) : q.OrderBy(a => a.m.Name.ToLower()); break;
                case "Type": q = desc ? q.OrderByDescending(a => a.m.Type) : q.OrderBy(a => a.m.Type); break;
                case "FileSize": q = desc ? q.OrderByDescending(a => a.m.FileSize) : q.OrderBy(a => a.m.FileSize); break;
                case "Folder": q = desc ? q.OrderByDescending(a => a.f.Name) : q.OrderBy(a => a.f.Name); break;
                default: q = desc ? q.OrderByDescending(a => a.m.ModifiedDate) : q.OrderBy(a => a.m.ModifiedDate); break;
            }
            // -1 turns off skipping or taking. Offset 20 with limit 10 returns rows 21 to 30 of
            // the sorted result.
            if (offset != -1)
            {
                q = q.Skip(offset);
            }
            if (limit != -1)
            {
                q = q.Take(limit);
            }

            // The query runs here. Each non-admin row with a folder then makes a further
            // permission lookup.
            foreach (ListedRow row in q.ToList())
            {
                DataRow dr = dt.Rows.Add();
                dr["Id"] = row.m.Id;
                dr["Name"] = row.m.Name;
                dr["Description"] = (object)row.m.Description ?? DBNull.Value;
                dr["Type"] = (object)row.m.Type ?? DBNull.Value;
                dr["FileSize"] = row.m.FileSize.ToString();
                dr["ModifiedDate"] = row.m.ModifiedDate;
                // Rows with no folder show "Orphaned" and a null FolderId; AddExperienceColumns
                // may replace both.
                dr["Folder"] = row.f != null ? row.f.Name : "Orphaned";
                dr["FolderId"] = row.f != null ? (object)row.f.Id : DBNull.Value;
                // Admin listings get ReadWriteManage; rows with no folder get None.
                FolderHelper.FolderPermissionLevel permission = isAdmin ? FolderHelper.FolderPermissionLevel.ReadWriteManage
                    : (row.f != null ? FolderHelper.GetFolderUserPermission(context, row.f.Id, userId) : FolderHelper.FolderPermissionLevel.None);
                dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), permission);
                // AcceptChanges leaves the rows unchanged, as if loaded rather than added.
                dr.AcceptChanges();
            }
            return dt;
        }

        private static IQueryable<ListedItem> ExperienceItems(ApplicationDbContext context)
        {
            return context.ExperienceFiles.Select(e => new ListedItem { Id = e.Id, Name = e.Name, Description = e.Description, Type = e.Type, FileSize = e.FileSize, ModifiedDate = e.ModifiedDate });
        }

        // Experiences are reached through the folders of the models they belong to.
        private static IQueryable<ListedItem> ExperienceItemsByModelFolder(ApplicationDbContext context, string[] folderIds)
        {
            // Experiences linked to a model in one of the given folders, kept as a subquery so it
            // runs inside the listing query.
            var expIds = context.ModelExperiences.Where(me => context.FolderContents.Any(fc => fc.ContentId == me.ModelId && folderIds.Contains(fc.FolderId))).Select(me => me.ExperienceId);
            return ExperienceItems(context).Where(e => expIds.Contains(e.Id));
        }

        private static IQueryable<ListedItem> GuideItems(ApplicationDbContext context)
        {
            // Type is fixed to "Guide", so the guide listings pass no required type.
            return context.GuideFiles.Select(g => new ListedItem { Id = g.Id, Name = g.Name, Description = g.Description, Type = "Guide", FileSize = g.FileSize, ModifiedDate = g.ModifiedDate });
        }

        private static IQueryable<ListedItem> QrCodeImageTargetItems(ApplicationDbContext context)
        {
            return context.QrCodeImageTargets.Select(q => new ListedItem { Id = q.Id, Name = q.Name, Description = q.Description, Type = q.TargetType, FileSize = 0, ModifiedDate = q.ModifiedDate });
        }

        // Adds the model link columns of an experience listing; the renderer settings only when asked.
        // An experience in no folder of its own shows its model's folder and the user's permission there.
        private static void AddExperienceColumns(ApplicationDbContext context, DataTable dt, bool showRenderSettings, string userId)
        {
            dt.Columns.Add("ModelId", typeof(string));
            if (showRenderSettings)
            {
                // One nested table per row holds the experience's renderer recommendations.
                dt.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
            }
            foreach (DataRow dr in dt.Rows)
            {
                string expId = dr["Id"] as string;
                // The first linked model, or null when the experience has none.
                string modelId = context.ModelExperiences.Where(a => a.ExperienceId == expId).Select(a => a.ModelId).FirstOrDefault();
                dr["ModelId"] = (object)modelId ?? DBNull.Value;
                Folder modelFolder = context.FolderContents.Where(fc => fc.ContentId == modelId).SelectMany(fc => context.Folders.Where(f => f.Id == fc.FolderId)).FirstOrDefault();
                // A row that already has its own folder keeps it; only Orphaned rows take the
                // model's folder. Without a userId (admin), the permission stays ReadWriteManage.
                if (dr["FolderId"] == DBNull.Value && modelFolder != null)
                {
                    dr["Folder"] = modelFolder.Name;
                    dr["FolderId"] = modelFolder.Id;
                    if (userId != null)
                    {
                        dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, modelFolder.Id, userId));
                    }
                }
                if (showRenderSettings)
                {
                    dr["ArrayOfRendererRecommendation"] = RendererRecommendationHelper.GetExperienceRendererRecommendationsDataTable(context, expId, false);
                }
                dr.AcceptChanges();
            }
        }

        public DataTable GetExpFileListDataTable2(string userId, bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string requiredType, string restrictToFolderId, bool hideCommonFolderContent, ref int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                string[] folderIds = ReadableFolderIds(context, userId, hideCommonFolderContent);
                // No folder restriction here, because ExperienceItemsByModelFolder already limits
                // the items. That way experiences in no folder of their own still list and take
                // their model's folder below.
                var dt = BuildItemListDataTable(context, "ArrayOfExperience", ExperienceItemsByModelFolder(context, folderIds), null, userId, false,
                    offset, limit, sortField, sortOrder, search, filter, requiredType, restrictToFolderId, hideCommonFolderContent, out allCount);
                AddExperienceColumns(context, dt, showRenderSettings, userId);
                return dt;
            }
        }

        public DataTable GetExpFileListDataTable2Admin(bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string requiredType, string restrictToFolderId, bool hideCommonFolderContent, ref int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                // Every experience, with no folder restriction.
                var dt = BuildItemListDataTable(context, "ArrayOfExperience", ExperienceItems(context), null, null, true,
                    offset, limit, sortField, sortOrder, search, filter, requiredType, restrictToFolderId, hideCommonFolderContent, out allCount);
                AddExperienceColumns(context, dt, showRenderSettings, null);
                return dt;
            }
        }

        public DataTable GetGuideFileListDataTable(string userId, int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string restrictToFolderId, bool hideCommonFolderContent, bool canWriteOnly, out int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                string[] folderIds = ReadableFolderIds(context, userId, hideCommonFolderContent);
                if (canWriteOnly)
                {
                    // Keeps only folders where the user has ReadWrite or higher, which relies on
                    // the enum order of the permission levels.
                    folderIds = folderIds.Where(f => FolderHelper.GetFolderUserPermission(context, f, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite).ToArray();
                }
                return BuildItemListDataTable(context, "ArrayOfGuide", GuideItems(context), folderIds, userId, false,
                    offset, limit, sortField, sortOrder, search, filter, null, restrictToFolderId, hideCommonFolderContent, out allCount);
            }
        }

        public DataTable GetGuideFileListDataTableAdmin(string userId, int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string restrictToFolderId, bool hideCommonFolderContent, out int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                // isAdmin is true, so every row shows ReadWriteManage whatever userId is.
                return BuildItemListDataTable(context, "ArrayOfGuide", GuideItems(context), null, userId, true,
                    offset, limit, sortField, sortOrder, search, filter, null, restrictToFolderId, hideCommonFolderContent, out allCount);
            }
        }

        /// <summary>
        /// The one guide as a one-row listing with the user's permission on it (None when the user
        /// reaches no folder holding it; Admin and SubAdmin as their folder permission gives).
        /// </summary>
        public DataTable GetSingleGuideFileInfoDataTable(string userId, string id)
        {
            using (var context = new ApplicationDbContext())
            {
                int count;
                // No folder restriction, paging, sort or filter. A guide in several folders gives
                // one row per folder, each with the user's permission there.
                return BuildItemListDataTable(context, "ArrayOfGuide", GuideItems(context).Where(g => g.Id == id), null, userId, false,
                    -1, -1, null, null, null, null, null, null, false, out count);
            }
        }

        public DataTable GetQrCodeImageTargetListDataTable(string userId, int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string requiredType, string restrictToFolderId, bool hideCommonFolderContent, out int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                string[] folderIds = ReadableFolderIds(context, userId, hideCommonFolderContent);
                // The QR code columns are added after paging, so their per-row queries only run
                // for the returned page.
                return AddQrCodeColumns(context, BuildItemListDataTable(context, "ArrayOfQrCodeImageTarget", QrCodeImageTargetItems(context), folderIds, userId, false,
                    offset, limit, sortField, sortOrder, search, filter, requiredType, restrictToFolderId, hideCommonFolderContent, out allCount));
            }
        }

        public DataTable GetQrCodeImageTargetListDataTableAdmin(int offset, int limit, string sortField, string sortOrder, string search,
            Dictionary<string, object> filter, string requiredType, string restrictToFolderId, bool hideCommonFolderContent, out int allCount)
        {
            using (var context = new ApplicationDbContext())
            {
                return AddQrCodeColumns(context, BuildItemListDataTable(context, "ArrayOfQrCodeImageTarget", QrCodeImageTargetItems(context), null, null, true,
                    offset, limit, sortField, sortOrder, search, filter, requiredType, restrictToFolderId, hideCommonFolderContent, out allCount));
            }
        }

        public DataTable GetSingleQrCodeImageTargetListDataTable(string userId, string id)
        {
            using (var context = new ApplicationDbContext())
            {
                int count;
                // Same as the guide lookup: one row per folder holding the target, with the user's
                // permission on each.
                return AddQrCodeColumns(context, BuildItemListDataTable(context, "ArrayOfQrCodeImageTarget", QrCodeImageTargetItems(context).Where(q => q.Id == id), null, userId, false,
                    -1, -1, null, null, null, null, null, null, false, out count));
            }
        }

        // The target, its placement and its properties.
        private DataTable AddQrCodeColumns(ApplicationDbContext context, DataTable dt)
        {
            // TargetId is text; the offsets and rotations are doubles.
            foreach (string col in new[] { "TargetId", "OffsetX", "OffsetY", "OffsetZ", "RotationX", "RotationY", "RotationZ" })
            {
                dt.Columns.Add(col, col == "TargetId" ? typeof(string) : typeof(double));
            }
            dt.Columns.Add("ArrayOfProperties", typeof(DataTable));
            foreach (DataRow dr in dt.Rows)
            {
                string id = dr["Id"] as string;
                // Loads the full entity again for each row to get the fields that ListedItem does
                // not carry.
                var q = context.QrCodeImageTargets.First(a => a.Id == id);
                dr["TargetId"] = (object)q.TargetId ?? DBNull.Value;
                dr["OffsetX"] = q.OffsetX;
                dr["OffsetY"] = q.OffsetY;
                dr["OffsetZ"] = q.OffsetZ;
                dr["RotationX"] = q.RotationX;
                dr["RotationY"] = q.RotationY;
                dr["RotationZ"] = q.RotationZ;
                // Each row holds its own nested table of properties.
                dr["ArrayOfProperties"] = GetQrCodeImageTargetPropertiesDataTable(id);
                dr.AcceptChanges();
            }
            return dt;
        }

        /// <summary>
        /// The non-processed files linked to a model that the user can reach (Admins and SubAdmins
        /// see all of them).
        /// </summary>
        public DataTable GetModelAssociatedNonProcDataTable(string modelId, string userId)
        {
            using (var context = new ApplicationDbContext())
            {
                var ids = context.ModelNonProcFiles.Where(a => a.ModelId == modelId).Select(a => a.NonProcFileId);
                // No Description is set; BuildAssociationDataTable drops that column.
                var items = context.NonProcFiles.Where(n => ids.Contains(n.Id))
                    .Select(n => new ListedItem { Id = n.Id, Name = n.Name, Type = n.Type, FileSize = n.FileSize, ModifiedDate = n.ModifiedDate });
                return BuildAssociationDataTable(context, "ArrayOfNonProcFile", items, userId);
            }
        }

        /// <summary>
        /// The models linked to a non-processed file that the user can reach.
        /// </summary>
        public DataTable GetNonProcAssociatedModelsDataTable(string nonProcFileId, string userId)
        {
            using (var context = new ApplicationDbContext())
            {
                var ids = context.ModelNonProcFiles.Where(a => a.NonProcFileId == nonProcFileId).Select(a => a.ModelId);
                var items = context.ModelFiles.Where(m => ids.Contains(m.Id))
                    .Select(m => new ListedItem { Id = m.Id, Name = m.Name, Type = "Model", FileSize = m.FileSize, ModifiedDate = m.ModifiedDate });
                return BuildAssociationDataTable(context, "ArrayOfModel", items, userId);
            }
        }

        private DataTable BuildAssociationDataTable(ApplicationDbContext context, string tableName, IQueryable<ListedItem> items, string userId)
        {
            // Admins and SubAdmins see all linked items and get ReadWriteManage; other users only
            // see items in folders they can read.
            bool isAdmin = FolderHelper.IsUserInRole(context, userId, "Admin") || FolderHelper.IsUserInRole(context, userId, "SubAdmin");
            string[] folderIds = isAdmin ? null : ReadableFolderIds(context, userId, false);
            int count;
            // Sorted by name ascending, with no paging, search or filter; the count is not used.
            DataTable dt = BuildItemListDataTable(context, tableName, items, folderIds, userId, isAdmin, -1, -1, "Name", "asc", null, null, null, null, false, out count);
            // Dropped because the association items carry no description.
            dt.Columns.Remove("Description");
            return dt;
        }
    }
}
