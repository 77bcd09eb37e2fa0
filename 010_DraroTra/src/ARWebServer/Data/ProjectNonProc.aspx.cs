/*
 * Prepares everything the non-processed files page markup needs for one project, all within page
 * load. It derives upload and edit rights from the user's roles, and for uploaders it checks
 * database settings for configured external directories to decide whether rescanning is offered.
 * It reads the project id from the query string, builds the project selector from the folders the
 * user may read, and looks up the project name for the title. When subfolders are enabled, it
 * turns up to four folder tables into jsTree JSON. Last, it builds the fixed list of non-processed
 * type options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Data;

using Newtonsoft.Json;
using System.Data.SqlClient;
using static DraroTra.Logic.WebApiHelper;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Main;
using DraroTra.EFModels.Organizations;
using CsvHelper;
using CsvHelper.Configuration;
using DraroTra.Logic;
using static DraroTra.Logic.WebApiHelper;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using DraroTra.Logic.AzureStorageFileHandling;
using Azure.Storage.Blobs;
using DraroTra.EFModels.MaterialPallet;
using DraroTra.EFModels.ScheduledReprocessing;

namespace DraroTra.ARWebServer.Data
{
    public class ProjectNonProc : System.Web.UI.Page
    {
        public string urlPrefix;

        /// <summary>
        /// Set from roles in Page_Load; canUpload also gates the external-directory check.
        /// </summary>
        public bool canUpload;
        public bool canEditDelete;
        /// <summary>
        /// Stays false unless the user can upload and at least one external directory setting holds
        /// a non-empty entry.
        /// </summary>
        public bool canRescanExternalDirectories;

        public string projectId;
        public string projectName;

        /// <summary>
        /// HTML option elements, one per folder the user may read, with the folder whose id equals
        /// projectId marked selected.
        /// </summary>
        public string projectSelectOptionsMarkup;

        /// <summary>
        /// Each jsTree field holds a JSON array of nodes and keeps "[]" when subfolders are
        /// disabled or its folder group is switched off.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        public string nonProcTypeOptionsHtmlMarkup = "";

        public bool enableSubFolders = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            this.projectId = null;
            this.projectName = null;
            this.projectSelectOptionsMarkup = null;
            this.canUpload = false;
            this.canEditDelete = false;

            this.canUpload = false;
            this.canEditDelete = false;
            this.canEditDelete = false;

            // Admin, SubAdmin and CadFileUploader get both upload and edit/delete rights, any
            // other signed-in user gets edit/delete only, and anonymous users get neither.
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                this.canUpload = true;
                this.canEditDelete = true;
            }
            else if (User.IsInRole("CadFileUploader"))
            {
                this.canUpload = true;
                this.canEditDelete = true;
            }
            else if (User.Identity.IsAuthenticated == true)
            {
                this.canEditDelete = true;
            }

            // The canUpload flag must be set in order for the rescan link to be visible
            if (canUpload == true)
            {
                // Show the link if at least one external directory setting is configured
                using (ApplicationDbContext Db = new ApplicationDbContext())
                {
                    {
                        // Each pair is a setting name and a tag. The loop stops at the first
                        // setting that lists a directory, so later settings are not read once one
                        // matches.
                        foreach (string[] externalDirSetting in new string[][]{ new string[]{ "NonProcExternalScanDataDirectories", "ScanData" }, new string[] { "NonProcExternalDocumentDirectories", "Document" }, new string[] { "NonProcExternalGuideMediaDirectories", "GuideMedia" } })
                        {
                            string settingName = externalDirSetting[0];
                            string tag = externalDirSetting[1];

                            string settingValue = null;
                            // A setting the helper does not report as found is skipped and cannot
                            // enable rescanning.
                            if (TesSettingsHelper.GetValueByName(Db, settingName, ref settingValue) == true)
                            {
                                // Empty entries are dropped before counting, so null, "" or ",,"
                                // counts zero and is ignored, while "a,b" counts two and enables
                                // rescanning.
                                if ((settingValue ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                                {
                                    this.canRescanExternalDirectories = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }


            // Takes the first ProjectId query value. With none present, projectId is null, so no
            // option is marked selected and the name lookup finds nothing.
            this.projectId = WebApiHelper.GetValuesFromNvc(Request.QueryString, "ProjectId").FirstOrDefault();

            StringBuilder foldersOptionMarkup = new StringBuilder();
            using (ApplicationDbContext Db = new ApplicationDbContext())
            {
                EFModels.FolderStructure.Folder[] folders = null;
                // Get the list of folders the user has at least Read permission for
                if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
                {
                    folders = FolderHelper.GetAllProjectFolders(Db, User.Identity.GetUserId());
                }
                else
                {
                    folders = FolderHelper.GetProjectFoldersForUser(Db, User.Identity.GetUserId(), FolderHelper.FolderPermissionLevel.Read);
                }

                foreach(EFModels.FolderStructure.Folder folder in folders)
                {
                    // The id and name are HTML-encoded. Argument {2} is null for non-matching
                    // folders, and AppendFormat writes that as an empty string.
                    foldersOptionMarkup.AppendFormat("<option value='{0}'{2}>{1}</option>", HttpUtility.HtmlEncode(folder.Id), HttpUtility.HtmlEncode(folder.Name), (projectId != null && projectId == folder.Id) ? " selected" : null);
                }
                this.projectSelectOptionsMarkup = foldersOptionMarkup.ToString();

                // Null when projectId is null or matches no folder, in which case the title shows
                // empty quotes.
                this.projectName = Db.Folders.Where(a => a.Id == this.projectId).Select(a => a.Name).FirstOrDefault();


            }

            // The name is HTML-encoded here, so a project named A&B appears as A&amp;B inside the
            // quotes.
            this.Page.Title = string.Format("Project '{0}' Non-Processed Files", HttpUtility.HtmlEncode(this.projectName));



            // Create the javascript data for the jsTree with the Common folders, User folders, and Project folders the user can access
            {
                string userId = User.Identity.GetUserId();

                // Both groups are on by default, and only a setting that parses as true switches
                // one off, so a missing or invalid value leaves it on.
                bool toggleUseOfCommonFolder = true;
                bool toggleUseOfOthersUserFolders = true;


                // Check the setting DisableUseOfCommonFolder to see if the Common folder is disabled


                bool settingValue = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out settingValue))
                {
                    if (settingValue == true)
                    {
                        toggleUseOfCommonFolder = false;
                    }
                }

                settingValue = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out settingValue))
                {
                    if (settingValue == true)
                    {
                        toggleUseOfOthersUserFolders = false;
                    }
                }


                enableSubFolders = false;
                // TryParse sets enableSubFolders to false when the setting is missing or not a
                // boolean, so the trees are built only for an explicit true.
                bool.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

                if (enableSubFolders == true)
                {
                    using (ApplicationDbContext Db = new ApplicationDbContext())
                    {

                        JavaScriptSerializer JSSerializer = new JavaScriptSerializer();


                        // The project, common and other-user trees are limited to ReadWrite
                        // folders, while the user's own tree is fetched without a permission
                        // level.
                        DataTable projectTreeDataTable = FolderHelper.GetProjectFoldersTreeDataTableForUser(Db, userId, FolderHelper.FolderPermissionLevel.ReadWrite);

                        // Left null when its group is off; the serialization block below checks
                        // the same flag before reading its rows.
                        DataTable commonTreeDataTable = null;
                        if (toggleUseOfCommonFolder == true)
                        {
                            commonTreeDataTable = FolderHelper.GetCommonFoldersTreeDataTableForUser(Db, userId, FolderHelper.FolderPermissionLevel.ReadWrite);
                        }

                        DataTable fileTreeDataTable = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(Db, userId);

                        DataTable otherUsersTreeDataTable = null;
                        if (toggleUseOfOthersUserFolders == true)
                        {
                            otherUsersTreeDataTable = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(Db, userId, FolderHelper.FolderPermissionLevel.ReadWrite);
                        }


                        {
                            List<Dictionary<string, object>> jsTreeDataNodes = new List<Dictionary<string, object>>();
                            foreach (DataRow row in fileTreeDataTable.Rows)
                            {
                                Dictionary<string, object> jsTreeNode = new Dictionary<string, object>();
                                jsTreeNode.Add("id", row["Id"]);
                                // jsTree uses "#" as the root parent, so rows whose ParentId is
                                // null or DBNull become top-level nodes, and every other row nests
                                // under the node whose id equals its ParentId.
                                jsTreeNode.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                jsTreeNode.Add("text", row["Name"]);

                                jsTreeDataNodes.Add(jsTreeNode);
                            }

                            // Serializes to an array of objects with id, parent and text; an empty
                            // table gives "[]".
                            jsTreeData_User = JsonConvert.SerializeObject(jsTreeDataNodes) ?? "[]";
                        }

                        {
                            List<Dictionary<string, object>> jsTreeDataNodes = new List<Dictionary<string, object>>();
                            foreach (DataRow row in projectTreeDataTable.Rows)
                            {
                                Dictionary<string, object> jsTreeNode = new Dictionary<string, object>();
                                jsTreeNode.Add("id", row["Id"]);
                                jsTreeNode.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                jsTreeNode.Add("text", row["Name"]);

                                jsTreeDataNodes.Add(jsTreeNode);
                            }

                            jsTreeData_Projects = JsonConvert.SerializeObject(jsTreeDataNodes) ?? "[]";
                        }

                        // Same node mapping as above, run only under the flag that filled
                        // commonTreeDataTable, because the table is null otherwise.
                        if (toggleUseOfCommonFolder == true)
                        {
                            List<Dictionary<string, object>> jsTreeDataNodes = new List<Dictionary<string, object>>();
                            foreach (DataRow row in commonTreeDataTable.Rows)
                            {
                                Dictionary<string, object> jsTreeNode = new Dictionary<string, object>();
                                jsTreeNode.Add("id", row["Id"]);
                                jsTreeNode.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                jsTreeNode.Add("text", row["Name"]);

                                jsTreeDataNodes.Add(jsTreeNode);
                            }

                            jsTreeData_Common = JsonConvert.SerializeObject(jsTreeDataNodes) ?? "[]";
                        }

                        // Guarded by the same flag that decided whether otherUsersTreeDataTable
                        // was filled.
                        if (toggleUseOfOthersUserFolders)
                        {
                            List<Dictionary<string, object>> jsTreeDataNodes = new List<Dictionary<string, object>>();
                            foreach (DataRow row in otherUsersTreeDataTable.Rows)
                            {
                                Dictionary<string, object> jsTreeNode = new Dictionary<string, object>();
                                jsTreeNode.Add("id", row["Id"]);
                                jsTreeNode.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                                jsTreeNode.Add("text", row["Name"]);

                                jsTreeDataNodes.Add(jsTreeNode);
                            }

                            jsTreeData_OtherUsers = JsonConvert.SerializeObject(jsTreeDataNodes) ?? "[]";
                        }
                    }
                }
            }


            // Each key becomes an option value and each display name becomes the option's visible
            // text.
            Dictionary<string, string> nonProcTypes = new Dictionary<string, string>();
            nonProcTypes.Add("ScanData", "Scan Data");
            nonProcTypes.Add("Document", "Document");
            nonProcTypes.Add("GuideMedia", "Guide Media");
            nonProcTypes.Add("SnapToImage", "SnapTo Image");

            nonProcTypes.Add("360ViewerImage", "360 Viewer Image");
            nonProcTypes.Add("ARMarkerImage", "AR Marker Image");

            nonProcTypes.Add("MaterialPallet", "Material Pallet");

            StringBuilder nonProcTypeOptionsHtmlMarkupSb = new StringBuilder();
            // The leading option has an empty value, so the selector can be submitted with no type
            // chosen.
            nonProcTypeOptionsHtmlMarkupSb.Append("<option value=''>--- Not Specified ---</option>");
            foreach (KeyValuePair<string, string> nonProcTypeKeyPair in nonProcTypes)
            {
                nonProcTypeOptionsHtmlMarkupSb.AppendFormat("<option value='{0}'>{1}</option>", nonProcTypeKeyPair.Key, nonProcTypeKeyPair.Value);
            }

            nonProcTypeOptionsHtmlMarkup = nonProcTypeOptionsHtmlMarkupSb.ToString();
        }


    }
}
