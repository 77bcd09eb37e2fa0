/*
 * Builds the server-side state for the models page during Page_Load. That state is a set of public
 * capability flags, JSON strings and option markup that the page markup reads. The flags are
 * decided from the user's roles first, then widened or narrowed by appSettings values and by the
 * external file processing helper on Global. Folder trees for projects, the common folder, the
 * user's own folders and other users' folders are read through FolderHelper from one
 * ApplicationDbContext. Each tree is flattened into an id/parent/text JSON array. Every JSON field
 * starts as "[]", so the page still gets a valid empty array when a tree is skipped.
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
    public partial class Models : System.Web.UI.Page
    {
        #region Protected Members
        /// <summary>
        /// Application root as a client-relative URL without its trailing slash, so markup can
        /// append paths that begin with '/'; for example "../" becomes "..".
        /// </summary>
        public string urlPrefix;

        public string predefinedPropertyJson = "[]";
        public string predefinedTagsJson = "[]";

        /// <summary>
        /// Flat folder lists, one JSON array per folder source; a source switched off by
        /// configuration keeps "[]".
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        /// <summary>
        /// Capability flags read by the page markup; Page_Load assigns them on each request from
        /// roles and configuration.
        /// </summary>
        public bool canVisualize;
        public bool canUpload;
        public bool canDownload;
        public bool canDownloadAs;
        public bool canChangeFolder;
        public bool canMakeExp;
        public bool showViewMetadata;
        public bool canSendModelsToExternalServer;
        public bool canCreateCommandFiles;
        public bool showDeepLinkUrls;
        public bool showWebViewer;

        /// <summary>
        /// Concatenated option elements, one per front-end server URL; stays null when the helper
        /// or its URL list is absent.
        /// </summary>
        public string sendToExternalServerUrlOptionsMarkup;
        /// <summary>
        /// Holds the text "true" or "false", not a bool.
        /// </summary>
        public string isLibUploader;

        public bool enableTags;
        public bool enableSubFolders;
        public bool canEditDelete;
        public bool canEditProperties;
        #endregion Protected Members

        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Start from restrictive defaults, except download-as and the web viewer, which are on
            // for everyone.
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
            {
                var sb = new StringBuilder();

                // Both the helper and its URL list must exist; an empty list still yields an empty
                // string, which the IsNullOrEmpty checks below treat the same as null.
                if (Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.FrontEndServerUrls != null)
                {
                    foreach (var frontendServerUrl in Global.ExternalFileProcessingHelper.FrontEndServerUrls)
                    {
                        sb.AppendFormat("<option value=\"{0}\">{0}</option>", frontendServerUrl);
                    }

                    sendToExternalServerUrlOptionsMarkup = sb.ToString();
                }
            }

            // The role branches are exclusive and checked in order, so a user holding both
            // SubAdmin and CadFileUploader gets only the SubAdmin grants; any other signed-in user
            // can still edit and delete.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canUpload = true;
                canDownload = true;
                canEditDelete = true;
                canMakeExp = true;
                // Sending needs the helper, its permission flag and at least one option built
                // above; with no front-end URLs the markup is empty and sending stays off.
                canSendModelsToExternalServer = Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.CanSendProcessedFilesToExternalServer && !String.IsNullOrEmpty(sendToExternalServerUrlOptionsMarkup);
                canCreateCommandFiles = true;
            }
            else if (User.IsInRole("CadFileUploader"))
            {
                canUpload = true;
                canEditDelete = true;
                canCreateCommandFiles = true;
            }
            else if (User.Identity.IsAuthenticated)
            {
                canEditDelete = true;
            }

            // Admins count as library uploaders even without the LibraryUploader role.
            if (User.IsInRole("LibraryUploader") || User.IsInRole("Admin"))
            {
                isLibUploader = "true";
            }
            else
            {
                isLibUploader = "false";
            }


            {
                // Gives the same send capability to ExternalProcessing users outside the admin
                // branch; for admins it recomputes the identical value.
                if (User.IsInRole("ExternalProcessing"))
                {
                    canSendModelsToExternalServer = Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.CanSendProcessedFilesToExternalServer && !String.IsNullOrEmpty(sendToExternalServerUrlOptionsMarkup);
                }
            }


            var remoteRendererAvailable = false;
            // TryParse writes false when the setting is missing or not a boolean, so the renderer
            // counts as unavailable by default.
            bool.TryParse(ConfigurationManager.AppSettings["RemoteRendererAvailable"], out remoteRendererAvailable);

            if (User.Identity.IsAuthenticated && remoteRendererAvailable)
            {
                canVisualize = true;
            }

            if (User.Identity.IsAuthenticated)
            {
                // The metadata view stays off for anonymous users whatever the setting says.
                bool.TryParse(ConfigurationManager.AppSettings["ModelPageViewMetadata"], out showViewMetadata);
            }

            // LibraryUploader users receive the full predefined property list; everyone else
            // receives the list produced with the name BinContent passed in.
            if (User.IsInRole("LibraryUploader"))
            {
                predefinedPropertyJson = PredefinedProperties.GetJson();
            }
            else
            {
                predefinedPropertyJson = PredefinedProperties.GetJson(new[] { "BinContent" });
            }

            // This id is passed to every folder query below.
            var currentUserId = User.Identity.GetUserId();

            bool useCommonFolder = true;
            bool useOtherUserUploadPage = true;

            bool DisableUseOfCommonFolder = false;
            // Only an explicit true removes the common folder tree; a missing or malformed setting
            // keeps it.
            if (bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out DisableUseOfCommonFolder) && DisableUseOfCommonFolder)
            {
                useCommonFolder = false;
            }

            bool RemoveUploadToAnotherUsersFolderFromUploadPage = false;

            // Likewise, only an explicit true removes the other-users tree.
            if (bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out RemoveUploadToAnotherUsersFolderFromUploadPage) && RemoveUploadToAnotherUsersFolderFromUploadPage)
            {
                useOtherUserUploadPage = false;
            }

            if (true)
            {
                // One context serves all four folder queries and is disposed when the block ends.
                using (var applicationDbContext = new ApplicationDbContext())
                {
                    var serializer = new JavaScriptSerializer();

                    // Project folders are limited to those the user can read and write.
                    var projectFolderDatatable = FolderHelper.GetProjectFoldersTreeDataTableForUser(applicationDbContext, currentUserId, FolderHelper.FolderPermissionLevel.ReadWrite);

                    var data = new List<Dictionary<string, object>>();
                    foreach (DataRow row in projectFolderDatatable.Rows)
                    {
                        var dict = new Dictionary<string, object>();

                        dict.Add("id", row["Id"]);
                        // Rows without a parent get "#" so the client can tell top-level folders;
                        // for example Id "p1", ParentId DBNull, Name "Site" becomes
                        // {"id":"p1","parent":"#","text":"Site"}.
                        dict.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        dict.Add("text", row["Name"]);

                        data.Add(dict);
                    }

                    // A table with no rows serializes to "[]" as well, so the page receives the
                    // same shape either way.
                    jsTreeData_Projects = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None) ?? "[]";
                    
                    if (useCommonFolder)
                    {
                        // Common folders use the same read-write filter and row mapping as
                        // projects.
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
                        // The user's own folders are always loaded and take no permission level.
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

                        if (useOtherUserUploadPage)
                        {
                            // Other users' folders are loaded only when configuration does not
                            // remove that upload option.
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

            enableTags = false;
            bool.TryParse(ConfigurationManager.AppSettings["EnableTags"], out enableTags);

            // With tags disabled, predefinedTagsJson keeps its initial "[]".
            if (enableTags)
            {
                // Any single one of these roles is enough to receive the tag list.
                if (new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin", "TagUser" }.Any(r => User.IsInRole(r)))
                {
                    predefinedTagsJson = TagHelper.GetJson();
                }
                else
                {
                    predefinedTagsJson = "[]";
                }
            }

            enableSubFolders = false;
            // Sub-folders and deep-link URLs are each off unless their setting parses as true.
            bool.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            showDeepLinkUrls = false;
            bool.TryParse(ConfigurationManager.AppSettings["ShowDeepLinkUrls"], out showDeepLinkUrls);
        }

        #endregion Event Handlers

    }
}
