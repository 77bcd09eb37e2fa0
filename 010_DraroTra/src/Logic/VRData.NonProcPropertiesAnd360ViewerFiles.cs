/*
 * Builds two DataTables from Entity Framework queries: the name/value properties of one non-proc
 * file, and a paged list of 360 viewer files found through the folders FolderHelper returns for a
 * user. Each method opens and disposes its own ApplicationDbContext, so no state is shared between
 * calls. The 360 viewer method collects folder ids, joins those folders to their contents and
 * files, narrows by search and column filters, counts, sorts and pages, then fills permission and
 * user email columns row by row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls;
using FlexLm1117;
using System.Collections.Concurrent;
using DraroTra.Models;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using System.Web.Http.Results;
using DraroTra.EFContext.Application;
using System.Linq.Expressions;
using Microsoft.AspNet.Identity.EntityFramework;

namespace DraroTra.Logic
{
    public partial class VRData
    {
		/// <summary>
		/// Returns one row per property whose NonProcFileId equals id; with no match the table
		/// still has its three columns but no rows.
		/// </summary>
		public DataTable GetNonProcPropertiesDataTable(string id)
        {
			DataTable dataTable = new DataTable("Properties");
			dataTable.Columns.Add("Id", typeof(string));
			dataTable.Columns.Add("Name", typeof(string));
			dataTable.Columns.Add("Value", typeof(string));
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				// DefaultIfEmpty yields a single null element when nothing matches, which the null
				// check below skips.
				foreach (var item in context.NonProcFileProperties.Where(a => a.NonProcFileId == id).DefaultIfEmpty().Select(npfp => new { npfp }))
				{
					if (item.npfp != null)
					{
						var resultRow = dataTable.Rows.Add();
						resultRow["Id"] = item.npfp.Id;
						resultRow["Name"] = item.npfp.Name;
						resultRow["Value"] = item.npfp.Value;
						// Marking each row Unchanged leaves the returned table with no pending
						// Added rows.
						resultRow.AcceptChanges();
					}
				}
			}
			return dataTable;
		}


        /// <summary>
        /// Offset and limit of -1 turn skipping and taking off, allItemCount receives the match
        /// count before paging, and sortOrder must not be null because StartsWith is called on it.
        /// </summary>
        public DataTable Get360ViewerFilesDataTable(string userId, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, ref int allItemCount)
        {
			DataTable dataTable = new DataTable("360ViewerFiles");
			dataTable.Columns.Add("Id", typeof(string));
			dataTable.Columns.Add("Name", typeof(string));
			dataTable.Columns.Add("Description", typeof(string));
			dataTable.Columns.Add("FileSize", typeof(string));
			dataTable.Columns.Add("ModifiedDate", typeof(DateTime));
			dataTable.Columns.Add("Folder", typeof(string));
			dataTable.Columns.Add("FolderId", typeof(string));
			dataTable.Columns.Add("Permission", typeof(string));
			dataTable.Columns.Add("ImageIds", typeof(string));
			dataTable.Columns.Add("CreatedByUserId", typeof(string));
			dataTable.Columns.Add("CreatedByUserEmail", typeof(string));
			dataTable.Columns.Add("ModifiedByUserId", typeof(string));
			dataTable.Columns.Add("ModifiedByUserEmail", typeof(string));


			search = search != null ? search.ToLower() : null;
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				DataTable foldersTable = new DataTable("ArrayOfFolder");
				foldersTable.Columns.Add("Id");
				foldersTable.Columns.Add("Name");
				foldersTable.Columns.Add("Description");
				foldersTable.Columns.Add("ParentId");
				foldersTable.Columns.Add("Type");
				// foldersTable has no primary key, so Merge appends rows and a folder found in
				// more than one tree can appear twice; the later Contains test is not affected by
				// duplicates.
				foldersTable.Merge(FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));
				foldersTable.Merge(FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId));
				foldersTable.Merge(FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read));

				string[] folderIds = foldersTable.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();

				var userFolders = context.Folders.Where(f => folderIds.Contains(f.Id));

				// Each file is paired with every listed folder that holds it, so a file in two
				// folders yields two rows; Distinct removes only identical pairs.
				var query = (from f in userFolders
							 from fc in context.FolderContents.Where(fc => fc.FolderId == f.Id)
							 from vf in context._360ViewerFiles.Where(vf => vf.Id == fc.ContentId)
							 select new { vf, f }).Distinct();

				if (!String.IsNullOrWhiteSpace(search))
				{
					search = search.ToLower();
					// A search term matches either the file name or the folder name, compared in
					// lower case on both sides.
					query = query.Where(a => a.vf.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search));
				}
				if (filter != null)
				{
					if (filter.ContainsKey("Name"))
					{
						string nameFilter = filter["Name"].ToString();
						query = query.Where(a => a.vf.Name.ToLower().Contains(nameFilter.ToLower()));
					}
					if (filter.ContainsKey("Folder"))
					{
						string folderFilter = filter["Folder"].ToString();
						query = query.Where(a => a.f.Name.ToLower().Contains(folderFilter.ToLower()));
					}
				}
				// Counted after search and filters but before paging: 45 matches with offset 40
				// and limit 20 give allItemCount 45 and five returned rows.
				allItemCount = query.Count();

				// Any sortOrder beginning with "desc" sorts descending, and an unknown sortField
				// in either direction falls back to ModifiedDate.
				if (sortOrder.StartsWith("desc"))
				{
					switch (sortField)
					{
						case "Id":
							query = query.OrderByDescending(a => a.vf.Id);
							break;
						case "Name":
							query = query.OrderByDescending(a => a.vf.Name);
							break;
						case "FileSize":
							query = query.OrderByDescending(a => a.vf.FileSize);
							break;
						case "ModifiedDate":
							query = query.OrderByDescending(a => a.vf.ModifiedDate);
							break;
						case "FolderId":
							query = query.OrderByDescending(a => a.f.Id);
							break;
						case "Folder":
							query = query.OrderByDescending(a => a.f.Name);
							break;
						default:
							query = query.OrderByDescending(a => a.vf.ModifiedDate);
							break;
					}
				}
				else
				{
					switch (sortField)
					{
						case "Id":
							query = query.OrderBy(a => a.vf.Id);
							break;
						case "Name":
							query = query.OrderBy(a => a.vf.Name);
							break;
						case "FileSize":
							query = query.OrderBy(a => a.vf.FileSize);
							break;
						case "ModifiedDate":
							query = query.OrderBy(a => a.vf.ModifiedDate);
							break;
						case "FolderId":
							query = query.OrderBy(a => a.f.Id);
							break;
						case "Folder":
							query = query.OrderBy(a => a.f.Name);
							break;
						default:
							query = query.OrderBy(a => a.vf.ModifiedDate);
							break;
					}
				}

				// Paging comes after ordering because LINQ to Entities requires a sorted query
				// before Skip.
				if (offset != -1)
				{
					query = query.Skip(offset);
				}
				if (limit != -1)
				{
					query = query.Take(limit);
				}

				foreach (var item in query)
				{
					if (item.vf == null)
					{
						break;
					}
					var resultRow = dataTable.Rows.Add();
					resultRow["Id"] = item.vf.Id;
					resultRow["Name"] = item.vf.Name;
					resultRow["Description"] = item.vf.Description;
					resultRow["FileSize"] = item.vf.FileSize.ToString();
					resultRow["ModifiedDate"] = item.vf.ModifiedDate;
					// Orphaned and the None permission are defaults that the folder branch below
					// overwrites whenever a folder is present.
					resultRow["Folder"] = "Orphaned";
					resultRow["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.FolderPermissionLevel.None);
					if (item.f != null)
					{
						resultRow["Folder"] = item.f.Name;
						resultRow["FolderId"] = item.f.Id;
						// Permission is looked up per row with its own FolderHelper call for that
						// row's folder and the requesting user.
						resultRow["Permission"] = Enum.GetName(typeof(FolderHelper.FolderPermissionLevel), FolderHelper.GetFolderUserPermission(context, item.f.Id, userId, false));
					}
					if (item.vf.CreatedBy != null)
					{
						resultRow["CreatedByUserId"] = item.vf.CreatedBy;
					}
					if (item.vf.ModifiedBy != null)
					{
						resultRow["ModifiedByUserId"] = item.vf.ModifiedBy;
					}
					resultRow["ImageIds"] = item.vf.ImageInfo;
					resultRow.AcceptChanges();
				}

				// Emails are filled in a second pass after the main query has been fully read,
				// issuing one user query for each non-null creator or modifier id.
				for (int i = 0; i < dataTable.Rows.Count; i++)
				{
					DataRow rowView = dataTable.Rows[i];

					string createdBy = rowView["CreatedByUserId"] as string;
					string modifiedBy = rowView["ModifiedByUserId"] as string;

						if (createdBy != null)
						{
							rowView["CreatedByUserEmail"] = context.Users.Where(a => a.Id == createdBy).Select(a => a.Email).FirstOrDefault();
						}
						if (modifiedBy != null)
						{
							rowView["ModifiedByUserEmail"] = context.Users.Where(a => a.Id == modifiedBy).Select(a => a.Email).FirstOrDefault();
						}
				}
			}
			return dataTable;
		}
    }
}
