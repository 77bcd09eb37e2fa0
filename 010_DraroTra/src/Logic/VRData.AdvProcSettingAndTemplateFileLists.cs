/*
 * Reads records through ApplicationDbContext and copies them into ADO.NET DataTables for callers
 * that work with tables rather than entities. Two methods return the Id/Name/Value property rows
 * that belong to one parent key. The other two return file lists that can be filtered, sorted and
 * paged, and they report the total match count through a ref parameter. Each method opens and
 * disposes its own context, and no state is shared between calls. The list methods build one query
 * in a fixed order: type filter, search, column filters, count, ordering, skip/take, and then the
 * loop that fills the rows.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using CsvHelper;
using System.Linq;
using System.Web.Hosting;
using DraroTra.EFContext.Application;
using System.Data.Entity;
using DraroTra.EFModels.TokenAuthenticator;
using System.Security.Principal;
using System.ServiceProcess;
using System.Management;
using System.Data.SQLite;
using System.Security.Cryptography.X509Certificates;
using CredentialManagement;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security;
using BririNix.Controllers.Api;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using DraroTra.EFModels.NewMoldDesign;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// Returns a table named "Properties" holding every property row whose ScanDataFileId
        /// equals id, with all three columns typed as string; an id with no matches yields an empty
        /// table.
        /// </summary>
        public DataTable GetScanDataPropertiesDataTable(string id)
        {
            DataTable resultTable = new DataTable("Properties");
            resultTable.Columns.Add("Id", typeof(string));
            resultTable.Columns.Add("Name", typeof(string));
            resultTable.Columns.Add("Value", typeof(string));

            using (var ctx = new ApplicationDbContext())
            {
                // DefaultIfEmpty makes an empty match produce a single null element instead of no
                // elements, so the loop must skip nulls; with no match the table therefore stays
                // empty rather than holding a blank row.
                var scanDataFileProperties = ctx.ScanDataFileProperties.Where(a => a.ScanDataFileId == id).DefaultIfEmpty().Select(sdfp => sdfp);
                foreach (var scanDataFileProperty in scanDataFileProperties)
                {
                    if (scanDataFileProperty != null)
                    {
                        DataRow row = resultTable.Rows.Add();
                        row["Id"] = scanDataFileProperty.Id;
                        row["Name"] = scanDataFileProperty.Name;
                        row["Value"] = scanDataFileProperty.Value;
                        // AcceptChanges marks the new row as Unchanged, so the returned table
                        // reports no pending additions to anyone who inspects its row states.
                        row.AcceptChanges();
                    }
                }
            }

            return resultTable;
        }
        /// <summary>
        /// Works the same way as the scan-data version, but reads QrCodeImageTargetProperties
        /// filtered on QrCodeImageTargetId.
        /// </summary>
        public DataTable GetQrCodeImageTargetPropertiesDataTable(string id)
        {
            DataTable resultTable = new DataTable("Properties");
            resultTable.Columns.Add("Id", typeof(string));
            resultTable.Columns.Add("Name", typeof(string));
            resultTable.Columns.Add("Value", typeof(string));

            using (var ctx = new ApplicationDbContext())
            {
                // As above, DefaultIfEmpty yields one null when nothing matches, and the null
                // check below drops it.
                var qrCodeImageTargetProperties = ctx.QrCodeImageTargetProperties.Where(a => a.QrCodeImageTargetId == id).DefaultIfEmpty().Select(qcitp => qcitp);
                foreach (var qrCodeImageTargetProperty in qrCodeImageTargetProperties)
                {
                    if (qrCodeImageTargetProperty != null)
                    {
                        DataRow row = resultTable.Rows.Add();
                        row["Id"] = qrCodeImageTargetProperty.Id;
                        row["Name"] = qrCodeImageTargetProperty.Name;
                        row["Value"] = qrCodeImageTargetProperty.Value;
                        row.AcceptChanges();
                    }
                }
            }

            return resultTable;
        }
        /// <summary>
        /// Builds one page of AdvProcSettingFiles, optionally narrowed by type, search text and
        /// column filters; allModelCount receives the number of matches before paging, and an
        /// offset or limit of -1 disables that part of paging.
        /// </summary>
        public DataTable GetAdvProcSettingFileListDataTable(string userId, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string requiredDataType, ref int allModelCount)
        {
            DataTable resultTable = new DataTable("ArrayOfAdvProcSettingFile");

            resultTable.Columns.Add("Id", typeof(string));
            resultTable.Columns.Add("Name", typeof(string));
            resultTable.Columns.Add("FileSize", typeof(string));
            resultTable.Columns.Add("Type", typeof(string));
            resultTable.Columns.Add("ModifiedDate", typeof(DateTime));

            using (var ctx = new ApplicationDbContext())
            {
                var mdl = ctx.AdvProcSettingFiles.Select(m => m);
                // Distinct is applied to the entity query before any filter, so the count and the
                // page are both taken over distinct rows.
                mdl = mdl.Distinct();
                if (!String.IsNullOrWhiteSpace(requiredDataType))
                {
                    // String.Compare with ignoreCase true makes the type match case-insensitive,
                    // so "STL" and "stl" select the same files.
                    mdl = mdl.Where(a => String.Compare(a.Type, requiredDataType, true) == 0);
                }

                if (!String.IsNullOrWhiteSpace(search))
                {
                    // The search text is lowered once here and the column is lowered in the query,
                    // so the match ignores case; it checks Name only.
                    search = search.ToLower();
                    mdl = mdl.Where(a => a.Name.ToLower().Contains(search));
                }

                // Filter keys other than "Name" and "Type" are ignored, and each value is turned
                // into text with ToString and matched as a case-insensitive substring.
                if (filter != null)
                {
                    if (filter.ContainsKey("Name"))
                    {
                        var name = filter["Name"].ToString();
                        mdl = mdl.Where(a => a.Name.ToLower().Contains(name.ToLower()));
                    }

                    if (filter.ContainsKey("Type"))
                    {
                        var type = filter["Type"].ToString();
                        mdl = mdl.Where(a => a.Type.ToLower().Contains(type.ToLower()));
                    }
                }

                // The count is taken after filtering but before Skip/Take, so it is the total
                // across all pages; with 45 matches, offset 40 and limit 10 the table holds 5 rows
                // while allModelCount is 45.
                allModelCount = mdl.Count();

                // Any sortOrder beginning with "desc" sorts descending, and every other value
                // sorts ascending; the comparison is case-sensitive, so "DESC" sorts ascending.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            mdl = mdl.OrderByDescending(a => a.Id);
                            break;
                        case "Name":
                            // Name is lowered inside the ordering so that names sort regardless of
                            // case.
                            mdl = mdl.OrderByDescending(a => a.Name.ToLower());
                            break;
                        case "FileSize":
                            mdl = mdl.OrderByDescending(a => a.FileSize);
                            break;
                        case "ModifiedDate":
                            mdl = mdl.OrderByDescending(a => a.ModifiedDate);
                            break;
                        case "Type":
                            mdl = mdl.OrderByDescending(a => a.Type);
                            break;

                        // Unrecognised or empty sort fields fall back to ModifiedDate, so the
                        // query is always ordered before Skip; LINQ to Entities accepts Skip only
                        // on an ordered query.
                        default://"ModifiedDate"
                            mdl = mdl.OrderByDescending(a => a.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            mdl = mdl.OrderBy(a => a.Id);
                            break;
                        case "Name":
                            mdl = mdl.OrderBy(a => a.Name.ToLower());
                            break;
                        case "FileSize":
                            mdl = mdl.OrderBy(a => a.FileSize);
                            break;
                        case "ModifiedDate":
                            mdl = mdl.OrderBy(a => a.ModifiedDate);
                            break;
                        case "Type":
                            mdl = mdl.OrderBy(a => a.Type);
                            break;

                        default://"ModifiedDate"
                            mdl = mdl.OrderBy(a => a.ModifiedDate);
                            break;
                    }
                }

                // Skip and Take are applied after ordering, so offset 20 with limit 10 returns
                // items 21 to 30 in the chosen order.
                if (offset != -1)
                {
                    mdl = mdl.Skip(offset);
                }

                if (limit != -1)
                {
                    mdl = mdl.Take(limit);
                }

                // Enumerating the query runs it against the database inside the using block,
                // before the context is disposed.
                foreach (var model in mdl)
                {
                    DataRow row = resultTable.Rows.Add();
                    row["Id"] = model.Id;
                    row["Name"] = model.Name;
                    // FileSize is stored as text in the table, so any sort done on this column
                    // after this point compares strings rather than numbers.
                    row["FileSize"] = model.FileSize.ToString();

                    // When Type is null the cell is left as DBNull rather than set.
                    if (model.Type != null) row["Type"] = model.Type;

                    row["ModifiedDate"] = model.ModifiedDate;

                    row.AcceptChanges();
                }

                // The five names checked below are already ordered by the database query, so an
                // in-memory re-sort is considered only for other sort field names.
                bool sortingNeeded = true;

                if (sortField == "Id" ||
                    sortField == "Name" ||
                    sortField == "FileSize" ||
                    sortField == "ModifiedDate" ||
                    sortField == "Type"
                    )
                {
                    sortingNeeded = false;
                }

                // The in-memory sort runs only when sortField is non-blank, is not one of the
                // database-sorted names, and names a column of this table; it reorders only the
                // rows of the current page.
                if (!String.IsNullOrWhiteSpace(sortField) && sortingNeeded && resultTable.Columns.Contains(sortField))
                {
                    var dw = resultTable.DefaultView;
                    dw.Sort = string.Format("{0} {1}", sortField, (sortOrder.StartsWith("desc") ? "desc" : "asc"));
                    // ToTable copies the rows in the view's sorted order into a new table, which
                    // replaces the one built above.
                    resultTable = dw.ToTable();
                }

                return resultTable;
            }
        }
        /// <summary>
        /// Builds one page of TemplateFiles with description and author columns, using the same
        /// filter, count, sort and paging steps as the advanced-processing list, but without
        /// Distinct.
        /// </summary>
        public DataTable GetTemplateFileListDataTable(int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string requiredDataType, ref int allModelCount)
        {
            DataTable resultTable = new DataTable("ArrayOfTemplateFile");

            resultTable.Columns.Add("Id", typeof(string));
            resultTable.Columns.Add("Name", typeof(string));
            resultTable.Columns.Add("Description", typeof(string));
            resultTable.Columns.Add("FileSize", typeof(string));
            resultTable.Columns.Add("Type", typeof(string));
            resultTable.Columns.Add("ModifiedDate", typeof(DateTime));
            resultTable.Columns.Add("AuthorName", typeof(string));
            resultTable.Columns.Add("AuthorUserId", typeof(string));

            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // Each entity is wrapped in an anonymous object with a single member m, and every
                // later filter and ordering reads through that member.
                var mdl = ctx.TemplateFiles.Select(m => new { m = m});

                if (!String.IsNullOrWhiteSpace(requiredDataType))
                {
                    mdl = mdl.Where(a => String.Compare(a.m.Type, requiredDataType, true) == 0);
                }

                if (!String.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // Unlike the advanced-processing list, the search here matches text in either
                    // Name or Type, ignoring case.
                    mdl = mdl.Where(a => a.m.Name.ToLower().Contains(search) || a.m.Type.ToLower().Contains(search));
                }

                if (filter != null)
                {
                    if (filter.ContainsKey("Name"))
                    {
                        var name = filter["Name"].ToString();
                        mdl = mdl.Where(a => a.m.Name.ToLower().Contains(name.ToLower()));
                    }

                    if (filter.ContainsKey("Type"))
                    {
                        var type = filter["Type"].ToString();
                        mdl = mdl.Where(a => a.m.Type.ToLower().Contains(type.ToLower()));
                    }
                }

                // As in the other list, this is the total number of matches before paging.
                allModelCount = mdl.Count();

                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            mdl = mdl.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            mdl = mdl.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "Description":
                            mdl = mdl.OrderByDescending(a => a.m.Description);
                            break;
                        case "FileSize":
                            mdl = mdl.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            mdl = mdl.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "Type":
                            mdl = mdl.OrderByDescending(a => a.m.Type);
                            break;
                        case "AuthorName":
                            // AuthorName is lowered for case-insensitive ordering, as Name is; the
                            // other columns sort by their raw values.
                            mdl = mdl.OrderByDescending(a => a.m.AuthorName.ToLower());
                            break;
                        case "AuthorUserId":
                            mdl = mdl.OrderByDescending(a => a.m.AuthorUserId);
                            break;

                        // Falling back to ModifiedDate keeps the query ordered before Skip.
                        default://"ModifiedDate"
                            mdl = mdl.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            mdl = mdl.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            mdl = mdl.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "Description":
                            mdl = mdl.OrderBy(a => a.m.Description);
                            break;
                        case "FileSize":
                            mdl = mdl.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            mdl = mdl.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "Type":
                            mdl = mdl.OrderBy(a => a.m.Type);
                            break;
                        case "AuthorName":
                            mdl = mdl.OrderBy(a => a.m.AuthorName.ToLower());
                            break;
                        case "AuthorUserId":
                            mdl = mdl.OrderBy(a => a.m.AuthorUserId);
                            break;

                        default://"ModifiedDate"
                            mdl = mdl.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                if (offset != -1)
                {
                    mdl = mdl.Skip(offset);
                }

                if (limit != -1)
                {
                    mdl = mdl.Take(limit);
                }

                string dataDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

                // Rows are read while the context is still open; Description, AuthorName and
                // AuthorUserId are copied as they are, and only FileSize is turned into text.
                foreach (var model in mdl)
                {
                    DataRow row = resultTable.Rows.Add();
                    row["Id"] = model.m.Id;
                    row["Name"] = model.m.Name;
                    row["Description"] = model.m.Description;
                    row["FileSize"] = model.m.FileSize.ToString();

                    // A null Type leaves the cell as DBNull.
                    if (model.m.Type != null) row["Type"] = model.m.Type;

                    row["ModifiedDate"] = model.m.ModifiedDate;
                    row["AuthorName"] = model.m.AuthorName;
                    row["AuthorUserId"] = model.m.AuthorUserId;

                    // Each added row is marked Unchanged before the table is returned.
                    row.AcceptChanges();
                }

                return resultTable;
            }
        }
    }
}
