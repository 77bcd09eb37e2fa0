/*
 * Prepares the permission flags and optional jsTree folder data for the QR code image targets
 * page. Page_Load reads three app settings and derives upload and edit rights from roles. When
 * EnableSubFolders is true, it loads four folder trees from one database context and serializes
 * each to JSON for the page's script. The trees are built for any caller once sub-folders are
 * enabled, whatever the upload flag says, and each tree field otherwise stays "[]".
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.ClusterCache;
using DraroTra.EFModels.JobManagement;
using DraroTra.EFModels.ModelData;
using DraroTra.EFModels.ResultCacheStorage;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data
{
    public class QrCodeImageTargets : System.Web.UI.Page
    {
        /// <summary>
        /// Each tree starts as an empty JSON array, so the page gets valid JSON when sub-folders
        /// are off or a tree is skipped.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        public string urlPrefix;

        public bool canUpload;
        public bool canEditDelete;
        public bool canRescanExternalDirectories;
        public bool enableSubFolders;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // Both rights start false, so an anonymous request ends with neither.
            canUpload = false;
            canEditDelete = false;
            canEditDelete = false;
            string ownerUserId = User.Identity.GetUserId();
            bool showCommonFolders = true;
            bool showOtherUsersFolders = true;

            bool config_value_DisableUsesOfCommonFolder = false;
            // TryParse fails on a missing or malformed value, so common folders are hidden only
            // when the setting parses as true.
            if (bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out config_value_DisableUsesOfCommonFolder) && config_value_DisableUsesOfCommonFolder)
            {
                showCommonFolders = false;
            }

            bool config_value_RemoveUploadToAnotherUsersFolder = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out config_value_RemoveUploadToAnotherUsersFolder) && config_value_RemoveUploadToAnotherUsersFolder)
            {
                showOtherUsersFolders = false;
            }

            enableSubFolders = false;
            // A missing or non-boolean setting leaves enableSubFolders false, so no database work
            // happens and all trees stay "[]".
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            // Roles are checked in order: Admin or SubAdmin, then CadFileUploader, and both gain
            // upload and edit rights; any other signed-in user may edit or delete but not upload.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canUpload = true;
                canEditDelete = true;
            }
            else if (User.IsInRole("CadFileUploader"))
            {
                canUpload = true;
                canEditDelete = true;
            }
            else if (User.Identity.IsAuthenticated)
            {
                canEditDelete = true;
            }

            if (enableSubFolders)
            {
                var serializer = new JavaScriptSerializer();

                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    //get user project and common folders for jsTree
                    DataTable projectsTable = FolderHelper.GetProjectFoldersTreeDataTableForUser(db, ownerUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
                    // Each row becomes a flat jsTree node with id, parent and text, and a null or
                    // DBNull ParentId maps to "#", the jsTree root marker; e.g. a top-level folder
                    // gets parent "#".
                    var projectsTreeData = new List<Dictionary<string, object>>();
                    foreach (DataRow row in projectsTable.Rows)
                    {
                        var dict = new Dictionary<string, object>();
                        dict.Add("id", row["Id"]);
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);
                        projectsTreeData.Add(dict);
                    }
                    // An empty table serializes to "[]", and the ?? fallback keeps "[]" if
                    // serialization ever returns null.
                    this.jsTreeData_Projects = JsonConvert.SerializeObject(projectsTreeData, Newtonsoft.Json.Formatting.None) ?? "[]";

                    if (showCommonFolders)
                    {
                        // Common folders are fetched at ReadWrite level, and only when
                        // DisableUseOfCommonFolder does not parse as true.
                        DataTable commonFolderTble = FolderHelper.GetCommonFoldersTreeDataTableForUser(db, ownerUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
                        var commonFoldersTreeData = new List<Dictionary<string, object>>();
                        foreach (DataRow row in commonFolderTble.Rows)
                        {
                            var dict = new Dictionary<string, object>();
                            dict.Add("id", row["Id"]);
                            dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                            dict.Add("text", row["Name"]);
                            commonFoldersTreeData.Add(dict);
                        }
                        this.jsTreeData_Common = JsonConvert.SerializeObject(commonFoldersTreeData, Newtonsoft.Json.Formatting.None) ?? "[]";
                    }

                    // The user's own folders take no permission level and are built whenever
                    // sub-folders are enabled.
                    DataTable userFoldersTable = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(db, ownerUserId);
                    var userFoldersTreeData = new List<Dictionary<string, object>>();
                    foreach (DataRow row in userFoldersTable.Rows)
                    {
                        var dict = new Dictionary<string, object>();
                        dict.Add("id", row["Id"]);
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);
                        userFoldersTreeData.Add(dict);
                    }
                    this.jsTreeData_User = JsonConvert.SerializeObject(userFoldersTreeData, Newtonsoft.Json.Formatting.None) ?? "[]";

                    if (showOtherUsersFolders)
                    {
                        // Other users' folders are included unless
                        // RemoveUploadToAnotherUsersFolderFromUploadPage parses as true.
                        DataTable othetUsersFolderTable = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(db, ownerUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
                        var otherUsersFolderTreeData = new List<Dictionary<string, object>>();
                        foreach (DataRow row in othetUsersFolderTable.Rows)
                        {
                            var dict = new Dictionary<string, object>();
                            dict.Add("id", row["Id"]);
                            dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                            dict.Add("text", row["Name"]);
                            otherUsersFolderTreeData.Add(dict);
                        }
                        this.jsTreeData_OtherUsers = JsonConvert.SerializeObject(otherUsersFolderTreeData, Newtonsoft.Json.Formatting.None) ?? "[]";
                    }
                }
            }

        }

    }
}
