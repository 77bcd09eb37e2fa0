/*
 * Builds one page of a model file listing as a DataTable, limited to models linked to a renderer
 * recommendation named ":Lib_Component", either with any value or with the requested one. The
 * database query joins each model to its folder, applies a case-insensitive name search, counts
 * the matches, then sorts and pages. A second pass over the filled rows attaches nested tables of
 * experiences, renderer recommendations and outputs from other helpers. Sorting on those nested
 * columns or on Permission happens only after that pass, through a DataView.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Calvinor;
using DraroTra.EFContext.Application;
using EFModel = DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.EsConversion;
using System.IO.Compression;
using DraroTra.EFModels.FolderStructure;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.EFContext.Theorem;
using EFModels = DraroTra.EFModels.Theorem;
using DraroTra.EFModels.FileConversion;
using Brotli;
using System.Data.Entity;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// Pass -1 as offset or limit to skip no rows or take all rows. allModelCount is first set
        /// to the number of matches across all pages. It is then lowered once for each row on this
        /// page that is dropped for a non-Guid Id.
        /// </summary>
        public DataTable GetVrDataLibCompFileListDataTable2Admin(string userId, bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search, string reqLibComp, ref int allModelCount)
        {
            // filter by specific library or all
            bool allLibraries = true;
            // A null, empty or whitespace reqLibComp leaves allLibraries true, so the value test
            // in the recommendation query is bypassed.
            if (!string.IsNullOrWhiteSpace(reqLibComp))
            {
                allLibraries = false;
            }

            bool remoteRendererAvailable = false;
            // If the setting is missing or not a boolean, TryParse fails and the flag is false.
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out remoteRendererAvailable);

            string remoteRendererURL = ConfigurationManager.AppSettings["RemoteRendererServerUrl"];

            bool allowDownloadInputData = false;
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadInputData"], out allowDownloadInputData);

            // The nested DataTable columns stay DBNull for a model whose helper returns no rows,
            // and FolderId stays DBNull for a model with no folder.
            DataTable dtCADFiles = new DataTable("ArrayOfCADFile");
            dtCADFiles.Columns.Add("Id", typeof(string));
            dtCADFiles.Columns.Add("Name", typeof(string));
            dtCADFiles.Columns.Add("Image", typeof(string));
            dtCADFiles.Columns.Add("FileSize", typeof(string));
            dtCADFiles.Columns.Add("ModifiedDate", typeof(DateTime));
            dtCADFiles.Columns.Add("Folder", typeof(string));
            dtCADFiles.Columns.Add("FolderId", typeof(string));
            dtCADFiles.Columns.Add("Permission", typeof(string));
            dtCADFiles.Columns.Add("ArrayOfExperience", typeof(DataTable));
            dtCADFiles.Columns.Add("ArrayOfOutput", typeof(DataTable));
            dtCADFiles.Columns.Add("ArrayOfAssociatedFile", typeof(DataTable));
            dtCADFiles.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
            dtCADFiles.Columns.Add("Version", typeof(int));
            dtCADFiles.Columns.Add("Placeholder", typeof(string));

            // Lowercasing here and against lowercased names in the query makes the search
            // case-insensitive. A null search stays null and later skips filtering.
            if (search != null)
                search = search.ToLower(); //: all case-insensitive!!!

            using (var context = new ApplicationDbContext())
            {
                // apply filters

                // filter by lib & comp
                var modelIdsLibCompMatch = new string[] { };
                // ToArray runs this query at once, so later queries use a fixed list of model Ids
                // in Contains. Distinct keeps a model with several matching recommendations to one
                // entry.
                modelIdsLibCompMatch = context.RendererRecommendations
                   .Where(rr => rr.Name == ":Lib_Component" && (allLibraries || rr.Value == reqLibComp))
                   .Select(rr => rr.Id)
                   .SelectMany(rr => context.ModelRendererRecommendations
                       .Where(mrr => mrr.RendererRecommendationId == rr)
                       .Select(mrr => mrr.ModelId))
                   .Distinct()
                   .ToArray();

                // The DefaultIfEmpty calls make both joins left joins, so a model in no folder
                // still appears with a null f. A model in two folders gives two rows.
                var modelVals = context.ModelFiles
                   .SelectMany(m => context.FolderContents.Where(fc => fc.ContentId == m.Id).DefaultIfEmpty(), (m, fc) => new { m, fc })
                   .SelectMany(a => context.Folders.Where(f => f.Id == a.fc.FolderId).DefaultIfEmpty(), (a, f) => new { a.m, f })
                   .Distinct().Where(a => modelIdsLibCompMatch.Contains(a.m.Id));

                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower(); //: all case-insensitive!!!
                    modelVals = modelVals.Where(a => a.m.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
                }

                // The count is taken before sorting and paging, so it covers every match rather
                // than only this page.
                allModelCount = modelVals.Count();

                // apply sorting
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id":
                            modelVals = modelVals.OrderByDescending(a => a.m.Id);
                            break;
                        case "Name":
                            modelVals = modelVals.OrderByDescending(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelVals = modelVals.OrderByDescending(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelVals = modelVals.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelVals = modelVals.OrderByDescending(a => a.f.Id);
                            break;
                        case "Folder":
                            modelVals = modelVals.OrderByDescending(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelVals = modelVals.OrderByDescending(a => a.m.ModifiedDate);
                            break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id":
                            modelVals = modelVals.OrderBy(a => a.m.Id);
                            break;
                        case "Name":
                            modelVals = modelVals.OrderBy(a => a.m.Name.ToLower());
                            break;
                        case "FileSize":
                            modelVals = modelVals.OrderBy(a => a.m.FileSize);
                            break;
                        case "ModifiedDate":
                            modelVals = modelVals.OrderBy(a => a.m.ModifiedDate);
                            break;
                        case "FolderId":
                            modelVals = modelVals.OrderBy(a => a.f.Id);
                            break;
                        case "Folder":
                            modelVals = modelVals.OrderBy(a => a.f.Name.ToLower());
                            break;
                        default:
                            modelVals = modelVals.OrderBy(a => a.m.ModifiedDate);
                            break;
                    }
                }

                // Both branches above always apply an OrderBy, which Entity Framework requires
                // before Skip. For example, offset 20 with limit 10 returns matches 21 through 30.
                if (offset != -1)
                {
                    modelVals = modelVals.Skip(offset);
                }
                if (limit != -1)
                {
                    modelVals = modelVals.Take(limit);
                }

                // Enumerating here runs the paged query against the database.
                foreach (var modelVal in modelVals)
                {
                    Guid gCADId;
                    // Rows with non-Guid Ids are dropped. The decrement covers only this page, so
                    // if 50 models match and 2 on this page are dropped, the count becomes 48,
                    // while such rows on other pages stay counted.
                    if (!Guid.TryParse(modelVal.m.Id, out gCADId))
                    {// custom libraries can lack data base fields
                        allModelCount--;
                        continue;
                    }

                    DataRow dr = dtCADFiles.Rows.Add();
                    dr["Id"] = modelVal.m.Id;
                    dr["Name"] = modelVal.m.Name;
                    dr["FileSize"] = modelVal.m.FileSize.ToString();
                    dr["ModifiedDate"] = modelVal.m.ModifiedDate;
                    // "Orphaned" is kept only when the left join found no folder.
                    dr["Folder"] = "Orphaned";
                    // Every row gets the same ReadWriteManage permission name, without any
                    // per-user check.
                    dr["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.ReadWriteManage);
                    if (modelVal.f != null)
                    {
                        dr["Folder"] = modelVal.f.Name;
                        dr["FolderId"] = modelVal.f.Id;
                    }
                    // AcceptChanges marks the new row Unchanged, so the returned table carries no
                    // pending additions.
                    dr.AcceptChanges();
                }

                // This second pass makes separate helper calls for each row, so its cost grows
                // with the page size rather than the total match count.
                for (int ixRow = 0; ixRow < dtCADFiles.Rows.Count; ixRow++)
                {
                    DataRow dr = dtCADFiles.Rows[ixRow];
                    string modelId = dr["Id"].ToString();

                    DataTable experiences = GetExperienceFilesForModelDataTable(modelId);
                    if (experiences.Rows.Count > 0)
                    {
                        dr["ArrayOfExperience"] = experiences;
                    }

                    DataTable rendererRecommendations = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, modelId, true);
                    // The Id column is removed from the recommendations table before it is nested,
                    // so that table is returned without recommendation Ids.
                    rendererRecommendations.Columns.Remove("Id");
                    if (rendererRecommendations.Rows.Count > 0)
                    {
                        dr["ArrayOfRendererRecommendation"] = rendererRecommendations;
                    }

                    DataTable outputs = GetModelOutputDataTable(modelId, userId);
                    if (outputs.Rows.Count > 0)
                    {
                        dr["ArrayOfOutput"] = outputs;
                    }

                    dr.AcceptChanges();
                }

                // The six database-backed fields were already sorted in the query and are excluded
                // here. Any other field that is not a column of the table is ignored.
                if (sortField != "Id" &&
                    sortField != "Name" &&
                    sortField != "FileSize" &&
                    sortField != "ModifiedDate" &&
                    sortField != "FolderId" &&
                    sortField != "Folder" &&
                    !string.IsNullOrWhiteSpace(sortField) &&
                    dtCADFiles.Columns.Contains(sortField))
                {
                    // only kick in after full sub-detail compute
                    if (sortField == "ArrayOfExperience" ||
                        sortField == "ArrayOfRendererRecommendation" ||
                        sortField == "ArrayOfOutput" ||
                        sortField == "Permission")
                    {
                        DataView dv = dtCADFiles.DefaultView;
                        // This builds a sort string such as "Permission desc". ToTable returns a
                        // new table in view order, which replaces the filled one.
                        dv.Sort = string.Format("{0} {1}", sortField, (sortOrder.StartsWith("desc") ? "desc" : "asc"));
                        dtCADFiles = dv.ToTable();
                    }
                }

                return dtCADFiles;
            }
        }
    }
}
