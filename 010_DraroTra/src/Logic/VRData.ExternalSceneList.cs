/*
 * Builds one page of external scenes for a user as a DataTable, joining each scene to its folder
 * and attaching renderer recommendations and anchor positions as nested tables. The query is built
 * in steps on one database context: visibility, search and filter first, then a count, ordering
 * and paging. The rows are then read, and each row's nested tables are filled while the same
 * context is still open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FolderStructure;

namespace DraroTra.Logic
{
	public partial class VRData
	{
		/// <summary>
		/// allModelCount receives the number of matching scenes before paging, so callers can page
		/// through the results. An offset or limit of -1 turns that step off.
		/// </summary>
		public DataTable GetExternalSceneListDataTable(string userId, bool showRenderSettings, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, ref int allModelCount)
		{
			DataTable dataTable = new DataTable("ArrayOfScene");
			dataTable.Columns.Add("Id", typeof(string));
			dataTable.Columns.Add("Name", typeof(string));
			dataTable.Columns.Add("Description", typeof(string));
			dataTable.Columns.Add("Image", typeof(string));
			dataTable.Columns.Add("FileSize", typeof(string));
			dataTable.Columns.Add("ModifiedDate", typeof(DateTime));
			dataTable.Columns.Add("Folder", typeof(string));
			dataTable.Columns.Add("FolderId", typeof(string));
			dataTable.Columns.Add("ArrayOfRendererRecommendation", typeof(DataTable));
			dataTable.Columns.Add("ArrayOfAnchorPosition", typeof(DataTable));
			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				// Users in the Admin or SubAdmin role see folders of every owner. Other users see
				// only their own folders and the "Common" folder.
				bool isAdmin = IsUserInRole(dbContext, userId, "Admin") || IsUserInRole(dbContext, userId, "SubAdmin");
				// Both joins are left joins, so f is null when a scene has no folder content or
				// its folder fails the visibility check.
				var source = from es in dbContext.ExternalScenes
					from fc in dbContext.FolderContents.Where((FolderContent p) => p.ContentId == es.Id)
						.DefaultIfEmpty()
					from f in dbContext.Folders.Where((Folder p) => fc.FolderId == p.Id && (isAdmin || p.Owner == userId || p.Name == "Common"))
						.DefaultIfEmpty()
					select new
					{
						es = es,
						f = f
					};
				if (!isAdmin)
				{
					// Non-admins lose scenes with no visible folder. Admins keep them, and those
					// rows are labelled "Orphaned" below.
					source = source.Where(r => r.f != null);
				}
				if (!string.IsNullOrWhiteSpace(search))
				{
					search = search.ToLower();
					// The search text is lowercased once and matched against either the scene name
					// or the folder name.
					source = source.Where(a => a.es.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
				}
				if (filter != null)
				{
					if (filter.ContainsKey("Name"))
					{
						string p = filter["Name"].ToString();
						source = source.Where(a => a.es.Name.ToLower().Contains(p.ToLower()));
					}
					if (filter.ContainsKey("Folder"))
					{
						string p = filter["Folder"].ToString();
						source = source.Where(a => a.f.Name.ToLower().Contains(p.ToLower()));
					}
				}
				// The count is taken after filtering but before ordering and paging.
				allModelCount = source.Count();
				// sortOrder must not be null. Any value starting with "desc" sorts descending, and
				// anything else sorts ascending. An unknown sortField falls back to ModifiedDate.
				if (sortOrder.StartsWith("desc"))
				{
					source = sortField switch
					{
						"Id" => source.OrderByDescending(a => a.es.Id),
						"Name" => source.OrderByDescending(a => a.es.Name.ToLower()),
						"FileSize" => source.OrderByDescending(a => a.es.FileSize),
						"ModifiedDate" => source.OrderByDescending(a => a.es.ModifiedDate),
						"FolderId" => source.OrderByDescending(a => a.f.Id),
						"Folder" => source.OrderByDescending(a => a.f.Name.ToLower()),
						_ => source.OrderByDescending(a => a.es.ModifiedDate),
					};
				}
				else
				{
					source = sortField switch
					{
						"Id" => source.OrderBy(a => a.es.Id),
						"Name" => source.OrderBy(a => a.es.Name.ToLower()),
						"FileSize" => source.OrderBy(a => a.es.FileSize),
						"ModifiedDate" => source.OrderBy(a => a.es.ModifiedDate),
						"FolderId" => source.OrderBy(a => a.f.Id),
						"Folder" => source.OrderBy(a => a.f.Name.ToLower()),
						_ => source.OrderBy(a => a.es.ModifiedDate),
					};
				}
				// For example, an offset of 20 and a limit of 10 return rows 21 to 30 of the
				// sorted result.
				if (offset != -1)
				{
					source = source.Skip(offset);
				}
				if (limit != -1)
				{
					source = source.Take(limit);
				}
				foreach (var item in source)
				{
					DataRow dataRow = dataTable.Rows.Add();
					dataRow["Id"] = item.es.Id;
					dataRow["Name"] = item.es.Name;
					dataRow["Description"] = item.es.Description;
					dataRow["FileSize"] = item.es.FileSize.ToString();
					dataRow["ModifiedDate"] = item.es.ModifiedDate;
					// Rows with no folder keep "Orphaned" as the folder name, and their FolderId
					// stays DBNull.
					dataRow["Folder"] = "Orphaned";
					if (item.f != null)
					{
						dataRow["Folder"] = item.f.Name;
						dataRow["FolderId"] = item.f.Id;
					}
					dataRow.AcceptChanges();
				}
				{
					foreach (DataRow row in dataTable.Rows)
					{
						string sceneId = row["Id"].ToString();
						DataTable externalSceneRendererRecommendationsDataTable = RendererRecommendationHelper.GetExternalSceneRendererRecommendationsDataTable(dbContext, sceneId, true);
						// The Id column is removed before a nested table is attached. A nested
						// table is attached only if it has rows; otherwise the cell stays DBNull.
						externalSceneRendererRecommendationsDataTable.Columns.Remove("Id");
						if (externalSceneRendererRecommendationsDataTable.Rows.Count > 0)
						{
							row["ArrayOfRendererRecommendation"] = externalSceneRendererRecommendationsDataTable;
						}
						DataTable anchorPositionsDataTable = GetAnchorPositionsDataTable(sceneId, userId);
						anchorPositionsDataTable.Columns.Remove("Id");
						if (anchorPositionsDataTable.Rows.Count > 0)
						{
							row["ArrayOfAnchorPosition"] = anchorPositionsDataTable;
						}
						row.AcceptChanges();
					}
					// This condition holds only when sortField is "ArrayOfRendererRecommendation".
					// That column cannot be ordered in the query, so the DataView reorders only
					// the rows already on this page.
					if (sortField != "Id" && sortField != "Name" && sortField != "FileSize" && sortField != "ModifiedDate" && sortField != "FolderId" && sortField != "Folder" && !string.IsNullOrWhiteSpace(sortField) && dataTable.Columns.Contains(sortField) && sortField == "ArrayOfRendererRecommendation")
					{
						DataView defaultView = dataTable.DefaultView;
						defaultView.Sort = $"{sortField} {(sortOrder.StartsWith("desc") ? "desc" : "asc")}";
						// ToTable returns a new table in the view's order, which replaces the one
						// returned.
						dataTable = defaultView.ToTable();
					}
					return dataTable;
				}
			}
		}
	}
}
