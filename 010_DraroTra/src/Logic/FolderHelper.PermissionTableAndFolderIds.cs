/*
 * Builds folder-tree and permission DataTables from the application database and reads the
 * well-known folder ids. The tree builders add one row per subfolder and per selected content kind
 * under a folder, recursing into subfolders on request, and return how many content rows they
 * added. The permission code turns posted form fields into one permission per user, and lists a
 * folder's permission entries as user, all-users, region and role rows.
 * GetFolderIdsUserCanReadFrom joins the Common, personal and project tree tables into a single id
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;

using DraroTra.Models;
using DraroTra.EFContext.Application;

using DraroTra.EFModels;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.FileStore;
using DraroTra.EFModels.ModelTree;
using DraroTra.EFModels.StructureGuides;
using DraroTra.EFModels.NonProcFiles;
using DraroTra.EFModels.QrCodes;
using DraroTra.EFModels.Scans;
using DraroTra.EFModels.Viewer360;
using DraroTra.Controllers;

namespace DraroTra.Logic
{
	public static partial class FolderHelper
	{
		/// <summary>
		/// Pairs the folder's non-folder content ids with QR code image targets of the same Id;
		/// content ids with no matching target give no row. Each match adds a row parented to
		/// folderId, and the returned count is the number of rows added.
		/// </summary>
		private static int AddFolderQrCodeImageTargetToTreeDataTable(ApplicationDbContext context, DataTable dt, string folderId)
		{
			int count = 0;
			var qrImages = from fc in context.FolderContents
						   where fc.FolderId == folderId && fc.IsFolder == false
						   select fc.ContentId;

			var qrImageInfo = from fcid in qrImages
							  from q in context.QrCodeImageTargets.Where(a => a.Id == fcid)
							  select new
							  {
								  Id = q.Id,
								  Name = q.Name
							  };

			foreach (var qi in qrImageInfo)
			{
				DataRow newRow = dt.Rows.Add();

				newRow[DTCOL_ID] = qi.Id;
				newRow[DTCOL_NAME] = qi.Name;
				newRow[DTCOL_TYPE] = DTTYPEVAL_QRCODEIMAGETARGET;
				newRow[DTCOL_PARENTID] = folderId;

				count++;
			}

			return count;
		}

		/// <summary>
		/// Subfolder rows are not counted; only the content helpers' returns are summed, so with
		/// recursive set the result is the content-row total for this folder and all its
		/// descendants.
		/// </summary>
		private static int AddFolderContentToTreeDataTable(
			ApplicationDbContext context, 
			DataTable dt, 
			string folderId,
			bool recursive,
			bool contentCounts,
			bool getModels,
			bool getGuides,
			bool getNonProc,
			bool getScanData,
			bool get360Viewer,
			bool getQrImgTargets)
		{
			int count = 0;
			List<string> allFolders = new List<string>();

			string typeVal = DTTYPEVAL_SUBFOLDER;

			var folders = GetChildFolders(context, folderId);
			foreach (var folder in folders)
			{
				DataRow newRow = dt.Rows.Add();

				newRow[DTCOL_ID] = folder.Id;
				newRow[DTCOL_NAME] = folder.Name;
				newRow[DTCOL_TYPE] = typeVal;

				// The parent id is filled only in recursive mode, so a flat listing leaves
				// subfolder rows without a parent.
				if (recursive)
				{
					newRow[DTCOL_PARENTID] = folderId;
				}

				if (contentCounts)
				{
					newRow[DTCOL_CONTENTCOUNTS] = GetContentTypeCountForFolder(context, folder.Id);
				}

				// Subfolder ids are collected here so recursion runs only after this folder's own
				// content rows are added.
				allFolders.Add(folder.Id);
			}

			if (getModels)
			{
				count += AddFolderModelsToTreeDataTable(context, dt, folderId);
			}

			if(getGuides)
			{
				count += AddFolderGuideToTreeDataTable(context, dt, folderId);
			}

			if (getNonProc)
			{
				count += AddFolderNonProcFileToTreeDataTable(context, dt, folderId);
			}

			if (getScanData)
			{
				count += AddFolderScanDataToTreeDataTable(context, dt, folderId);
			}

			if (get360Viewer)
			{
				count += AddFolder360ViewerToTreeDataTable(context, dt, folderId);
			}

			if (getQrImgTargets)
			{
				count += AddFolderQrCodeImageTargetToTreeDataTable(context, dt, folderId);
			}

			if (recursive)
			{
				// Each child is walked depth-first with the same flags, so its rows follow all of
				// this folder's rows.
				foreach(string childFolder in allFolders)
				{
					count += AddFolderContentToTreeDataTable(
						context, 
						dt, 
						childFolder,
						true,
						contentCounts,
						getModels,
						getGuides,
						getNonProc,
						getScanData,
						get360Viewer,
						getQrImgTargets);
				}
			}

			return count;
		}

		/// <summary>
		/// Returns false when no role has this exact name, as well as when the role exists but the
		/// user is not a member.
		/// </summary>
		public static bool IsUserInRole(ApplicationDbContext context, string userId, string role)
		{
			bool match = false;

			var roleObj = context.Roles.Where(a => a.Name == role).FirstOrDefault();
			if (roleObj != null)
			{
				match = roleObj.Users.Where(a => (a.UserId == userId)).Any();
			}

			return match;
		}

		/// <summary>
		/// Turns indexed Name/Value form pairs into (userId, level) pairs, dropping blank user ids,
		/// unknown levels and None, and keeping at most one entry per user.
		/// </summary>
		public static List<KeyValuePair<string, FolderPermissionLevel>> ParseFolderUserPermissionsFromFormDataNvc(NameValueCollection nvc)
		{
			string[] folderPermissions = Enum.GetNames(typeof(FolderPermissionLevel));

			var updatedPermissions = new List<KeyValuePair<string, FolderPermissionLevel>>();
			// The indices are taken from the name fields present, so gaps and indices above the
			// form's field count are allowed.
			foreach (int i in WebApiHelper.GetIndicesFromNvc(nvc, "FolderUserPermission_Name_"))
			{
				var permNameKey = string.Format("FolderUserPermission_Name_{0}", i);
				var permLevelKey = string.Format("FolderUserPermission_Value_{0}", i);

				string userId = WebApiHelper.GetValuesFromNvc(nvc, permNameKey).FirstOrDefault();

				string permValStr = WebApiHelper.GetValuesFromNvc(nvc, permLevelKey).FirstOrDefault();

				// The level must equal an enum member name exactly, so numeric strings or
				// differently cased names are rejected even though TryParse would accept some of
				// them.
				if (!string.IsNullOrWhiteSpace(userId) && folderPermissions.Contains(permValStr))
				{
					FolderPermissionLevel perm = FolderPermissionLevel.None;
					if (!Enum.TryParse<FolderPermissionLevel>(permValStr, out perm))
					{
						perm = FolderPermissionLevel.None;
					}
					if (perm != FolderPermissionLevel.None)
					{
						var pair = new KeyValuePair<string, FolderPermissionLevel>(userId, perm);
						updatedPermissions.Add(pair);
					}
				}
			}

			// look for duplicates
			string[] uIds = updatedPermissions.Select(a => a.Key).Distinct().ToArray();
			// A shorter distinct list means at least one user id was posted more than once.
			if (uIds.Length < updatedPermissions.Count)
			{
				// we do have some duplicates...
				List<KeyValuePair<string, FolderPermissionLevel>> onlyMaxAccessPerms = new List<KeyValuePair<string, FolderPermissionLevel>>();
				foreach (string userId in uIds)
				{
					var allPermsForUser = updatedPermissions.Where(a => a.Key == userId).ToArray();
					if (allPermsForUser.Length == 1)
					{
						onlyMaxAccessPerms.Add(allPermsForUser[0]);
					}
					else
					{
						// arbitrarily choose one with maximum access
						FolderPermissionLevel maxLevel = allPermsForUser.Select(a => a.Value).OrderByDescending(x => x).FirstOrDefault();
						onlyMaxAccessPerms.Add(new KeyValuePair<string, FolderPermissionLevel>(userId, maxLevel));
					}
				}
				updatedPermissions = onlyMaxAccessPerms;
			}

			return updatedPermissions;
		}

		/// <summary>
		/// Every column is a string column; rows are added in four groups: profile users, the "All"
		/// entry, region entries, then ids containing "@".
		/// </summary>
		public static DataTable GetFolderUserPermissionDatatable(ApplicationDbContext context, string folderId)
		{
			DataTable dt = new DataTable("Permissions");

			dt.Columns.Add(DTCOL_USERID, typeof(string));
			dt.Columns.Add(DTCOL_EMAIL, typeof(string));
			dt.Columns.Add(DTCOL_CONTACTNAME, typeof(string));
			dt.Columns.Add(DTCOL_COMPANYNAME, typeof(string));
			dt.Columns.Add(DTCOL_DEPARTMENT, typeof(string));
			dt.Columns.Add(DTCOL_PERMISSION, typeof(string));

			var permissions = context.FolderUserPermissions.Where(fup => fup.FolderId == folderId);
			// The join keeps only permissions whose UserId matches a UserProfiles Id, so entries
			// without a profile appear only in the later groups.
			var profiles = from fup in permissions
						   from up in context.UserProfiles.Where(a => a.Id == fup.UserId)
						   select new
						   {
							   UserId = fup.UserId,
							   PermissionLevel = fup.PermissionLevel,
							   ContactName = up.ContactName,
							   CompanyName = up.CompanyName,
							   Department = up.Department,
							   EmailAddress = up.EmailAddress
						   };

			foreach(var p in profiles)
			{
				var newRow = dt.Rows.Add();

				newRow[DTCOL_USERID] = p.UserId;
				newRow[DTCOL_EMAIL] = p.EmailAddress;
				newRow[DTCOL_CONTACTNAME] = p.ContactName;
				newRow[DTCOL_COMPANYNAME] = p.CompanyName;
				newRow[DTCOL_DEPARTMENT] = p.Department;
				newRow[DTCOL_PERMISSION] = p.PermissionLevel;
			}

			// Only the first "All" entry is shown, and its row leaves the email, company and
			// department columns empty.
			var allPermission = context.FolderUserPermissions.Where(fup => fup.FolderId == folderId && fup.UserId == "All").FirstOrDefault();
			if(allPermission != null)
			{
				var newRow = dt.Rows.Add();

				newRow[DTCOL_USERID] = "All";
				newRow[DTCOL_CONTACTNAME] = "All Users";
				newRow[DTCOL_PERMISSION] = allPermission.PermissionLevel;
			}

			var isoCodesForRegion = CountrySelectionHelper.GetInstance().GetListOfPrefixedISOCodes();
			// Only permission user ids found in the helper's prefixed ISO code list are taken, and
			// the contact name is built from the country name the helper returns for that id.
			List<FolderUserPermission> regionPermissions = context.FolderUserPermissions
				.Where(fup => isoCodesForRegion.Contains(fup.UserId) && fup.FolderId == folderId)
				.ToList();
			foreach (var regionPermission in regionPermissions)
			{
				string region = CountrySelectionHelper.GetInstance().GetCountryNameFromStrippedIsoCode(regionPermission.UserId);
				var newRow = dt.Rows.Add();

				newRow[DTCOL_USERID] = regionPermission.UserId;
				newRow[DTCOL_CONTACTNAME] = "Users from " + region;
				newRow[DTCOL_PERMISSION] = regionPermission.PermissionLevel;
			}

			var roleBasePermissions = context.FolderUserPermissions
				.Where(fup => (fup.FolderId == folderId) && fup.UserId.Contains("@"));

			foreach (var roleBasePermission in roleBasePermissions)
			{
				// The length check keeps Substring(6) in range; a six-character id gives an empty
				// name, and a ten-character id keeps its last four characters.
				if(roleBasePermission.UserId.Length >= 6)
				{
					string roleName = roleBasePermission.UserId.Substring(6);
					var newRow = dt.Rows.Add();

					newRow[DTCOL_USERID] = roleBasePermission.UserId;
					newRow[DTCOL_CONTACTNAME] = roleName;
					newRow[DTCOL_PERMISSION] = roleBasePermission.PermissionLevel;
				}
			}

			return dt;
		}

		/// <summary>
		/// Returns null when no ownerless folder named "Common" exists; EnsureCommonFolder creates
		/// one, so calling it first gives this method an id to find.
		/// </summary>
		public static string GetCommonFolderId(ApplicationDbContext context)
		{
			var result = context.Folders
				.Where(a => (a.Owner == null) && (a.Name == "Common"))
				.Select(a => a.Id).FirstOrDefault();

			return result;
		}

		public static void EnsureCommonFolder(ApplicationDbContext context)
		{
			bool commonFolderIdExists = context.Folders
				.Where(a => (a.Owner == null) && (a.Name == "Common"))
				.Select(a => a.Id).Any();
			// The new folder gets a fresh GUID string id and is saved at once, so later queries on
			// this context see it.
			if (!commonFolderIdExists)
			{
				context.Folders.Add(new EFModels.FolderStructure.Folder()
				{
					Id = Guid.NewGuid().ToString(),
					Name = "Common",
					Description = "A shared resource for all",
					Owner = null
				});
				context.SaveChanges();
			}
		}

		/// <summary>
		/// Returns the id of the first folder owned by the user, or null for a null user id or a
		/// user who owns none.
		/// </summary>
		public static string GetUserFolderId(ApplicationDbContext context, string userId)
		{
			if (userId == null) return null;
			var result = context.Folders
				.Where(a => a.Owner == userId)
				.Select(a => a.Id)
				.FirstOrDefault();

			return result;
		}

		public static string[] GetFolderIdsUserCanReadFrom(ApplicationDbContext context, string userId)
		{
			List<string> allFolderIds = new List<string>();
			var commonTable = GetCommonFoldersTreeDataTableForUser(context, userId, FolderPermissionLevel.Read);
			var userFolderTable = GetCurrentUserFoldersTreeDataTableForUser(context, userId);
			var projectFolderTable = GetProjectFoldersTreeDataTableForUser(context, userId, FolderPermissionLevel.Read);

			// Ids are read from the DTCOL_ID column; a cell that is not a string gives null
			// through the as cast.
			allFolderIds.AddRange(commonTable.Rows.Cast<DataRow>().Select(a => a[DTCOL_ID] as string));
			allFolderIds.AddRange(userFolderTable.Rows.Cast<DataRow>().Select(a => a[DTCOL_ID] as string));
			allFolderIds.AddRange(projectFolderTable.Rows.Cast<DataRow>().Select(a => a[DTCOL_ID] as string));

			// The three lists are joined without removing repeats, so an id present in more than
			// one table appears once per table.
			return allFolderIds.ToArray();
		}
	}

}
