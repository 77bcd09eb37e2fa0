/*
 * Prepares the state for the non-processed files page. It sets upload and edit flags from roles,
 * checks whether any external scan directory is configured, and builds folder tree JSON and the
 * option markup for the file type selector. Database work runs only for users who can upload, and
 * folder trees are built only when sub-folders are enabled; otherwise every tree field stays "[]".
 * Configuration flags are read before the database block because enableSubFolders, useCommonFolder
 * and useOtherUserUploadPage decide which queries run. The type options are built on every request
 * regardless of role.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Script.Serialization;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Newtonsoft.Json;

namespace DraroTra.ARWebServer.Data
{
    public partial class NonProcFiles : System.Web.UI.Page
    {
        #region Protected Members
        /// <summary>
        /// Client-relative application root with the trailing slash removed.
        /// </summary>
        public string urlPrefix;

        /// <summary>
        /// These stay "[]" unless the user can upload and sub-folders are enabled.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        public bool canUpload;
        public bool canEditDelete;

        /// <summary>
        /// True when at least one of the three external directory settings lists a directory; only
        /// evaluated for uploaders.
        /// </summary>
        public bool canRescanExternalDirectories;

        public bool enableSubFolders;
        /// <summary>
        /// Starts empty and is filled at the end of every Page_Load.
        /// </summary>
        public string nonProcTypeOptionsHtmlMarkup = "";
        #endregion Protected Members

        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            canUpload = false;
            canEditDelete = false;

            canEditDelete = false;

            var currentUserId = User.Identity.GetUserId();

            var useCommonFolder = true;
            var useOtherUserUploadPage = true;

            var DisableUseOfCommonFolder = false;
            // Only an explicit true disables the common folder; the same holds for the other-user
            // setting below.
            if (bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out DisableUseOfCommonFolder) && DisableUseOfCommonFolder)
            {
                useCommonFolder = false;
            }

            var RemoveUploadToAnotherUsersFolderFromUploadPage = false;

            if (bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out RemoveUploadToAnotherUsersFolderFromUploadPage) && RemoveUploadToAnotherUsersFolderFromUploadPage)
            {
                useOtherUserUploadPage = false;
            }

            enableSubFolders = false;
            // Read before the database block because it decides whether any tree query runs.
            bool.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            // Admins, sub-admins and CAD file uploaders get the same grants; other signed-in users
            // can only edit and delete, and anonymous users get neither.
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

            // Only uploaders touch the database; everyone else keeps the rescan flag false and all
            // trees empty.
            if (canUpload)
            {
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    // The loop looks up each pair's first element as a settings name, in the order
                    // listed.
                    var exernalScannDirectorySettingsNameList = new[]
                    { 
                        new[]{"NonProcExternalScanDataDirectories", "ScanData"},
                        new[]{"NonProcExternalDocumentDirectories", "Document"},
                        new[]{"NonProcExternalGuideMediaDirectories", "GuideMedia"},
                    };

                    foreach(var exernalScannDirectorySettingsName in exernalScannDirectorySettingsNameList)
                    {
                        string scanDirCSV = null;

                        var settingName = exernalScannDirectorySettingsName[0];

                        // The return value reports whether the setting was found, and its value
                        // comes back through the ref argument.
                        if (TesSettingsHelper.GetValueByName(applicationDbContext, settingName, ref scanDirCSV))
                        {
                            // Empty entries are dropped, so "A,,B" gives two directories, while
                            // "," or an empty value gives none and the search moves on to the next
                            // setting.
                            var dirs = (scanDirCSV ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            if (dirs.Length > 0)
                            {
                                canRescanExternalDirectories = true;
                                // One configured directory is enough, so the loop stops at the
                                // first setting that has one.
                                break;
                            }
                        }
                    }
                    
                    // Each tree below maps rows the same way: Id, ParentId (or "#" when absent)
                    // and Name become id, parent and text.
                    if (this.enableSubFolders)
                    {
                        var serializer = new JavaScriptSerializer();

                        // Project folders are limited to those the user can read and write.
                        var projectFolderDatatable = FolderHelper.GetProjectFoldersTreeDataTableForUser(applicationDbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);

                        var data = new List<Dictionary<string, object>>();
                        foreach (DataRow row in projectFolderDatatable.Rows)
                        {
                            var dict = new Dictionary<string, object>();

                            dict.Add("id", row["Id"]);
                            dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                            dict.Add("text", row["Name"]);

                            data.Add(dict);
                        }

                        jsTreeData_Projects = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None) ?? "[]";

                        if (useCommonFolder)
                        {
                            var commonFolderDatatable = FolderHelper.GetCommonFoldersTreeDataTableForUser(applicationDbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);

                            var commonFolderDatatableData = new List<Dictionary<string, object>>();
                            foreach (DataRow row in commonFolderDatatable.Rows)
                            {
                                var dict = new Dictionary<string, object>();

                                dict.Add("id", row["Id"]);
                                dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                dict.Add("text", row["Name"]);

                                commonFolderDatatableData.Add(dict);
                            }

                            jsTreeData_Common = JsonConvert.SerializeObject(commonFolderDatatableData, Newtonsoft.Json.Formatting.None) ?? "[]";
                        }

                        {
                            // The user's own folders are always loaded here and take no permission
                            // level.
                            var currentUserFolderDatatable = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(applicationDbContext, currentUserId);

                            var currentUserFolderDatatableData = new List<Dictionary<string, object>>();
                            foreach (DataRow row in currentUserFolderDatatable.Rows)
                            {
                                var dict = new Dictionary<string, object>();

                                dict.Add("id", row["Id"]);
                                dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                dict.Add("text", row["Name"]);

                                currentUserFolderDatatableData.Add(dict);
                            }

                            jsTreeData_User = JsonConvert.SerializeObject(currentUserFolderDatatableData, Newtonsoft.Json.Formatting.None) ?? "[]";
                        }

                        if (useOtherUserUploadPage)
                        {
                            // Other users' folders are loaded only when configuration does not
                            // remove that option.
                            var datatable = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(applicationDbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);

                            var datatableData = new List<Dictionary<string, object>>();
                            foreach (DataRow row in datatable.Rows)
                            {
                                var dict = new Dictionary<string, object>();

                                dict.Add("id", row["Id"]);
                                dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                dict.Add("text", row["Name"]);

                                datatableData.Add(dict);
                            }

                            jsTreeData_OtherUsers = JsonConvert.SerializeObject(datatableData, Newtonsoft.Json.Formatting.None) ?? "[]";
                        }
                    }
                }
            }

            // Keys become option values and the strings become the visible labels.
            var typeDict = new Dictionary<string, string>();
            typeDict.Add("ScanData", "Scan Data");
            typeDict.Add("Document", "Document");
            typeDict.Add("GuideMedia", "Guide Media");
            typeDict.Add("SnapToImage", "SnapTo Image");
            typeDict.Add("360ViewerImage", "360 Viewer Image");
            typeDict.Add("ARMarkerImage", "AR Marker Image");
            typeDict.Add("MaterialPallet", "Material Pallet");


            {
                var sb = new StringBuilder();

                // The empty-valued first option lets the user leave the type unset.
                sb.Append("<option value=''>--- Not Specified ---</option>");
                foreach(var pair in typeDict)
                {
                    // For example "360ViewerImage" yields <option value='360ViewerImage'>360
                    // Viewer Image</option>.
                    sb.AppendFormat("<option value='{0}'>{1}</option>", pair.Key, pair.Value);
                }

                nonProcTypeOptionsHtmlMarkup = sb.ToString();
            }
        }

        #endregion Event Handlers


    }
}
