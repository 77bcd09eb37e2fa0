/*
 * Builds a filtered, sorted, paged DataTable of non-processed files that the user can reach
 * through folders visible to them. It first collects the visible folder ids from FolderHelper:
 * common folders only when they are not hidden, then the user's own folders and the project
 * folders. It then builds one Entity Framework query that joins those folders to their contents
 * and files, narrows it by type, folder, search text and column filters, counts the matches, and
 * then sorts and pages them. Rows are filled in while the query is enumerated, with a folder
 * permission and optional associated models for each row. allModelCount returns the total before
 * paging, and a sort on a column that is not in the database query is applied afterwards to the
 * finished table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.EntityModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        

        /// <summary>
        /// Returns the list model
        /// </summary>
        public DataTable GetNonProcFileListDataTable(string userId, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string[] requiredDataTypes, string restrictToFolderId, bool hideCommonFolderContent, bool getAssocModels, ref int allModelCount)
        {
            // ArrayOfAssociatedModel holds a nested DataTable for each row and stays DBNull when a
            // file has no associated models.
            DataTable vrTable = new DataTable("ArrayOfNonProcFile");

            vrTable.Columns.Add("Id", typeof(string));
            vrTable.Columns.Add("Name", typeof(string));
            vrTable.Columns.Add("FileSize", typeof(string));
            vrTable.Columns.Add("Type", typeof(string));
            vrTable.Columns.Add("ModifiedDate", typeof(DateTime));
            vrTable.Columns.Add("Folder", typeof(string));
            vrTable.Columns.Add("FolderId", typeof(string));
            vrTable.Columns.Add("Permission", typeof(string));

            vrTable.Columns.Add("ArrayOfAssociatedModel", typeof(DataTable));
            
            // Lowercasing here lets the later Contains checks on lowercased names ignore case; a
            // null search stays null and skips the search filter.
            search = search != null ? search.ToLower() : null;

            // The context stays open until every row is built, because enumerating the query and
            // the per-row permission lookups both use it.
            using (var context = new ApplicationDbContext())
            {
                // No primary key is set, so Merge appends rows; a folder returned by two helpers
                // only repeats its id in folderIds, which Contains tolerates.
                DataTable folderTable = new DataTable("ArrayOfFolder");
                folderTable.Columns.Add("Id");
                folderTable.Columns.Add("Name");
                folderTable.Columns.Add("Description");
                folderTable.Columns.Add("ParentId");
                folderTable.Columns.Add("Type");

                //QUERY SYSTEM FOLDERS
                if (!hideCommonFolderContent)
                {
                    folderTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
                }

                //QUERY USER FOLDERS
                folderTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));


                //QUERY CASE FOLDERS
                folderTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));


                // Only the Id column is used; the ids reach the database as an IN list through
                // Contains.
                string[] folderIds = folderTable.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();
                var queryableFolderTable = context.Folders.Where(f => folderIds.Contains(f.Id));
                // Each result pairs a file with one folder that holds it, so a file in two visible
                // folders yields two rows, one per folder.
                var queryable = from f in queryableFolderTable
                                from fc in context.FolderContents.Where(c => c.FolderId == f.Id)
                                from m in context.NonProcFiles.Where(n => n.Id == fc.ContentId)
                                select new { m, f };

                queryable = queryable.Distinct().Where(r => r.f != null);

                //Filter by data type
                if (requiredDataTypes != null && requiredDataTypes.Count() > 0)
                {
                    // Both sides are lowercased, so "PDF" in requiredDataTypes matches a stored
                    // "pdf".
                    queryable = queryable.Where(a => requiredDataTypes.Select(b => b.ToLower()).Contains(a.m.Type.ToLower()));
                }

                if (!String.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    // The all-zero GUID string selects files paired with no folder; any other id
                    // keeps only the files of that folder.
                    if (restrictToFolderId == Guid.Empty.ToString())
                    {
                        queryable = queryable.Where(a => a.f == null);
                    }
                    else
                    {
                        queryable = queryable.Where(a => a.f != null && a.f.Id == restrictToFolderId);
                    }
                }

                if (hideCommonFolderContent)
                {
                    //Filter out "Common" folder files
                    string commonFolderId = FolderHelper.GetCommonFolderId(context);
                    // commonFolderId is read once before the query runs and is sent as a
                    // parameter.
                    queryable = queryable.Where(a => a.f != null && a.f.Id != commonFolderId);
                }

                if (!String.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // A row matches when the search text appears in either the file name or the
                    // folder name.
                    queryable = queryable.Where(a => a.m.Name.ToLower().Contains(search) || (a.f.Name.ToLower().Contains(search)));
                }

                if (filter!=null)
                {
                    // Each filter value is turned into text with ToString, so a null value under
                    // either key throws.
                    if (filter.ContainsKey("Name"))
                    {
                        string val = filter["Name"].ToString();
                        queryable = queryable.Where(a => a.m.Name.ToLower().Contains(val.ToLower()));
                    }
                    if (filter.ContainsKey("Folder"))
                    {
                        string val = filter["Folder"].ToString();
                        queryable = queryable.Where(a => a.f.Name.ToLower().Contains(val.ToLower()));
                    }
                }

                // The count is taken before sorting and paging, so callers get the total number of
                // matches for pagination.
                allModelCount = queryable.Count();
                
                // sortOrder must not be null; any value starting with "desc" sorts descending and
                // anything else sorts ascending.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            queryable = queryable.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            // Name and Folder are sorted on lowercased text, so case is ignored;
                            // Type is sorted as stored.
                            queryable = queryable.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            queryable = queryable.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            queryable = queryable.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            queryable = queryable.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            queryable = queryable.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            queryable = queryable.OrderByDescending(a => a.m.Type);
                            break;
                        // An unknown or custom sortField falls back to ModifiedDate, which still
                        // gives Skip and Take the ordered query that Entity Framework requires.
                        default:
                            queryable = queryable.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else //ASC
                {
                    switch (sortField)
                    {
                        case "Id":
                            queryable = queryable.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            queryable = queryable.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            queryable = queryable.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            queryable = queryable.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            queryable = queryable.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            queryable = queryable.OrderBy(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            queryable = queryable.OrderBy(a => a.m.Type);
                            break;
                        default:
                            queryable = queryable.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                // A value of -1 turns off skipping or limiting; for example, offset 20 and limit
                // 10 return sorted matches 21 to 30.
                if (offset != -1)
                {
                    queryable = queryable.Skip(offset);
                }
                if (limit != -1)
                {
                    queryable = queryable.Take(limit);
                }

                // Enumerating the query runs it against the database, and each row then makes
                // further calls through the same context.
                foreach (var content in queryable)
                {
                    var row = vrTable.Rows.Add();
                    row["Id"] = content.m.Id;
                    row["Name"] = content.m.Name;
                    row["FileSize"] = content.m.FileSize.ToString();
                    row["ModifiedDate"] = content.m.ModifiedDate;

                    // "Orphaned" and the None permission are the defaults for a file with no
                    // paired folder; the block below replaces them when a folder is present.
                    row["Folder"] = "Orphaned";
                    if (content.m.Type != null)
                    {
                        row["Type"] = content.m.Type;
                    }
                    row["Permission"] =  Enum.GetName(typeof(FolderHelper.FolderPermissionLevel),FolderHelper.FolderPermissionLevel.None);
                    if (content.f != null)
                    {
                        row["Folder"] =  content.f.Name;
                        row["FolderId"] = content.f.Id;
                        // The stored value is the name of the user's permission level on that
                        // folder, not its number.
                        row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, content.f.Id, userId, false));
                    }

                    if (getAssocModels)
                    {
                        // The table is attached only when it has rows, and it is renamed so that
                        // each nested row is serialized as AssociatedModel.
                        DataTable assocModelTable = GetNonProcAssociatedModelsDataTable(content.m.Id, userId);
                        if (assocModelTable.Rows.Count > 0 )
                        {
                            assocModelTable.TableName = "AssociatedModel";
                            row["ArrayOfAssociatedModel"] = assocModelTable;
                        }
                    }

                    // AcceptChanges marks the row as Unchanged, so the returned table carries no
                    // pending added rows.
                    row.AcceptChanges();
                }
            }

            // This runs after the context is disposed. A sortField that exists as a column but is
            // not one of the database-sorted names, such as Permission, is sorted in memory
            // instead.
            if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField !="Type" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" && !String.IsNullOrWhiteSpace(sortField) && vrTable.Columns.Contains(sortField))
            {
                //Need to sort on custom columns. We cannot combine this with the linq query above, because the linq works with the ApplicationDbContext, but here
                //there is no context, only a DataTable
                if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission")
                {
                    var dataView = vrTable.DefaultView;
                    // For example, sortField "Permission" with sortOrder "descending" gives
                    // "Permission desc", a text sort on the permission names.
                    dataView.Sort = String.Format("{0} {1}", sortField, sortOrder.StartsWith("desc") ? "desc" : "asc");

                    // ToTable copies the rows in view order into a new table, and that table
                    // replaces vrTable.
                    vrTable = dataView.ToTable();
                }
            }
            return vrTable;
        }
    }
}
