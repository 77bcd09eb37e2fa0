/*
 * Prepares the values a Guides page for one project renders: edit and download flags, predefined
 * property JSON, whether a default guide layout is configured, a project dropdown with the
 * ProjectId query value preselected, and optional folder trees as jsTree JSON. Page_Load runs
 * every step on each request except the default layout check, which runs only when the request is
 * not a postback. The project list and project name come from one database context. When the
 * EnableSubFolders setting is true, a second context feeds four trees: projects, common folders,
 * the user's own folders and other users' folders. App settings can switch off the common and
 * other-users trees.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.ClusterCache;
using DraroTra.EFModels.ExperienceModels;
using DraroTra.EFModels.ExperienceTracking;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.LibraryImport;
using DraroTra.EFModels.ModelData;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data
{
    public class ProjectGuides : System.Web.UI.Page
    {
        public string urlPrefix;

        public bool canEditDelete;
        public bool canDownload;
        public bool canDownloadAs;

        public string predefinedPropertyJson;


        /// <summary>
        /// True only when a DefaultLayoutForGuidesModelId setting is found on a non-postback
        /// request; on postbacks it keeps its default of false.
        /// </summary>
        public bool defaultGuideLayoutSet;

        public string projectId;
        public string projectName;

        public string projectSelectOptionsMarkup;

        /// <summary>
        /// Each tree starts as an empty JSON array, so the page still receives valid JSON when
        /// sub-folders are disabled or a tree is skipped.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        public bool enableSubFolders;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            this.projectId = null;
            this.projectName = null;
            
            this.projectSelectOptionsMarkup = null;
            // Unlike the experiences page, CadFileUploader users also get edit, delete and
            // download rights here.
            this.canEditDelete = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
            this.canDownload = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
            this.canDownloadAs = true;

            // Only LibraryUploader users get GetJson with no arguments; everyone else passes a
            // one-element array naming BinContent.
            if (User.IsInRole("LibraryUploader"))
            {
                this.predefinedPropertyJson = PredefinedProperties.GetJson();
            }
            else
            {
                this.predefinedPropertyJson = PredefinedProperties.GetJson(new string[] { "BinContent" });
            }



            if (!IsPostBack)
            {
                string defaultModelLayoutId = null;
                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    // Only the found or not-found result sets the flag; the layout id read into
                    // defaultModelLayoutId stays local to this block.
                    if (TesSettingsHelper.GetValueByName(db, "DefaultLayoutForGuidesModelId", ref defaultModelLayoutId))
                    {
                        this.defaultGuideLayoutSet = true;
                    }
                }
            }

            // Read before the options are built, because each option's selected marker compares
            // against it; with no ProjectId value this is null and no option is preselected.
            this.projectId = WebApiHelper.GetValuesFromNvc(this.Request.QueryString, "ProjectId").FirstOrDefault();



            var sb = new StringBuilder();
            using (ApplicationDbContext db = new ApplicationDbContext())
            {

                Folder[] projectFolders = null;
                // Admins and sub-admins list every project folder, while other users list only
                // projects they can read.
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    projectFolders = FolderHelper.GetAllProjectFolders(db, User.Identity.GetUserId());
                }
                else
                {
                    projectFolders = FolderHelper.GetProjectFoldersForUser(db, User.Identity.GetUserId(), FolderHelper.FolderPermissionLevel.Read);
                }

                foreach (Folder prj in projectFolders)
                {
                    // The third argument is " selected" only for the folder whose Id equals
                    // projectId; null renders as empty text.
                    sb.AppendFormat("<option value='{0}'{2}>{1}</option>", HttpUtility.HtmlEncode(prj.Id), HttpUtility.HtmlEncode(prj.Name), (this.projectId != null && this.projectId == prj.Id) ? " selected" : null);
                }

                this.projectSelectOptionsMarkup = sb.ToString();

                // With no matching folder or a null projectId the name stays null and the title
                // reads Project '' Guides.
                this.projectName = db.Folders
                    .Where(a => (a.Id == this.projectId))
                    .Select(a => a.Name).FirstOrDefault();
            }

            this.Page.Title = String.Format("Project '{0}' Guides", HttpUtility.HtmlEncode(this.projectName));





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
            // TryParse sets enableSubFolders to false when the setting is missing or not a
            // boolean, which leaves all four trees at "[]".
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            if (enableSubFolders)
            {
                using (ApplicationDbContext db = new ApplicationDbContext())
                {

                    var serializer = new JavaScriptSerializer();

                    //get user project and common folders for jsTree
                    DataTable projectsTable = FolderHelper.GetProjectFoldersTreeDataTableForUser(db, ownerUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
                    // Each row becomes a flat jsTree node with id, parent and text, and a null or
                    // DBNull ParentId maps to "#", the jsTree root marker; e.g. a top-level folder
                    // gets parent "#". Project folders here need ReadWrite access, unlike the Read
                    // level used for the dropdown.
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
                        // Other users' folders at ReadWrite level are included unless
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
