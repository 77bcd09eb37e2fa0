/*
 * Prepares the values the 360 viewer page's markup reads: a root-relative URL prefix, permission
 * flags from the user's roles, and JSON folder-tree arrays. Page_Load first sets the flags from
 * roles and app settings. Only when the user may upload and sub-folders are enabled does it open
 * one ApplicationDbContext, turn each FolderHelper folder table into a list of id/parent/text
 * objects, and serialize that list with Json.NET. Each tree string keeps its "[]" default when its
 * branch is skipped, so the page always receives a JSON array.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.ModelBinding;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using Microsoft.AspNet.Identity;
using DraroTra.EFModels.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DraroTra.ARWebServer.Data
{
    public class _360Viewer : System.Web.UI.Page
    {
        public string urlPrefix = null;

        /// <summary>
        /// Public so the .aspx markup can read them; each starts false and only Page_Load raises
        /// it.
        /// </summary>
        public bool canUpload = false;
        public bool canEditDelete = false;
        public bool canDownload = false;
        public bool canDownloadAs = false;
        public bool enableSubFolders = false;

        // Injected values, default to "[]"
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Application root as a client URL without the trailing slash, so markup can append
            // paths that begin with "/": "/app/" becomes "/app", and a site at the root gives an
            // empty string.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            // Admin, SubAdmin and CadFileUploader get these rights first; the role chain below
            // keeps edit rights to those roles.
            canEditDelete = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
            // Download rights follow the same three roles as edit rights, while canDownloadAs is
            // granted to every visitor, anonymous ones included.
            canDownload = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
            canDownloadAs = true;

            // The id is only used inside the canUpload branch, and no anonymous user can reach
            // that branch because it needs one of the three roles.
            string currentUserIdent = User.Identity.GetUserId();


            bool useCommon = true;
            bool tmpx = false;
            // TryParse leaves tmpx false when the value is missing or unparsable, so the Common
            // tree stays in use unless the setting parses as true, ignoring case, as with "True"
            // or "true".
            bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out tmpx);
            if (tmpx) { useCommon = false; }

            bool useOthers = true;
            bool tmpy = false;
            // Same pattern: other users' folders are offered unless this setting parses as true.
            bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out tmpy);
            if (tmpy) { useOthers = false; }


            enableSubFolders = false;
            Boolean.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
            enableSubFolders = false;//not ready yet

            // Set permissions based on role
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                // Admin, SubAdmin and CadFileUploader all end with upload and edit rights, so a
                // user holding several of these roles gets the same result from whichever branch
                // matches first.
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
                // Authenticated user but not a CadFileUploader
                canEditDelete = false;
            }

            if (canUpload)
            {
                // One context serves all four FolderHelper queries and is disposed when the branch
                // ends.
                using (var dbContext = new ApplicationDbContext())
                {
                    if (enableSubFolders)
                    {
                        //Add the Projects nodes
                        var datatableProjects = FolderHelper.GetProjectFoldersTreeDataTableForUser(dbContext, currentUserIdent, FolderHelper.FolderPermissionLevel.ReadWrite);
                        // Each row becomes an {id, parent, text} object. A ParentId of DBNull or
                        // null is replaced by "#", so that folder becomes a top-level node; for
                        // example, a row with ParentId null and Name "Site A" yields parent "#"
                        // and text "Site A".
                        var projectsData = new List<Dictionary<string, object>>();
                        foreach (DataRow row in datatableProjects.Rows)
                        {
                            var item = new Dictionary<string, object>();
                            item.Add("id", row["Id"]);
                            item.Add("parent", row["ParentId"] == DBNull.Value || row["ParentId"] == null ? "#" : row["ParentId"]);
                            item.Add("text", row["Name"]);
                            projectsData.Add(item);
                        }
                        // An empty table serializes to "[]", the same as the field default.
                        jsTreeData_Projects = Newtonsoft.Json.JsonConvert.SerializeObject(projectsData) ?? "[]";


                        // Add the Shared Folders nodes
                        if (useCommon)
                        {
                            // Shared, project and other-user folders are requested at ReadWrite
                            // level; the user's own folders are queried without a level.
                            var datatableShared = FolderHelper.GetCommonFoldersTreeDataTableForUser(dbContext, currentUserIdent, FolderHelper.FolderPermissionLevel.ReadWrite);
                            var sharedData = new List<Dictionary<string, object>>();
                            foreach (DataRow row in datatableShared.Rows)
                            {
                                var item = new Dictionary<string, object>();
                                item.Add("id", row["Id"]);
                                item.Add("parent", row["ParentId"] == DBNull.Value || row["ParentId"] == null ? "#" : row["ParentId"]);
                                item.Add("text", row["Name"]);
                                sharedData.Add(item);
                            }
                            jsTreeData_Common = Newtonsoft.Json.JsonConvert.SerializeObject(sharedData) ?? "[]";
                        }

                        // Add the User nodes
                        var datatableUser = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(dbContext, currentUserIdent);
                        var userData = new List<Dictionary<string, object>>();
                        foreach (DataRow row in datatableUser.Rows)
                        {
                            var item = new Dictionary<string, object>();
                            item.Add("id", row["Id"]);
                            item.Add("parent", row["ParentId"] == DBNull.Value || row["ParentId"] == null ? "#" : row["ParentId"]);
                            item.Add("text", row["Name"]);
                            userData.Add(item);
                        }
                        jsTreeData_User = Newtonsoft.Json.JsonConvert.SerializeObject(userData) ?? "[]";

                        // Add the Other Users nodes
                        if (useOthers)
                        {
                            // Skipped when RemoveUploadToAnotherUsersFolderFromUploadPage parses
                            // as true, which leaves jsTreeData_OtherUsers as "[]".
                            var datatableOtherUsers = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(dbContext, currentUserIdent, FolderHelper.FolderPermissionLevel.ReadWrite);
                            var otherUsersData = new List<Dictionary<string, object>>();
                            foreach (DataRow row in datatableOtherUsers.Rows)
                            {
                                var item = new Dictionary<string, object>();
                                item.Add("id", row["Id"]);
                                item.Add("parent", row["ParentId"] == DBNull.Value || row["ParentId"] == null ? "#" : row["ParentId"]);
                                item.Add("text", row["Name"]);
                                otherUsersData.Add(item);
                            }
                            jsTreeData_OtherUsers = Newtonsoft.Json.JsonConvert.SerializeObject(otherUsersData) ?? "[]";
                        }

                    }//end if (enableSubFolders)
                }//end using dbContext
            }//end if canUpload

        }//end Page_Load
    }//end class
}//end namespace
