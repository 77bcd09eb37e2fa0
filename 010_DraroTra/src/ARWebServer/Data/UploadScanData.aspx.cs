/*
 * Sets up the scan data upload page for Admin, SubAdmin and CadFileUploader users and redirects
 * everyone else to the access-denied page. Two boolean settings decide whether the common folder
 * and other users' folders are offered, and the common and user folder ids are looked up first. It
 * then sets the chunk size, shows or hides the destination radio controls and fills the user and
 * project dropdowns by role. It also turns the project, common, own and other-user folder tables
 * into jsTree JSON. MakeHtmlChoiceMarkup builds the back-end server select options with the first
 * server preselected.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using System.Text;
using Newtonsoft.Json;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFContext.Portfolio;
using System.Web.Script.Serialization;
using TvpClientApi_NetStandard;
using System.Collections.Concurrent;
using static DraroTra.Logic.WebApiHelper;
using DraroTra.Logic.TvpEngineService;

namespace DraroTra.ARWebServer.Data
{
    public partial class UploadScanData : System.Web.UI.Page
    {
        public bool useNonProcAsScanDataStore = true;
        public string urlPrefix;
        public string commonFolderId;
        public string userFolderId;
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";
        /// <summary>
        /// Upload chunk size in bytes; 200 MB unless UploadChunkSizeBytes holds a positive integer.
        /// </summary>
        public int uploadChunkSizeBytes;
        public bool restrictUploadTypes;
        public string acceptFileInputAttribute;
        public bool enableSubFolders;
        /// <summary>
        /// True only when the external processing helper exists and its
        /// ProcessFilesOnExternalServer switch is on.
        /// </summary>
        public bool ProcessExternaly;
        public string extServerChoicesHtml;

        /// <summary>
        /// Controls for the three upload destinations; Page_Load sets whether each is disabled and
        /// visible.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToCommon;
        protected System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToAnotherUser;
        protected System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToProject;
        protected DropDownList UserDropdownList;
        protected DropDownList ProjectDropdownList;


        protected void Page_Load(object sender, EventArgs e)
        {
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            bool enableCommonFolderUpload = true;
            bool enableUploadToOtherUsersFolder = true;

            bool value = false;
            // Both options are on by default and are turned off only when their setting parses as
            // true.
            if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out value) && value)
            {
                enableCommonFolderUpload = false;
            }

            bool removeUploadToAnotherUsersFolder = false;
            if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out removeUploadToAnotherUsersFolder) && removeUploadToAnotherUsersFolder)
            {
                enableUploadToOtherUsersFolder = false;
            }

            var currentUserId = User.Identity.GetUserId();
            using (var dbContext = new ApplicationDbContext())
            {
                if (enableCommonFolderUpload)
                {
                    // When the common folder is disabled, commonFolderId stays null.
                    commonFolderId = FolderHelper.GetCommonFolderId(dbContext);
                }
                userFolderId = FolderHelper.GetUserFolderId(dbContext, currentUserId);
            }

            ProcessExternaly = (Global.ExternalFileProcessingHelper != null) && Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer;
            string defaultExtServer = null;
            if (Global.ExternalFileProcessingHelper != null)
            {
                // The null-conditional gives a null default when the helper has no back-end URL
                // list; the markup then offers only the "Not Specified" option.
                defaultExtServer = Global.ExternalFileProcessingHelper.BackEndServerUrls?.FirstOrDefault();
                extServerChoicesHtml = MakeHtmlChoiceMarkup(Global.ExternalFileProcessingHelper.BackEndServerUrls, defaultExtServer);
            }

            if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") && !User.IsInRole("CadFileUploader"))
            {
                // With endResponse true, Response.Redirect ends the request here, so the rest of
                // Page_Load runs only for the three allowed roles.
                Response.Redirect("~/Error/AccessDenied", true);
            }

            // 200 MB
            uploadChunkSizeBytes = 200 * 1024 * 1024;
            int configuredChunkSizeBytes;
            // Example: no setting or "0" keeps 209,715,200 bytes, while "1048576" gives 1 MB
            // chunks; negative or non-numeric values are ignored.
            if (int.TryParse(ConfigurationManager.AppSettings["UploadChunkSizeBytes"], out configuredChunkSizeBytes) && configuredChunkSizeBytes > 0)
            {
                uploadChunkSizeBytes = configuredChunkSizeBytes;
            }

            ApplicationUserManager manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

            // These defaults are the CadFileUploader layout, where only the project destination is
            // offered; Admin and SubAdmin unlock the others below, subject to the two settings.
            Radio_UploadToCommon.Disabled = true;
            Radio_UploadToCommon.Visible = false;
            Radio_UploadToAnotherUser.Disabled = true;
            Radio_UploadToAnotherUser.Visible = false;
            Radio_UploadToProject.Disabled = false;
            Radio_UploadToProject.Visible = true;
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                if (enableCommonFolderUpload)
                {
                    Radio_UploadToCommon.Disabled = false;
                    Radio_UploadToCommon.Visible = true;
                }

                if (enableUploadToOtherUsersFolder)
                {
                    Radio_UploadToAnotherUser.Disabled = false;
                    Radio_UploadToAnotherUser.Visible = true;

                    // Each user except the current one becomes a dropdown item, with the user name
                    // as text and the id as value.
                    ApplicationUser[] userList = manager.Users.Where(a => (a.Id != currentUserId)).ToArray();
                    foreach (ApplicationUser user in userList)
                    {
                        ListItem item = new ListItem(user.UserName, user.Id, true);
                        UserDropdownList.Items.Add(item);
                    }
                    // With no other users the radio is hidden again, even though it was just
                    // enabled.
                    if (userList.Count() == 0)
                    {
                        Radio_UploadToAnotherUser.Disabled = true;
                        Radio_UploadToAnotherUser.Visible = false;
                    }
                }
            }

            var userId = User.Identity.GetUserId();
            using (var dbContext = new ApplicationDbContext())
            {
                var serializer = new JavaScriptSerializer();
                // Each root folder also becomes a ProjectDropdownList item, so the dropdown lists
                // only top-level projects while the tree holds the whole hierarchy.
                var projDt = FolderHelper.GetProjectFoldersTreeDataTableForUser(dbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);
                // changing rows to Dictionary to facilitate optional null parents, as dat
                var fixedProj = new List<Dictionary<string, object>>();
                foreach (DataRow row in projDt.Rows)
                {
                    var dbRow = new Dictionary<string, object>();
                    dbRow.Add("id", row["Id"]);
                    // "#" is jsTree's parent value for a root node. Example: Id "f1" with a null
                    // ParentId becomes {"id":"f1","parent":"#","text":"Site"}.
                    dbRow.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                    dbRow.Add("text", row["Name"]);
                    fixedProj.Add(dbRow);
                    if (row["ParentId"] == DBNull.Value || row["ParentId"] == null)
                    {
                        ListItem item = new ListItem(row["Name"] as string, row["Id"] as string, true);
                        ProjectDropdownList.Items.Add(item);
                    }
                }
                jsTreeData_Projects = JsonConvert.SerializeObject(fixedProj, Formatting.None) ?? "[]";
                if (enableCommonFolderUpload)
                {
                    // Loaded only when the common folder is enabled; otherwise jsTreeData_Common
                    // stays "[]".
                    var commonDt = FolderHelper.GetCommonFoldersTreeDataTableForUser(dbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);
                    // changing rows to Dictionary to facilitate optional null parents, as dat
                    var fixedC = new List<Dictionary<string, object>>();
                    foreach (DataRow row in commonDt.Rows)
                    {
                        var dbRow = new Dictionary<string, object>();
                        dbRow.Add("id", row["Id"]);
                        dbRow.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dbRow.Add("text", row["Name"]);
                        fixedC.Add(dbRow);
                    }
                    jsTreeData_Common = JsonConvert.SerializeObject(fixedC, Formatting.None) ?? "[]";
                }

                // The user's own folders are always loaded, whatever either setting says.
                var userDt = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(dbContext, userId);
                {
                    // changing rows to Dictionary to facilitate optional null parents, as dat
                    var fixedA = new List<Dictionary<string, object>>();
                    foreach (DataRow row in userDt.Rows)
                    {
                        var dbRow = new Dictionary<string, object>();
                        dbRow.Add("id", row["Id"]);
                        dbRow.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dbRow.Add("text", row["Name"]);
                        fixedA.Add(dbRow);
                    }
                    jsTreeData_User = JsonConvert.SerializeObject(fixedA, Formatting.None) ?? "[]";
                }
                if (enableUploadToOtherUsersFolder)
                {
                    // Loaded only when other users' folders are enabled.
                    var otherDt = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(dbContext, userId, FolderHelper.FolderPermissionLevel.ReadWrite);
                    // changing rows to Dictionary to facilitate optional null parents, as dat
                    var fixedO = new List<Dictionary<string, object>>();
                    foreach (DataRow row in otherDt.Rows)
                    {
                        var dbRow = new Dictionary<string, object>();
                        dbRow.Add("id", row["Id"]);
                        dbRow.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dbRow.Add("text", row["Name"]);
                        fixedO.Add(dbRow);
                    }
                    jsTreeData_OtherUsers = JsonConvert.SerializeObject(fixedO, Formatting.None) ?? "[]";
                }
            }

            enableSubFolders = false; // Default
            // Unlike ProjectModels, the trees above are built whatever this flag says; it is only
            // read into the field.
            Boolean.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
        }
        /// <summary>
        /// Returns option markup that begins with an empty-valued "--- Not Specified ---" entry and
        /// adds one option per choice; a null choices array yields only that first option.
        /// </summary>
        private string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            StringBuilder sb = new StringBuilder();
            // default
            var notSpecified = "--- Not Specified ---";
            sb.AppendFormat("<option value='{1}'>{0}</option>", notSpecified, "");
            if (choices != null)
            {
                foreach (var choice in choices)
                {
                    var encodedChoice = Server.HtmlEncode(choice);
                    // The raw choice, before encoding, is compared with selected using
                    // string.Compare's default culture-sensitive, case-sensitive comparison.
                    var selectedStr = (selected != null) && (string.Compare(choice, selected) == 0);
                    // The text is the HTML-encoded choice and the value is the same with spaces
                    // removed. Example: "Server One" gives <option value='ServerOne'>Server
                    // One</option>, plus " selected" when it equals selected.
                    sb.AppendFormat("<option value='{1}'{2}>{0}</option>", encodedChoice, encodedChoice.Replace(" ", ""), (selectedStr) ? " selected" : null);
                }
            }
            return sb.ToString();
        }
    }
}
