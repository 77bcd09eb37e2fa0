/*
 * Prepares the upload page for non-processed files: target folder ids, external back-end server
 * choices, the chunk size, the offered upload destinations and the folder tree JSON. Only Admin,
 * SubAdmin and CadFileUploader users may continue; the role check redirects everyone else to the
 * access-denied page. Two appSettings flags remove the common-folder and other-user destinations.
 * Those flags gate both the radio controls and the queries that fill the matching trees. The
 * project dropdown is filled from the same rows as the project tree, keeping only top-level
 * folders.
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
    public partial class UploadNonProc : System.Web.UI.Page
    {
        #region Protected Members
        public string urlPrefix;

        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        /// <summary>
        /// Set only when the common folder is enabled; otherwise it stays null.
        /// </summary>
        public string commonFolderId;
        public string userFolderId;
        /// <summary>
        /// Defaults to 200 MiB unless UploadChunkSizeBytes parses as an integer.
        /// </summary>
        public int uploadChunkSizeBytes;

        public bool restrictUploadTypes;
        public string acceptFileInputAttribute;

        public bool enableSubFolders;
        /// <summary>
        /// True only when the external helper exists and is set to process files on an external
        /// server.
        /// </summary>
        public bool ProcessExternaly;

        /// <summary>
        /// Stays null when there is no external helper.
        /// </summary>
        public string extServerChoicesHtml;

        /// <summary>
        /// Destination radio controls; Page_Load hides and disables all but the project option,
        /// then re-enables the others for admins.
        /// </summary>
        protected HtmlGenericControl Radio_UploadToCommon;
        protected HtmlGenericControl Radio_UploadToAnotherUser;
        protected HtmlGenericControl Radio_UploadToProject;

        protected DropDownList UserDropdownList;
        protected DropDownList ProjectDropdownList;
        #endregion Protected Members

        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            var useCommonFolder = true;
            var useOtherUserUploadPage = true;

            var DisableUseOfCommonFolder = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out DisableUseOfCommonFolder) && DisableUseOfCommonFolder)
            {
                useCommonFolder = false;
            }

            var RemoveUploadToAnotherUsersFolderFromUploadPage = false;

            if (bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out RemoveUploadToAnotherUsersFolderFromUploadPage) && RemoveUploadToAnotherUsersFolderFromUploadPage)
            {
                useOtherUserUploadPage = false;
            }

            var currentUserId = User.Identity.GetUserId();

            // This context serves only the two folder id lookups; the tree queries open their own
            // later.
            using (var applicationDbContext = new ApplicationDbContext())
            {
                if (useCommonFolder)
                {
                    commonFolderId = FolderHelper.GetCommonFolderId(applicationDbContext);
                }
                userFolderId = FolderHelper.GetUserFolderId(applicationDbContext, currentUserId);
            }

            ProcessExternaly = Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer;

            string selectedChoice = null;
            if (Global.ExternalFileProcessingHelper != null)
            {
                // The first back-end URL is preselected; an empty list gives null, so no option is
                // marked selected.
                selectedChoice = Global.ExternalFileProcessingHelper.BackEndServerUrls.FirstOrDefault();

                extServerChoicesHtml = MakeHtmlChoiceMarkup(Global.ExternalFileProcessingHelper.BackEndServerUrls, selectedChoice);
            }

            // Redirect with endResponse true ends the request here, so the rest of Page_Load runs
            // only for the allowed roles.
            if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader")))
            {
                Response.Redirect("~/Error/AccessDenied", true);
            }

            // 200 * 1024 * 1024 = 209,715,200 bytes.
            uploadChunkSizeBytes = 200 * 1024 * 1024;
            int configuredChunkSizeBytes;
            // A setting that is not a valid integer leaves the default in place.
            if (int.TryParse(ConfigurationManager.AppSettings["UploadChunkSizeBytes"], out configuredChunkSizeBytes))
            {
                uploadChunkSizeBytes = configuredChunkSizeBytes;
            }

            var userManager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

            // Project upload is always offered; common and other-user uploads start hidden and
            // disabled.
            Radio_UploadToCommon.Disabled = true;
            Radio_UploadToCommon.Visible = false;

            Radio_UploadToAnotherUser.Disabled = true;
            Radio_UploadToAnotherUser.Visible = false;

            Radio_UploadToProject.Disabled = false;
            Radio_UploadToProject.Visible = true;

            // Only Admin and SubAdmin can target the common folder or another user's folder, each
            // also subject to its configuration flag.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                if (useCommonFolder)
                {
                    Radio_UploadToCommon.Disabled = false;
                    Radio_UploadToCommon.Visible = true;
                }

                if (useOtherUserUploadPage)
                {
                    Radio_UploadToAnotherUser.Disabled = false;
                    Radio_UploadToAnotherUser.Visible = true;

                    // The current user is excluded, so a lone account has nobody to upload to.
                    var users = userManager.Users.Where(appUser => appUser.Id != currentUserId).ToArray();

                    foreach (var user in users)
                    {
                        // The user name is shown and the user id is the submitted value.
                        var item = new ListItem(user.UserName, user.Id, true);

                        UserDropdownList.Items.Add(item);
                    }

                    // With no other users the option is hidden again, even though it was just
                    // enabled.
                    if (users.Count() == 0)
                    {
                        Radio_UploadToAnotherUser.Disabled = true;
                        Radio_UploadToAnotherUser.Visible = false;
                    }
                }
            }

            var userId = User.Identity.GetUserId();
            using (var applicationDbContext = new ApplicationDbContext())
            {
                var serializer = new JavaScriptSerializer();

                var projectFolderDatatable = FolderHelper.GetProjectFoldersTreeDataTableForUser(applicationDbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);

                var data = new List<Dictionary<string, object>>();
                foreach (DataRow row in projectFolderDatatable.Rows)
                {
                    var dict = new Dictionary<string, object>();

                    dict.Add("id", row["Id"]);
                    // Rows without a parent get "#" as their parent, marking them as top-level
                    // folders.
                    dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                    dict.Add("text", row["Name"]);

                    data.Add(dict);

                    // Only top-level project folders go into the dropdown, while the tree receives
                    // every row.
                    if (row["ParentId"] == DBNull.Value || row["ParentId"] == null)
                    {
                        var item = new ListItem(row["Name"] as string, row["Id"] as string, true);

                        ProjectDropdownList.Items.Add(item);
                    }
                }

                jsTreeData_Projects = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None) ?? "[]";

                if (useCommonFolder)
                {
                    var commonFolderDatatable = FolderHelper.GetCommonFoldersTreeDataTableForUser(applicationDbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);

                    var data2 = new List<Dictionary<string, object>>();
                    foreach (DataRow row in commonFolderDatatable.Rows)
                    {
                        var dict = new Dictionary<string, object>();

                        dict.Add("id", row["Id"]);
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);

                        data2.Add(dict);
                    }

                    jsTreeData_Common = JsonConvert.SerializeObject(data2, Newtonsoft.Json.Formatting.None) ?? "[]";
                }

                {
                    // Own folders are loaded for every allowed user regardless of configuration.
                    var currentUserFolderDatatable = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(applicationDbContext, userId);

                    var data2 = new List<Dictionary<string, object>>();
                    foreach (DataRow row in currentUserFolderDatatable.Rows)
                    {
                        var dict = new Dictionary<string, object>();

                        dict.Add("id", row["Id"]);
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);

                        data2.Add(dict);
                    }

                    jsTreeData_User = JsonConvert.SerializeObject(data2, Newtonsoft.Json.Formatting.None) ?? "[]";
                }

                if (useOtherUserUploadPage)
                {
                    // Other users' folders are limited to read-write access, like the project and
                    // common trees.
                    var datatable = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(applicationDbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);

                    var data2 = new List<Dictionary<string, object>>();
                    foreach (DataRow row in datatable.Rows)
                    {
                        var dict = new Dictionary<string, object>();

                        dict.Add("id", row["Id"]);
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);

                        data2.Add(dict);
                    }

                    jsTreeData_OtherUsers = JsonConvert.SerializeObject(data2, Newtonsoft.Json.Formatting.None) ?? "[]";
                }
            }

            enableSubFolders = false;
            // Sub-folders stay off unless the setting parses as true.
            bool.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
        }

        /// <summary>
        /// Builds option markup for a select: an empty-valued "Not Specified" entry first, then one
        /// per choice. Each label is HTML-encoded and its value is the encoded text with spaces
        /// removed; for example choice "Server A" with selected "Server A" yields &lt;option
        /// value='ServerA' selected&gt;Server A&lt;/option&gt;. A null choices array gives only the
        /// first entry.
        /// </summary>
        private string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            var sbFileTypeList = new StringBuilder();

            sbFileTypeList.AppendFormat("<option value='{1}'>{0}</option>", "--- Not Specified ---", "");

            if (choices != null)
            {
                foreach (var choice in choices)
                {
                    var htmlEncoded = Server.HtmlEncode(choice);

                    // Culture-sensitive, case-sensitive match against the preselected value; a
                    // null selected value marks nothing.
                    bool isSelected = ((selected != null) && (String.Compare(choice, selected) == 0));

                    sbFileTypeList.AppendFormat("<option value='{1}'{2}>{0}</option>", htmlEncoded, htmlEncoded.Replace(" ", ""), (isSelected) ? " selected" : null);
                }
            }

            return sbFileTypeList.ToString();
        }

        #endregion Event Handlers


    }
}
