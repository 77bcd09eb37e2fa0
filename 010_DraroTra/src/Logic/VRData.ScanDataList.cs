/*
 * Lists the scan data files that a user can see through the folders they may read, as a DataTable
 * for paged grid display. It first gathers the readable folder ids (the shared common tree unless
 * hidden, the user's own tree and project trees), then joins those folders through their contents
 * to scan data files. Type, folder, search and column filters narrow the query, the full match
 * count goes back through the ref parameter, and the query is then sorted and paged. Each
 * remaining file becomes one row with its folder name, the user's permission on that folder and a
 * nested properties table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web.Http;
using System.Xml.Serialization;
using DraroTra.EFModels.Dashboard;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.RolePermissions;
using DraroTra.EFModels.License;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFContext.Application;
using System.Data.Entity;
using System.Data.Entity.Validation;


namespace DraroTra.Logic
{
    public partial class VRData
    {
        #region Individual Data Files
        /// <summary>
        /// The offset and limit arguments page the result, and -1 turns either one off. sortOrder
        /// must not be null, because the code calls StartsWith on it. allModelCount receives the
        /// number of matches before paging, so a caller can size a pager.
        /// </summary>
        public DataTable GetScanDataFileListDataTable(string userId, Int32 offset, Int32 limit, string sortField, string sortOrder, String search, Dictionary<string, object> filter, string requiredDataType, string restrictToFolderId, bool hideCommonFolderContent, ref int allModelCount)
        {
            // The table name and the ArrayOfProperties column, which holds a whole DataTable per
            // row, shape how the result nests when serialized.
            DataTable allScanDatasDt = new DataTable("ArrayOfScanDataFile");
            allScanDatasDt.Columns.Add("Id", typeof(string));
            allScanDatasDt.Columns.Add("Name", typeof(string));
            allScanDatasDt.Columns.Add("Image", typeof(string));
            allScanDatasDt.Columns.Add("FileSize", typeof(string));
            allScanDatasDt.Columns.Add("Type", typeof(string));
            allScanDatasDt.Columns.Add("ModifiedDate", typeof(DateTime));
            allScanDatasDt.Columns.Add("Folder", typeof(string));
            allScanDatasDt.Columns.Add("FolderId", typeof(string));
            allScanDatasDt.Columns.Add("Permission", typeof(string));
            allScanDatasDt.Columns.Add("ArrayOfProperties", typeof(DataTable));

            search = search != null ? search.ToLower() : null;
            using (var context = new ApplicationDbContext())
            {
                DataTable foldersDt = new DataTable("ArrayOfFolder");
                foldersDt.Columns.Add("Id");
                foldersDt.Columns.Add("Name");
                foldersDt.Columns.Add("Description");
                foldersDt.Columns.Add("ParentId");
                foldersDt.Columns.Add("Type");

                // The common tree is merged only when it is not hidden. A later step also drops
                // files that sit directly in the common folder.
                if (!hideCommonFolderContent)
                {
                    foldersDt.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
                }
                foldersDt.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));
                foldersDt.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));

                // The merged table has no key, so an id may appear more than once. This does not
                // matter for the Contains test below, which Entity Framework translates to an SQL
                // IN list.
                string[] folderIds = foldersDt.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();
                IQueryable<Folder> folderQg = context.Folders.Where(f => folderIds.Contains(f.Id));

                var owningFolderQ = folderQg.SelectMany(f => context.FolderContents.Where(fc => fc.FolderId == f.Id), (f, fc) => new { f = f, fc = fc });

                // Each result pairs a scan file with one owning folder, and Distinct removes
                // repeated pairs that come from duplicate folder ids. A file filed in two readable
                // folders still yields two rows.
                var allModelQ = owningFolderQ.SelectMany(m => context.ScanDataFiles.Where(m2 => m2.Id == m.fc.ContentId), (a, m) => new { m = m, f = a.f }).Distinct().Where(r => r.f != null);
                if (!string.IsNullOrWhiteSpace(requiredDataType))
                {
                    // Compares the type ignoring case, so "xyz" and "XYZ" select the same files.
                    allModelQ = allModelQ.Where(a => String.Compare(a.m.Type, requiredDataType, true) == 0);
                }
                if (!string.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    if (restrictToFolderId == Guid.Empty.ToString())
                    {
                        allModelQ = allModelQ.Where(a => a.f == null);
                    }
                    else
                    {
                        allModelQ = allModelQ.Where(a => a.f != null && a.f.Id == restrictToFolderId);
                    }
                }
                if (hideCommonFolderContent)
                {
                    string commonFolderId = FolderHelper.GetCommonFolderId(context);
                    allModelQ = allModelQ.Where(a => a.f != null && a.f.Id != commonFolderId);
                }
                // The lowered search term is matched against both the file name and the folder
                // name. A file therefore matches when only its folder name contains the term.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    allModelQ = allModelQ.Where(a => a.m.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
                }
                if (filter != null)
                {
                    // Filter values are converted with ToString and matched as case-insensitive
                    // substrings of the file or folder name.
                    if (filter.ContainsKey("Name"))
                    {
                        var s = filter["Name"].ToString();
                        allModelQ = allModelQ.Where(a => a.m.Name.ToLower().Contains(s.ToLower()));
                    }
                    if (filter.ContainsKey("Folder"))
                    {
                        var s = filter["Folder"].ToString();
                        allModelQ = allModelQ.Where(a => a.f.Name.ToLower().Contains(s.ToLower()));
                    }
                }

                // Count the whole
                allModelCount = allModelQ.Count();

                // An unknown or empty sortField falls back to ModifiedDate, in the direction taken
                // from sortOrder. Name and Folder sort on their lowered text, so the order ignores
                // case.
                allModelQ = (sortOrder.StartsWith("desc")) ?
                      (sortField == "Id" ? allModelQ.OrderByDescending(a => a.m.Id) :
                      (sortField == "Name" ? allModelQ.OrderByDescending(a => a.m.Name.ToLower()) :
                      (sortField == "FileSize" ? allModelQ.OrderByDescending(a => a.m.FileSize) :
                      (sortField == "ModifiedDate" ? allModelQ.OrderByDescending(a => a.m.ModifiedDate) :
                      (sortField == "FolderId" ? allModelQ.OrderByDescending(a => a.f.Id) :
                      (sortField == "Folder" ? allModelQ.OrderByDescending(a => a.f.Name.ToLower()) :
                      (sortField == "Type" ? allModelQ.OrderByDescending(a => a.m.Type) :
                      allModelQ.OrderByDescending(a => a.m.ModifiedDate))))))))
                      :
                      (sortField == "Id" ? allModelQ.OrderBy(a => a.m.Id) :
                      (sortField == "Name" ? allModelQ.OrderBy(a => a.m.Name.ToLower()) :
                      (sortField == "FileSize" ? allModelQ.OrderBy(a => a.m.FileSize) :
                      (sortField == "ModifiedDate" ? allModelQ.OrderBy(a => a.m.ModifiedDate) :
                      (sortField == "FolderId" ? allModelQ.OrderBy(a => a.f.Id) :
                      (sortField == "Folder" ? allModelQ.OrderBy(a => a.f.Name.ToLower()) :
                      (sortField == "Type" ? allModelQ.OrderBy(a => a.m.Type) :
                      allModelQ.OrderBy(a => a.m.ModifiedDate))))))))
                      ;

                // Skip runs after OrderBy, which gives the paging a stable order. For example,
                // offset 20 with limit 10 returns the 21st to 30th sorted matches, while
                // allModelCount still reports the full total, such as 57.
                if (offset != -1)
                {
                    allModelQ = allModelQ.Skip(offset);
                }
                if (limit != -1)
                {
                    allModelQ = allModelQ.Take(limit);
                }

                foreach (var model in allModelQ)
                {
                    DataRow modelDr = allScanDatasDt.Rows.Add();
                    modelDr["Id"] = model.m.Id;
                    modelDr["Name"] = model.m.Name;
                    modelDr["FileSize"] = model.m.FileSize.ToString();
                    modelDr["ModifiedDate"] = model.m.ModifiedDate;

                    // "Orphaned" and the None permission are defaults, and both are replaced
                    // whenever the row has an owning folder.
                    modelDr["Folder"] = "Orphaned";

                    if (model.m.Type != null) { modelDr["Type"] = model.m.Type; }

                    modelDr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.None);

                    if (model.f != null)
                    {
                        modelDr["Folder"] = model.f.Name;
                        modelDr["FolderId"] = model.f.Id;

                        // Looks up the permission for each row's folder separately, stores it as
                        // the enum member's name, and so makes one extra call per returned file.
                        modelDr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, model.f.Id, userId));
                    }

                    // Calls GetScanDataPropertiesDataTable once per row, so the nested property
                    // table is built for each file in the page.
                    modelDr["ArrayOfProperties"] = GetScanDataPropertiesDataTable(model.m.Id);
                    // Marks the new row as unchanged, so the returned table carries no pending
                    // additions.
                    modelDr.AcceptChanges();
                }
                // Permission is computed in memory, so the query above cannot order by it. When
                // sortField names a column outside the query-sorted set, the rows built for this
                // page are re-sorted here.
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "Type" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" && !String.IsNullOrWhiteSpace(sortField) && allScanDatasDt.Columns.Contains(sortField))
                {
                    if (sortField == "ArrayOfExperience" ||
                        sortField == "ArrayOfRendererRecommendation" ||
                        sortField == "ArrayOfOutput" ||
                        sortField == "Permission"
                       )
                    {
                        DataView dv = allScanDatasDt.DefaultView;
                        dv.Sort = String.Format("{0} {1}", sortField, sortOrder.StartsWith("desc") ? "desc" : "asc");
                        // ToTable copies the view's sorted order into a new table that replaces
                        // the one being returned. Only the current page is re-ordered, not the
                        // whole match set.
                        allScanDatasDt = dv.ToTable();
                    }
                }
                return allScanDatasDt;
            }
        }
        #endregion
    }
}
