/*
 * Builds one page of scan data files for an admin listing as a DataTable, pairing each file with
 * its folder where it has one. A single EF query left-joins files to folder contents and folders,
 * then narrows the query by type, folder, common-folder exclusion, search text and column filters.
 * It stores the match count in the ref parameter, then orders and pages the query. Each result
 * becomes a row holding file and folder fields plus a nested property table. Permission and
 * External are sorted afterwards in memory, on the finished page only.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using NodaTime;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Remoting.Activation;
using System.Web;
using System.Xml.Serialization;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// An offset or limit of -1 turns off skipping or taking; allModelCount receives the total
        /// number of matches, not the page size.
        /// </summary>
        public DataTable GetScanDataFileListDataTableAdmin(int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string requiredDataType, string restrictToFolderId, bool hideCommonFolderContent, ref int allModelCount)
        {
            DataTable returnTable = new DataTable("ArrayOfScanDataFile");
            returnTable.Columns.Add("Id");
            returnTable.Columns.Add("Name");
            returnTable.Columns.Add("FileSize");
            returnTable.Columns.Add("Type");
            returnTable.Columns.Add("ModifiedDate", typeof(DateTime));
            returnTable.Columns.Add("Folder");
            returnTable.Columns.Add("FolderId");
            returnTable.Columns.Add("Permission");
            returnTable.Columns.Add("External", typeof(bool));
            returnTable.Columns.Add("ArrayOfProperties", typeof(DataTable));
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The two DefaultIfEmpty joins are left joins, so a file with no folder content
                // still appears with f null. A file listed in several folders yields one pair per
                // folder, and Distinct drops repeated identical pairs.
                var _q = context.ScanDataFiles.SelectMany(m => context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty(), (m, fc) => new { m = m, fc = fc }).SelectMany(m => context.Folders.Where(f => f.Id == m.fc.FolderId).DefaultIfEmpty(), (m, f) => new { m = m.m, f = f }).Distinct();

                if (!string.IsNullOrWhiteSpace(requiredDataType))
                {
                    // The ignore-case flag makes a type of "e57" match "E57".
                    _q = _q.Where(a => string.Compare(a.m.Type, requiredDataType, true) == 0);
                }

                if (!string.IsNullOrWhiteSpace(restrictToFolderId))
                {
                    // A restrictToFolderId equal to the string of an empty Guid selects only files
                    // that have no folder; any other value selects files whose folder has that Id.
                    if (restrictToFolderId == new Guid().ToString())
                    {
                        _q = _q.Where(a => a.f == null);
                    }
                    else
                    {
                        _q = _q.Where(a => a.f != null && a.f.Id == restrictToFolderId);
                    }
                }

                if (hideCommonFolderContent)
                {
                    var commonFolderId = FolderHelper.GetCommonFolderId(context);
                    // Because of the f != null test, this also removes files that have no folder.
                    _q = _q.Where(a => a.f != null && a.f.Id != commonFolderId);
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // Lowercasing both sides makes the search case-insensitive, and a match on
                    // either the file name or the folder name keeps the row.
                    _q = _q.Where(a => a.m.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
                }

                if (filter != null)
                {
                    if (filter.ContainsKey("Name"))
                    {
                        var filterValue = filter["Name"].ToString();
                        _q = _q.Where(a => a.m.Name.ToLower().Contains(filterValue.ToLower()));
                    }

                    if (filter.ContainsKey("Folder"))
                    {
                        var filterValue = filter["Folder"].ToString();
                        _q = _q.Where(a => a.f.Name.ToLower().Contains(filterValue.ToLower()));
                    }
                }

                // The count is taken after every filter but before ordering and paging, so a pager
                // gets the full number of matches.
                allModelCount = _q.Count();

                // sortOrder must not be null, since StartsWith would throw. Any value starting
                // with "desc" sorts descending and anything else sorts ascending. An unknown
                // sortField falls back to ModifiedDate.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            _q = _q.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            _q = _q.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            _q = _q.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            _q = _q.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            _q = _q.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            _q = _q.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            _q = _q.OrderByDescending(a => a.m.Type);
                            break;
                        default:
                            _q = _q.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            _q = _q.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            _q = _q.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            _q = _q.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            _q = _q.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            _q = _q.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            _q = _q.OrderBy(a => a.f.Name.ToLower());
                            break;
                        case "Type":
                            _q = _q.OrderBy(a => a.m.Type);
                            break;
                        default:
                            _q = _q.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                // Skip comes after the OrderBy above, which LINQ to Entities requires before it
                // will page a query.
                if (offset != -1)
                {
                    _q = _q.Skip(offset);
                }

                if (limit != -1)
                {
                    _q = _q.Take(limit);
                }

                // This DataDir setting decides the External flag on each row below.
                string dataDir = ConfigurationManager.AppSettings["DataDir"];

                // Enumerating the query runs it against the database.
                // GetScanDataPropertiesDataTable is then called once for each returned file.
                foreach (var m in _q)
                {
                    var row = returnTable.Rows.Add(new object[] { });
                    row["Id"] = m.m.Id;
                    row["Name"] = m.m.Name;
                    row["FileSize"] = m.m.FileSize.ToString();
                    if (m.m.Type != null)
                    {
                        row["Type"] = m.m.Type;
                    }
                    row["ModifiedDate"] = m.m.ModifiedDate;
                    // "Orphaned" stays only when the file has no folder, and FolderId is then left
                    // as DBNull.
                    row["Folder"] = "Orphaned";
                    // Every row gets the ReadWriteManage permission name, regardless of its
                    // folder.
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);

                    if (m.f != null)
                    {
                        row["Folder"] = m.f.Name;
                        row["FolderId"] = m.f.Id;
                    }

                    // A file counts as external when its Filepath does not start with DataDir,
                    // ignoring case. For example, with DataDir "D:\Data", the path
                    // "E:\scans\a.e57" gives true and "d:\data\a.e57" gives false. A null Filepath
                    // gives false.
                    row["External"] = m.m.Filepath != null ? !m.m.Filepath.StartsWith(dataDir, StringComparison.InvariantCultureIgnoreCase) : false;
                    row["ArrayOfProperties"] = GetScanDataPropertiesDataTable(m.m.Id);
                    // AcceptChanges marks the new row as Unchanged, so the returned table carries
                    // no pending additions.
                    row.AcceptChanges();
                }

                // This branch only sorts columns that exist in the table and that the database
                // sort did not handle. Of the names tested below, only Permission and External are
                // columns here. In that case the database query was ordered by ModifiedDate, so
                // paging follows ModifiedDate and only the rows on this page are reordered.
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "Type" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" && !string.IsNullOrWhiteSpace(sortField) && returnTable.Columns.Contains(sortField))
                {
                    if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission" || sortField == "External")
                    {
                        var sortView = returnTable.DefaultView;
                        sortView.Sort = string.Format("{0} {1}", sortField, (sortOrder.StartsWith("desc") ? "desc" : "asc"));
                        // ToTable copies the view in its sorted order, and the copy replaces the
                        // table that is returned.
                        returnTable = sortView.ToTable();
                    }
                }

                return returnTable;
            }
        }
    }
}
