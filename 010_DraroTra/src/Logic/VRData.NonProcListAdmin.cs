/*
 * Builds a paged admin listing of NonProc files as a DataTable, one row per file and folder
 * pairing. It left-joins each file to its folder, narrows the query by data type, folder,
 * common-folder, free-text search and column filters, and reports the match count through
 * allModelCount. It then sorts and pages in the database, copies each result into a row with
 * folder, permission, external flag and optional associated models, and can finally re-sort that
 * page in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Configuration;
using DraroTra.Logic;
using DraroTra.Models;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.Security;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Security;
using DocumentFormat.OpenXml.Office2013.Word;
using Microsoft.AspNet.Identity;
using DraroTra.Controllers;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// Passing -1 for offset or limit turns that paging step off. sortOrder is read with
        /// StartsWith, so it must not be null.
        /// </summary>
        public DataTable GetNonProcFileListDataTableAdmin(string userId, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string[] requiredDataTypes, string restrictToFolderId, bool hideCommonFolderContent, bool getAssocModels, ref int allModelCount)
        {
            // The table's name and column names are the shape callers receive.
            // ArrayOfAssociatedModel holds a nested DataTable per row.
            DataTable dt = new DataTable("ArrayOfNonProcFile");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("FileSize", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("ModifiedDate", typeof(DateTime));
            dt.Columns.Add("Folder", typeof(string));
            dt.Columns.Add("FolderId", typeof(string));
            dt.Columns.Add("Permission", typeof(string));
            dt.Columns.Add("External", typeof(bool));
            dt.Columns.Add("ArrayOfAssociatedModel", typeof(DataTable));

            using (var context = new ApplicationDbContext())
            {
                // Each SelectMany with DefaultIfEmpty acts as a left outer join: file to folder
                // content to folder. A file with no folder link still appears with f null. A file
                // listed in two folders yields two rows, and Distinct drops only identical pairs.
                var models = context.NonProcFiles.SelectMany(m => context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty(), (m, fc) => new { m, fc })
                    .SelectMany(a => context.Folders.Where(f => f.Id == a.fc.FolderId).DefaultIfEmpty(), (a, f) => new { a.m, f }).Distinct();
                // filter out any non preconversion files
                if (requiredDataTypes != null && requiredDataTypes.Count() > 0)
                {
                    // The type match ignores case on both sides, so a required type "IFC" keeps a
                    // file whose Type is "ifc".
                    models = models.Where(a => requiredDataTypes.Select(b => b.ToLower()).Contains(a.m.Type.ToLower()));
                }

                if (!string.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    // A default Guid's string acts as a marker that selects only files with no
                    // folder. Any other id keeps just the files in that folder.
                    if (restrictToFolderId == new Guid().ToString())
                    {
                        models = models.Where(a => a.f == null);
                    }
                    else
                    {
                        models = models.Where(a => a.f != null && a.f.Id == restrictToFolderId);
                    }
                }
                // The a.f != null test means hiding the common folder also drops every folderless
                // file.
                if (hideCommonFolderContent)
                {
                    var commonFolderId = FolderHelper.GetCommonFolderId(context);
                    models = models.Where(a => a.f != null && a.f.Id != commonFolderId);
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // The search text is lowercased once and matched against either the file name
                    // or the folder name.
                    models = models.Where(a => a.m.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
                }

                if (filter != null)
                {
                    // Column filters are applied on top of the search. Each one is a
                    // case-insensitive substring match of the filter value's ToString().
                    if (filter.ContainsKey("Name"))
                    {
                        var value = filter["Name"].ToString();
                        models = models.Where(a => a.m.Name.ToLower().Contains(value.ToLower()));
                    }
                    if (filter.ContainsKey("Folder"))
                    {
                        var value = filter["Folder"].ToString();
                        models = models.Where(a => a.f.Name.ToLower().Contains(value.ToLower()));
                    }
                }

                // The count is taken after filtering but before Skip and Take, so it is the total
                // across all pages and not the page size.
                allModelCount = models.Count();

                // Any sortOrder beginning with "desc" sorts descending, and anything else sorts
                // ascending. An unknown or empty sortField falls back to ModifiedDate in either
                // direction.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            models = models.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            models = models.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            models = models.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            models = models.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            models = models.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            models = models.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            models = models.OrderByDescending(a => a.m.Type);
                            break;
                        default:
                            models = models.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            models = models.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            models = models.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            models = models.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            models = models.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            models = models.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            models = models.OrderBy(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            models = models.OrderBy(a => a.m.Type);
                            break;
                        default:
                            models = models.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                // Skip and Take come after OrderBy so that paging is applied to a defined order.
                // For example, offset 20 and limit 10 return the 21st to 30th matches.
                if (offset != -1)
                {
                    models = models.Skip(offset);
                }

                if (limit != -1)
                {
                    models = models.Take(limit);
                }

                // DataDir is the prefix used below to decide whether a stored file path counts as
                // external.
                string dataDir = ConfigurationManager.AppSettings["DataDir"];
                
                // Enumerating here runs the query, and each result becomes one row.
                foreach (var tmp in models)
                {
                    DataRow row = dt.Rows.Add();

                    row["Id"] = tmp.m.Id;

                    row["Name"] = tmp.m.Name;
                    row["FileSize"] = tmp.m.FileSize.ToString();

                    if (tmp.m.Type != null)
                    {
                        row["Type"] = tmp.m.Type;
                    }

                    row["ModifiedDate"] = tmp.m.ModifiedDate;

                    // The defaults are "Orphaned" and DBNull for FolderId, and they are
                    // overwritten only when a folder was joined. Permission is set to the
                    // ReadWriteManage name for every row, whatever the folder.
                    row["Folder"] = "Orphaned";
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);
                    if (tmp.f != null)
                    {
                        row["Folder"] = tmp.f.Name;
                        row["FolderId"] = tmp.f.Id;
                    }

                    // check if a file is external
                    row["External"] = (tmp.m.Filepath != null) ? !tmp.m.Filepath.StartsWith(dataDir, StringComparison.InvariantCultureIgnoreCase) : false;

                    if(getAssocModels)
                    {
                        // This makes one lookup per listed file. The nested table is attached only
                        // when it has rows; otherwise the cell stays DBNull.
                        DataTable rows = GetNonProcAssociatedModelsDataTable(tmp.m.Id, userId);
                        if (rows.Rows.Count > 0)
                        {
                            rows.TableName = "AssociatedModel";
                            row["ArrayOfAssociatedModel"] = rows;
                        }
                    }

                    // AcceptChanges marks the new row as unchanged, so the table carries no
                    // pending-add state.
                    row.AcceptChanges();
                }

                // This in-memory fallback handles sort fields the query switch did not cover. It
                // re-sorts only the current page, because paging already happened in the database.
                // Of the names checked, only Permission and External exist as columns, so only
                // they pass the Contains test. For example, sortField "External" with sortOrder
                // "descending" gives the sort string "External desc".
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "Type" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder")
                {
                    if (!string.IsNullOrWhiteSpace(sortField))
                    {
                        if (dt.Columns.Contains(sortField))
                        {
                            if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission" || sortField == "External")
                            {
                                DataView dv = dt.DefaultView;
                                dv.Sort = String.Format("{0} {1}", sortField, (sortOrder.StartsWith("desc")) ? "desc" : "asc");
                                // ToTable copies the view into a new table in the sorted row
                                // order, and that copy replaces dt.
                                dt = dv.ToTable();
                            }
                        }
                    }
                }
                
                return dt;
            }
        }
    }
}
