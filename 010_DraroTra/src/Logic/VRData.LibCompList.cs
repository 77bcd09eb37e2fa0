/*
 * Builds a paged table of model files that carry a ":Lib_Component" renderer recommendation (any
 * value, or only the requested one) and sit in folders from the user's common, own and project
 * folder trees. The query is filtered by model or folder name, counted, sorted and paged in the
 * database; the page is then filled row by row with folder name, folder id and permission. A
 * second pass attaches nested tables of experiences, renderer recommendations, outputs and
 * associated files to each row. allModelCount returns the match count taken before paging.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;

namespace DraroTra.Logic
{
    public partial class VRData
    {
        /// <summary>
        /// reqLibComp limits matches to one ":Lib_Component" value when it has text; sortOrder must
        /// not be null, because StartsWith is called on it; offset and limit of -1 turn paging off.
        /// </summary>
        public DataTable GetVrDataLibCompFileListDataTable2(string userId, bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search, string reqLibComp, ref int allModelCount)
        {
            // A null, empty or whitespace reqLibComp keeps allLibraries true, so the
            // recommendation query accepts any ":Lib_Component" value.
            bool allLibraries = true;
            if (!string.IsNullOrWhiteSpace(reqLibComp))
            {
                allLibraries = false;
            }

            bool useRemoteRenderer = false;
            // TryParse leaves the flag false when the setting is missing or is not "true"/"false".
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out useRemoteRenderer);

            string rendererEndPoint = ConfigurationManager.AppSettings["RemoteRendererServerUrl"];

            bool inputDataAvailable = false;
            bool.TryParse(ConfigurationManager.AppSettings["AllowDownloadInputData"], out inputDataAvailable);

            //create table
            DataTable dataTable = new DataTable("ArrayOfCADFile");
            dataTable.Columns.Add("Id", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Name", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Image", System.Type.GetType("System.String"));
            dataTable.Columns.Add("FileSize", System.Type.GetType("System.String"));
            dataTable.Columns.Add("ModifiedDate", System.Type.GetType("System.DateTime"));
            dataTable.Columns.Add("Folder", System.Type.GetType("System.String"));
            dataTable.Columns.Add("FolderId", System.Type.GetType("System.String"));
            dataTable.Columns.Add("Permission", System.Type.GetType("System.String"));
            // These four columns hold whole child DataTables; they stay DBNull when the matching
            // child table has no rows.
            dataTable.Columns.Add("ArrayOfExperience", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfOutput", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfAssociatedNonProcFile", typeof(DataTable));
            dataTable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
            dataTable.Columns.Add("Version", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("Placeholder", System.Type.GetType("System.String")); // needed for filter search

            if (search != null)
            {
                search = search.ToLower();
            }

            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                //first pull model id's matching lib/comp

                string[] modelIdsLibCompMatch = context.RendererRecommendations.Where(rr => rr.Name == ":Lib_Component" && (allLibraries || rr.Value == reqLibComp))
                                                .Select(rr => rr.Id)
                                                .SelectMany(rr => context.ModelRendererRecommendations.Where(mrr => mrr.RendererRecommendationId == rr).Select(mrr => mrr.ModelId))
                                                .Distinct().ToArray();

                //now pull all vr_file folders for the user
                DataTable folderDataTable;
                folderDataTable = new DataTable("ArrayOfFolder");
                folderDataTable.Columns.Add("Id");
                folderDataTable.Columns.Add("Name");
                folderDataTable.Columns.Add("Description");
                folderDataTable.Columns.Add("ParentId");
                folderDataTable.Columns.Add("Type");

                // Folder rows from the common tree, the user's own tree and the project tree are
                // merged into one table, so its Id column holds every folder this listing may draw
                // from.
                folderDataTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
                folderDataTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));
                folderDataTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read)); //filters per modelfolder vs contentfolder so no need to worry about including them in vrdatalibcomp

                string[] folderIds = folderDataTable.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();

                //join
                var multiJoined = context.Folders.Where(f => folderIds.Contains(f.Id))
                    .SelectMany(f => context.FolderContents.Where(fc => fc.FolderId == f.Id), (f, fc) => new { f, fc })
                    .SelectMany(a => context.ModelFiles.Where(m => m.Id == a.fc.ContentId), (a, m) => new { m, a.f }).Distinct();

                var displayFilesView = multiJoined.Where(r => r.f != null).Where(a => modelIdsLibCompMatch.Contains(a.m.Id));

                //search by model name or folder name
                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // Matches when the lowered search text occurs in either the model name or the
                    // folder name, so searching "door" finds a model "Door_A" in any folder and
                    // any model inside a folder "Doors".
                    displayFilesView = displayFilesView.Where(a => (a.m.Name).ToLower().Contains(search) || (a.f.Name).ToLower().Contains(search));
                }
                // Counted after filtering and before sorting and paging, so the caller gets the
                // full match count, not the page size.
                allModelCount = displayFilesView.Count();

                //sort
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id": displayFilesView = displayFilesView.OrderByDescending(a => a.m.Id); break;
                        case "Name": displayFilesView = displayFilesView.OrderByDescending(a => a.m.Name.ToLower()); break;
                        case "FileSize": displayFilesView = displayFilesView.OrderByDescending(a => a.m.FileSize); break;
                        case "ModifiedDate": displayFilesView = displayFilesView.OrderByDescending(a => a.m.ModifiedDate); break;
                        case "FolderId": displayFilesView = displayFilesView.OrderByDescending(a => a.f.Id); break;
                        case "Folder": displayFilesView = displayFilesView.OrderByDescending(a => a.f.Name.ToLower()); break;
                        default: displayFilesView = displayFilesView.OrderByDescending(a => a.m.ModifiedDate); break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id": displayFilesView = displayFilesView.OrderBy(a => a.m.Id); break;
                        case "Name": displayFilesView = displayFilesView.OrderBy(a => a.m.Name.ToLower()); break;
                        case "FileSize": displayFilesView = displayFilesView.OrderBy(a => a.m.FileSize); break;
                        case "ModifiedDate": displayFilesView = displayFilesView.OrderBy(a => a.m.ModifiedDate); break;
                        case "FolderId": displayFilesView = displayFilesView.OrderBy(a => a.f.Id); break;
                        case "Folder": displayFilesView = displayFilesView.OrderBy(a => a.f.Name.ToLower()); break;
                        default: displayFilesView = displayFilesView.OrderBy(a => a.m.ModifiedDate); break;
                    }
                }

                //page
                if (offset != -1)
                {
                    displayFilesView = displayFilesView.Skip(offset);
                }
                if (limit != -1)
                {
                    displayFilesView = displayFilesView.Take(limit);
                }

                // Enumerating here runs the query; each GetFolderUserPermission call then issues
                // its own lookup on the same context per row.
                foreach (var file in displayFilesView)
                {
                    //filter out ids that are not guids
                    Guid fileGuid;
                    // Rows whose model id is not a GUID are dropped and also taken off
                    // allModelCount, but only for rows on this page; for example 50 matches with 2
                    // such ids among the 10 fetched gives a count of 48.
                    if (!Guid.TryParse(file.m.Id, out fileGuid))
                    {
                        allModelCount--;
                        continue;
                    }

                    DataRow row = dataTable.Rows.Add();
                    row["Id"] = file.m.Id;
                    row["Name"] = file.m.Name;
                    row["FileSize"] = file.m.FileSize.ToString();
                    row["ModifiedDate"] = file.m.ModifiedDate;

                    // Defaults that apply when no folder is paired with the model; the folder
                    // block below overwrites them.
                    row["Folder"] = "Orphaned";
                    row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.None);
                    if (file.f != null)
                    {
                        row["Folder"] = file.f.Name;
                        row["FolderId"] = file.f.Id;
                        row["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, file.f.Id, userId, false));
                    }

                    row.AcceptChanges();
                }

                // Runs as a second pass over the finished page, so only rows that passed the GUID
                // check get child tables.
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    DataRow row = dataTable.Rows[i];
                    string modelId = row["Id"].ToString();

                    //Exp
                    DataTable expDataTable = GetExperienceFilesForModelDataTable(modelId);
                    if (expDataTable.Rows.Count > 0)
                    {
                        row["ArrayOfExperience"] = expDataTable;
                    }

                    //RendererRecommendation
                    DataTable rendererRecommendationDataTable = RendererRecommendationHelper.GetModelRendererRecommendationsDataTable(context, modelId, true);
                    // Columns.Remove throws if the table has no "Id" column, so the helper's table
                    // must always include it.
                    rendererRecommendationDataTable.Columns.Remove("Id");
                    if (rendererRecommendationDataTable.Rows.Count > 0)
                    {
                        row["ArrayOfRendererRecommendation"] = rendererRecommendationDataTable;
                    }

                    //Outputs
                    DataTable outputsDataTable = GetModelOutputDataTable(modelId, userId);
                    if (outputsDataTable.Rows.Count > 0)
                    {
                        row["ArrayOfOutput"] = outputsDataTable;
                    }

                    //AssociatedNonProc
                    DataTable associatedNonProcDataTable = GetModelAssociatedNonProcDataTable(modelId, userId);
                    if (associatedNonProcDataTable.Rows.Count > 0)
                    {
                        associatedNonProcDataTable.TableName = "AssociatedNonProcFile"; //table treats semicolon seperator differently for some reason...
                        row["ArrayOfAssociatedNonProcFile"] = associatedNonProcDataTable;
                    }

                    row.AcceptChanges();
                }

                // Columns that the database query cannot sort on are sorted here instead, after
                // paging, so only the rows of the current page are reordered; the database order
                // for these fields was the ModifiedDate fallback.
                if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder"
                    && !String.IsNullOrWhiteSpace(sortField) && dataTable.Columns.Contains(sortField))
                {
                    if (sortField == "ArrayOfExperience" || sortField == "ArrayOfRendererRecommendation" || sortField == "ArrayOfOutput" || sortField == "Permission")
                    {
                        //custom sorting through composite
                        DataView dv = dataTable.DefaultView;
                        // Builds a sort expression such as "Permission desc" from the column name
                        // and the normalized direction.
                        dv.Sort = String.Format("{0} {1}", sortField, sortOrder.StartsWith("desc") ? "desc" : "asc");
                        // ToTable copies the view in its sorted order into a new table, which
                        // replaces the one that is returned.
                        dataTable = dv.ToTable();
                    }
                }
                return dataTable;
            }
        }
    }
}
