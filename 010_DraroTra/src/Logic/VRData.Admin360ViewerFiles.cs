/*
 * Builds one page of an admin grid of 360 viewer files as a DataTable, pairing each file with a
 * folder it is filed in. One EF query joins files to folder content entries and then to folders,
 * narrows the result by free-text search and column filters, counts the matches into allItemCount,
 * then sorts and pages it. Each row gets that folder's permission for userId, and a second pass
 * over the finished table looks up creator and modifier emails. A file filed in several folders
 * yields one row per folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Management.Instrumentation;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.DefaultReadOnly;
using DraroTra.EFModels;
using DraroTra.Models;
using static DraroTra.Logic.FolderHelper;
using System.Data.Entity.Migrations;
using System.Data.Entity.Infrastructure;
using System.Text.Json;
using Azure.Storage.Blobs.Models;

namespace DraroTra.Logic
{
	public partial class VRData
	{
		public DataTable Get360ViewerFilesDataTableAdmin(string userId, int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, ref int allItemCount)
		{
			DataTable dt = new DataTable("360ViewerFiles");
			dt.Columns.Add("Id", typeof(string));
			dt.Columns.Add("Name", typeof(string));
			dt.Columns.Add("Description", typeof(string));
			dt.Columns.Add("FileSize", typeof(string));
			dt.Columns.Add("ModifiedDate", typeof(DateTime));
			dt.Columns.Add("Folder", typeof(string));
			dt.Columns.Add("FolderId", typeof(string));
			dt.Columns.Add("Permission", typeof(string));
			dt.Columns.Add("ImageIds", typeof(string));
			dt.Columns.Add("CreatedByUserId", typeof(string));
			dt.Columns.Add("CreatedByUserEmail", typeof(string));
			dt.Columns.Add("ModifiedByUserId", typeof(string));
			dt.Columns.Add("ModifiedByUserEmail", typeof(string));

			search = search?.ToLower();

			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				var _360ViewerFiles = context._360ViewerFiles;
				// Inner join: a file with no FolderContents entry produces no pair and never
				// appears.
				var test = _360ViewerFiles.SelectMany(vf => context.FolderContents.Where(fc => fc.ContentId == vf.Id), (vf, fc) => new { vf, fc });
				var t2 = test.SelectMany(a => context.Folders.Where(f => f.Id == a.fc.FolderId).DefaultIfEmpty(), (a, f) => new { a.vf, f });
				// Distinct collapses several content entries that point to the same folder.
				// Dropping null folders removes entries whose FolderId matches no folder, so each
				// remaining pair has both a file and a folder.
				var t3 = t2.Distinct().Where(r => r.f != null);

				// Both sides are lowered, so a term matches either the file name or the folder
				// name regardless of case.
				if (!string.IsNullOrWhiteSpace(search)) {
					search = search.ToLower();
					t3 = from a in t3
						 where a.vf.Name.ToLower().Contains(search) || a.f.Name.ToLower().Contains(search)
						 select a;
				}

				// Only the keys Name and Folder are read, and other keys are ignored; each value
				// goes through ToString, so it must not be null.
				if (filter != null) {
					if (filter.ContainsKey("Name")) {
						var val = filter["Name"].ToString();
						t3 = from a in t3
							 where a.vf.Name.ToLower().Contains(val.ToLower())
							 select a;
					}

					if (filter.ContainsKey("Folder")) {
						var val = filter["Folder"].ToString();
						t3 = from a in t3
							 where a.f.Name.ToLower().Contains(val.ToLower())
							 select a;
					}
				}

				// Counted after filtering but before paging, so the pager gets the full total: 53
				// matches with offset 50 and limit 10 give allItemCount 53 and 3 rows.
				allItemCount = t3.Count();
				// sortOrder must not be null. Any value starting with desc sorts descending, and
				// anything else sorts ascending. An unknown sortField falls back to ModifiedDate,
				// so an ordering is always in place before Skip, as EF requires.
				if (sortOrder.StartsWith("desc")) {
					switch (sortField) {
						case "Id":
							t3 = t3.OrderByDescending(a => a.vf.Id);
							break;
						case "Name":
							t3 = t3.OrderByDescending(a => a.vf.Name);
							break;
						case "FileSize":
							t3 = t3.OrderByDescending(a => a.vf.FileSize);
							break;
						case "ModifiedDate":
							t3 = t3.OrderByDescending(a => a.vf.ModifiedDate);
							break;
						case "FolderId":
							t3 = t3.OrderByDescending(a => a.f.Id);
							break;
						case "Folder":
							t3 = t3.OrderByDescending(a => a.f.Name);
							break;
						default:
							t3 = t3.OrderByDescending(a => a.vf.ModifiedDate);
							break;
					}
				}
				else {
					switch (sortField) {
						case "Id":
							t3 = t3.OrderBy(a => a.vf.Id);
							break;
						case "Name":
							t3 = t3.OrderBy(a => a.vf.Name);
							break;
						case "FileSize":
							t3 = t3.OrderBy(a => a.vf.FileSize);
							break;
						case "ModifiedDate":
							t3 = t3.OrderBy(a => a.vf.ModifiedDate);
							break;
						case "FolderId":
							t3 = t3.OrderBy(a => a.f.Id);
							break;
						case "Folder":
							t3 = t3.OrderBy(a => a.f.Name);
							break;
						default:
							t3 = t3.OrderBy(a => a.vf.ModifiedDate);
							break;
					}
				}

				// Passing -1 for offset or for limit switches off that half of paging.
				if (offset != -1) {
					t3 = t3.Skip(offset);
				}

				if (limit != -1) {
					t3 = t3.Take(limit);
				}

				foreach (var vf in t3)
				{
					// break ends the whole loop, not just this row.
					if (vf.vf == null)
						break;

					var row = dt.Rows.Add();
					row["Id"] = vf.vf.Id;
					row["Name"] = vf.vf.Name;
					row["Description"] = vf.vf.Description;
					// The query sorted on the numeric size; the column only holds its text.
					row["FileSize"] = vf.vf.FileSize.ToString();
					row["ModifiedDate"] = vf.vf.ModifiedDate;
					row["Folder"] = "Orphaned";
					row["Permission"] = Enum.GetName(typeof(FolderPermissionLevel), FolderPermissionLevel.None);
					if (vf.f != null)
					{
						row["Folder"] = vf.f.Name;
						row["FolderId"] = vf.f.Id;
						// The permission is looked up separately for every row, using the same
						// open context.
						row["Permission"] = Enum.GetName(typeof(FolderPermissionLevel), GetFolderUserPermission(context, vf.f.Id, userId, false));
					}
					if (vf.vf.CreatedBy != null) {
						row["CreatedByUserId"] = vf.vf.CreatedBy;
					}
					if (vf.vf.ModifiedBy != null) {
						row["ModifiedByUserId"] = vf.vf.ModifiedBy;
					}
					row["ImageIds"] = vf.vf.ImageInfo;
					row.AcceptChanges();
				}

				// Runs after the paged query is fully read, with one Users query per non-null id,
				// so a page of 10 rows with both ids set costs up to 20 extra queries.
				for (int x = 0; x < dt.Rows.Count; x++) {
					DataRow dr = dt.Rows[x];
					var createdBy = dr["CreatedByUserId"] as string;
					var modifiedBy = dr["ModifiedByUserId"] as string;

					if (createdBy != null) {
						dr["CreatedByUserEmail"] = context.Users.Where(a => a.Id == createdBy).Select(a => a.Email).FirstOrDefault();
					}
					if (modifiedBy != null) {
						dr["ModifiedByUserEmail"] = context.Users.Where(a => a.Id == modifiedBy).Select(a => a.Email).FirstOrDefault();
					}
				}
			}
			return dt;
		}
	}
}
