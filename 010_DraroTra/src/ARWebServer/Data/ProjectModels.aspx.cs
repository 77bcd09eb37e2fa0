/*
 * Prepares everything the project models page needs in one Page_Load pass and leaves the results
 * in public fields as flags, HTML option markup and JSON strings. It reads ProjectId and
 * SubFolderId from the query string, turns the project folders the user may see into select
 * options, and looks up the project's name and a default process in the database. Admin and
 * SubAdmin see every project folder; other users see those returned for Read permission. Flags are
 * then set from the user's roles and from boolean app settings. When EnableSubFolders is true,
 * four folder groups are also turned into flat jsTree node lists and serialized as JSON.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic;
using DraroTra.Logic.CommandFiles;
using DraroTra.Logic.Indexing;
using Newtonsoft.Json;
using System.Web.UI;
using DraroTra.Logic.TvpEngineService;
using System.Web.Script.Serialization;
using DraroTra.EFContext.Portfolio;
using DraroTra.Logic.CommandFiles.RevitLocal;
using DraroTra.Logic.Indexing.NonDb;
using static DraroTra.Logic.WebApiHelper;

namespace DraroTra.ARWebServer.Data
{
    public partial class ProjectModels : System.Web.UI.Page
    {
        /// <summary>
        /// Application root path as resolved for the client, with any trailing slash removed so
        /// paths can be appended after a slash.
        /// </summary>
        public string urlPrefix;
        public bool canVisualize;
        public bool canUpload;
        public bool canDownload;
        public bool canDownloadAs;
        public bool canChangeFolder;
        public bool canMakeExp;
        public bool showViewMetadata;
        public bool canSendModelsToExternalServer;
        public string sendToExternalServerUrlOptionsMarkup;
        public bool canCreateCommandFiles;
        public bool showDeepLinkUrls;
        public bool showWebViewer;
        /// <summary>
        /// JSON from PredefinedProperties; for users outside LibraryUploader the BinContent
        /// property is left out.
        /// </summary>
        public string predefinedPropertyJson;
        public bool canEditMany;
        public bool canEditDelete;
        public string projectId;
        public string projectName;
        public string projectSelectOptionsMarkup;
        public string subFolderId;
        /// <summary>
        /// The four jsTree fields and predefinedTagsJson start as an empty JSON array and keep it
        /// unless Page_Load fills them, so they are valid JSON even when sub-folders or tags are
        /// off.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";
        public string predefinedTagsJson = "[]";

        /// <summary>
        /// Checkbox markup from UserUploadHelper; the next field uses the prefix
        /// AdditionalOutputPrev and passes true as the second argument.
        /// </summary>
        public string additionalOutputsCheckboxMarkup;
        public string prevAdditionalOutputsCheckboxMarkup;
        public string additionalOutputsCheckboxMarkupScript;
        /// <summary>
        /// Id and name of the first TpmProcesses row whose name starts with "Default"; both stay
        /// null when there is none.
        /// </summary>
        public string DefaultProcId;
        public string DefaultProcName;
        public bool enableTags;

        public bool enableSubFolders;

        protected void Page_Load(object sender, EventArgs e)
        {

            // For an app under /app, resolving "~" gives "/app/", which becomes "/app"; at the
            // site root "/" becomes an empty string.
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // Each flag is reset before the role checks below, which only turn flags on;
            // canDownloadAs and showWebViewer start true, the rest start off.
            canVisualize = false;
            canUpload = false;
            canDownload = false;
            canDownloadAs = true;
            canEditDelete = false;
            canMakeExp = false;
            showViewMetadata = false;
            canSendModelsToExternalServer = false;
            canCreateCommandFiles = false;
            showDeepLinkUrls = false;
            showWebViewer = true;
            sendToExternalServerUrlOptionsMarkup = null;
            projectId = null;
            projectName = null;
            projectSelectOptionsMarkup = null;

            StringBuilder sb = new StringBuilder();
            // The options markup is built only when the helper and its front-end URL list exist;
            // otherwise it stays null, which later keeps canSendModelsToExternalServer false.
            if (Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.FrontEndServerUrls != null)
            {
                foreach (var item in Global.ExternalFileProcessingHelper.FrontEndServerUrls)
                {
                    // Each URL becomes one option, used as both its value and its text.
                    sb.AppendFormat("<option value=\"{0}\">{0}</option>", item);
                }
                sendToExternalServerUrlOptionsMarkup = sb.ToString();
            }
            // Only the first value of each query-string key is used; when the key is absent,
            // FirstOrDefault gives null.
            projectId = WebApiHelper.GetValuesFromNvc(Request.QueryString, "ProjectId").FirstOrDefault();
            subFolderId = WebApiHelper.GetValuesFromNvc(Request.QueryString, "SubFolderId").FirstOrDefault();

            StringBuilder projSelectionOpts = new StringBuilder();
            using (var dbContext = new ApplicationDbContext())
            {
                // Project select options markup
                Folder[] folders = null;
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    folders = FolderHelper.GetAllProjectFolders(dbContext, User.Identity.GetUserId());
                }
                else
                {
                    folders = FolderHelper.GetProjectFoldersForUser(dbContext, User.Identity.GetUserId(), FolderHelper.FolderPermissionLevel.Read);
                }
                foreach (var folder in folders)
                {
                    // The folder whose Id equals the requested ProjectId gets " selected"; for the
                    // others the null argument formats as empty text. Example: Id "p1" with
                    // projectId "p1" gives <option value='p1' selected>Name</option>.
                    projSelectionOpts.AppendFormat("<option value='{0}'{2}>{1}</option>", Server.HtmlEncode(folder.Id), Server.HtmlEncode(folder.Name), (projectId != null && projectId == folder.Id) ? " selected" : null);
                }
                projectSelectOptionsMarkup = projSelectionOpts.ToString();
                // With no ProjectId or no matching folder, projectName stays null.
                projectName = dbContext.Folders.Where(a => a.Id == projectId).Select(a => a.Name).FirstOrDefault();

                // Only Id and Name are projected, and FirstOrDefault takes the first match in the
                // order the database returns; with no match the Default fields are left unset.
                var defProcQuery = dbContext.TpmProcesses.Where(a => a.Name.StartsWith("Default")).Select(a => new { Id = a.Id, Name = a.Name }).FirstOrDefault();
                if (defProcQuery != null)
                {
                    DefaultProcId = defProcQuery.Id;
                    DefaultProcName = defProcQuery.Name;
                }
            }

            Title = string.Format("Project '{0}' Models", Server.HtmlEncode(projectName));

            // Show/Hide widgets
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                // Admin and SubAdmin get the upload, download, edit, export and command-file
                // flags, CadFileUploader gets upload and edit/delete, and any other signed-in user
                // gets only edit/delete. The branches are exclusive, so the first matching role
                // wins.
                canUpload = true;
                canDownload = true;
                canEditDelete = true;
                canMakeExp = true;
                // Sending needs the helper, its CanSendProcessedFilesToExternalServer switch and a
                // non-empty set of front-end URL options from above.
                canSendModelsToExternalServer = Global.ExternalFileProcessingHelper != null
                    && Global.ExternalFileProcessingHelper.CanSendProcessedFilesToExternalServer
                    && !string.IsNullOrEmpty(sendToExternalServerUrlOptionsMarkup);
                canCreateCommandFiles = true;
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
            if (User.IsInRole("ExternalProcessing"))
            {
                // The ExternalProcessing role gets the same three-part check independently of the
                // branches above, so a user who is not Admin can still send models.
                canSendModelsToExternalServer = Global.ExternalFileProcessingHelper != null
                    && Global.ExternalFileProcessingHelper.CanSendProcessedFilesToExternalServer
                    && !string.IsNullOrEmpty(sendToExternalServerUrlOptionsMarkup);
            }

            bool rendererAvailable;
            // bool.TryParse yields false for a missing or unparsable setting, so the renderer
            // counts as unavailable unless the setting reads true; visualizing also requires a
            // signed-in user.
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out rendererAvailable);
            if (User.Identity.IsAuthenticated && rendererAvailable)
            {
                canVisualize = true;
            }

            if (User.Identity.IsAuthenticated)
            {
                bool enableViewMetadata;
                // Same parse rule: the metadata view appears only for signed-in users when
                // ModelPageViewMetadata parses as true.
                bool.TryParse(ConfigurationManager.AppSettings["ModelPageViewMetadata"], out enableViewMetadata);
                if (enableViewMetadata)
                {
                    showViewMetadata = true;
                }
            }

            if (User.IsInRole("LibraryUploader"))
            {
                // LibraryUploader members receive the full predefined property list.
                predefinedPropertyJson = PredefinedProperties.GetJson();
            }
            else
            {
                // strip binary properties from the dropdown
                predefinedPropertyJson = PredefinedProperties.GetJson(new string[] { "BinContent" });
            }
            enableTags = false;
            // When EnableTags is missing or not true, tags stay off and predefinedTagsJson keeps
            // its initial "[]".
            bool.TryParse(ConfigurationManager.AppSettings["EnableTags"], out enableTags);
            if (enableTags)
            {
                // Any one of these five roles is enough to get the full tag list.
                if (new string[]{"Admin", "SubAdmin", "ProgramManager", "TagAdmin", "TagUser" }.Any(r => User.IsInRole(r)))
                {
                    predefinedTagsJson = TagHelper.GetJson();
                }
                else
                {
                    predefinedTagsJson = "[]";
                }
            }

            additionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutput", false);
            prevAdditionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutputPrev", true);
            var controlDivIdToHide = "#outputSelectDiv";
            additionalOutputsCheckboxMarkupScript = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkupScript(controlDivIdToHide);

            var currentUserId = User.Identity.GetUserId();

            bool enableCommonFolderUpload = true;
            bool enableUploadToOtherUsersFolder = true;

            bool value = false;
            // Both switches start true and are turned off only when their setting parses as true,
            // so a missing setting leaves the common folder and other users' folders in the trees
            // below.
            if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out value) && value)
            {
                enableCommonFolderUpload = false;
            }

            bool removeUploadToAnotherUsersFolder = false;
            if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out removeUploadToAnotherUsersFolder) && removeUploadToAnotherUsersFolder)
            {
                enableUploadToOtherUsersFolder = false;
            }

            enableSubFolders = false; // Default
            // This flag decides whether the folder tree JSON is built at all; without it every
            // jsTreeData field stays "[]".
            Boolean.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            // Enable deep link urls for sharing models. Works for anyone who knows the
            // deep link url.
            showDeepLinkUrls = false;
            // A missing or unparsable ShowDeepLinkUrls leaves deep links hidden.
            Boolean.TryParse(ConfigurationManager.AppSettings["ShowDeepLinkUrls"], out showDeepLinkUrls);

            if (enableSubFolders)
            {
                using (var dbContext = new ApplicationDbContext())
                {
                    var serializer = new JavaScriptSerializer();
                    // The tree uses ReadWrite permission, not the Read level used for the project
                    // select options above.
                    var projDt = FolderHelper.GetProjectFoldersTreeDataTableForUser(dbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
                    // changing rows to Dictionary to facilitate optional null parents, as dat
                    var fixedProj = new List<Dictionary<string, object>>();
                    foreach (DataRow row in projDt.Rows)
                    {
                        var dbRow = new Dictionary<string, object>();
                        dbRow.Add("id", row["Id"]);
                        // jsTree's flat JSON format marks a root node with parent "#". Example: Id
                        // "f1" with a DBNull ParentId and Name "Site" becomes
                        // {"id":"f1","parent":"#","text":"Site"}, and a row with ParentId "f1"
                        // nests under it.
                        dbRow.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dbRow.Add("text", row["Name"]);
                        fixedProj.Add(dbRow);
                    }
                    // The ?? keeps the field a valid empty array should serialization give null.
                    jsTreeData_Projects = JsonConvert.SerializeObject(fixedProj, Formatting.None) ?? "[]";
                    if (enableCommonFolderUpload)
                    {
                        // Loaded only when DisableUseOfCommonFolder is not true; otherwise
                        // jsTreeData_Common stays "[]".
                        var commonDt = FolderHelper.GetCommonFoldersTreeDataTableForUser(dbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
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

                    // The current user's own folders are always loaded here, with no permission
                    // level argument and no setting to turn them off.
                    var userDt = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(dbContext, currentUserId);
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
                        // Other users' folders follow the
                        // RemoveUploadToAnotherUsersFolderFromUploadPage switch in the same way as
                        // the common folders.
                        var otherDt = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(dbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);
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
            }
        }
    }
}
