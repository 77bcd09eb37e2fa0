/*
 * Prepares the upload page on each load. Two settings, held in the active and system flags, decide
 * whether the common folder and the upload-to-another-user options exist, and those flags gate
 * several later steps. Folder ids and external back-end server choices are resolved first, then
 * users lacking the Admin, SubAdmin or CadFileUploader role are redirected away. The rest sets
 * radio-button visibility by role, fills the user and project drop-downs, picks a default process
 * id, and turns FolderHelper DataTables into flat id/parent/text JSON arrays for the folder trees.
 * Results are handed over through public fields.
 */
using System;
using System.Web;
using System.Web.Configuration;
using DraroTra.EFContext.Application;
using FlexLM;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using DraroTra.Models;
using DraroTra.Logic;
using Newtonsoft.Json;
using System.Data;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Data
{
    public partial class Upload : System.Web.UI.Page
    {
        public string urlPrefix;
        public string commonFolderId;
        public string userFolderId;
        /// <summary>
        /// Id of the default processing entry; stays null when the process table is empty.
        /// </summary>
        public string DefaultProcId;
        public int uploadChunkSizeBytes;
        public bool restrictUploadTypes = false;
        public string acceptFileInputAttribute;
        public string OutputPathChoicesHtml;
        public string LibCompChoicesHtml;
        public string ProjectChoicesHtml;
        public string BinChoicesHtml;

        public bool enableSubFolders;
        public bool ProcessExternaly;
        /// <summary>
        /// Option markup for external back-end servers; left null when no external processing
        /// helper exists.
        /// </summary>
        public string extServerChoicesHtml;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Trailing slash is trimmed so markup can append paths that start with '/'.
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            // active gates the common folder and system gates uploading to other users' folders;
            // both stay true unless a setting turns them off.
            bool active = true;
            bool system = true;
            bool result_1 = false;
            // Only a value that parses as true disables the common folder; a missing or malformed
            // setting leaves it on.
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out result_1) && result_1)
            {
                active = false;
            }
            bool result_2 = false;
            // Same rule here: only an explicit true hides the upload-to-another-user option.
            if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out result_2) && result_2)
            {
                system = false;
            }
            string currentUserId = User.Identity.GetUserId();
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                if (active)
                {
                    // commonFolderId stays null when the common folder is disabled.
                    this.commonFolderId = FolderHelper.GetCommonFolderId(db);
                }
                this.userFolderId = FolderHelper.GetUserFolderId(db, currentUserId);
            }

            // Needs both an existing helper and its ProcessFilesOnExternalServer flag; a null
            // helper gives false rather than an exception.
            this.ProcessExternaly = Global.ExternalFileProcessingHelper != null && Global.ExternalFileProcessingHelper.ProcessFilesOnExternalServer;

            string extServerDefault = null;
            if (Global.ExternalFileProcessingHelper != null)
            {
                // The first back-end URL becomes the preselected choice; an empty list gives a
                // null default.
                extServerDefault = Global.ExternalFileProcessingHelper.BackEndServerUrls.FirstOrDefault();
                this.extServerChoicesHtml = UserUploadHelper.MakeHtmlChoiceMarkup(Global.ExternalFileProcessingHelper.BackEndServerUrls, extServerDefault);
            }

            this.restrictUploadTypes = false;
            System.Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["CheckReadLegLicensesOnStartup"], out this.restrictUploadTypes);

            this.restrictUploadTypes = false;
            if (this.restrictUploadTypes && Global.FlexLicManager != null)
            {
                // Extension lists per input format. The settings group always opens the attribute,
                // and each other group is added only when its name appears in
                // Global.AvailableInputs.
                string settings = ".xml, .tdp, .zip, .gco, .bellelin, .bin";
                string jts = ".jt, .vf, .vfz, .plmxml";
                string catia_v5 = ".catpart, .catproduct, .cgr";
                string nx = ".prt";
                string creo = ".prt, .asm";
                string step = ".step, .stp";
                string solidworks = ".sldprt, .sldasm";
                string inventor = ".ipt, .iam";
                string maya = ".ma, .mb";
                string alias = ".wire";
                string vred = ".vpb, .vpe";
                string creoview = ".pvs, .ol, .pvz";
                string iges = ".iges, .igs";
                string icem_surf = ".sdb, .ipa, .icem, .sea, .rms";
                string fbx = ".fbx";
                string gltf = ".glb, .gltf";
                string obj = ".obj";
                string revit = ".rfa, .rvt";
                string navisworks = ".nwf, .nwd";
                string scanData = ".pts, .ptx, .xyz, .ply";

                StringBuilder b = new StringBuilder();

                b.Append("accept=\"" + settings);

                // Names match exactly and case-sensitively, and an unrecognised name appends
                // nothing. For inputs JT and STEP the result is accept=".xml, .tdp, .zip, .gco,
                // .bellelin, .bin, .jt, .vf, .vfz, .plmxml, .step, .stp". NX and Creo both
                // contribute .prt.
                foreach (string availInput in Global.AvailableInputs)
                {
                    switch (availInput)
                    {
                        case "JT":
                            {
                                b.Append(", " + jts);
                                break;
                            }
                        case "CATIA V5":
                            {
                                b.Append(", " + catia_v5);
                                break;
                            }
                        case "NX":
                            {
                                b.Append(", " + nx);
                                break;
                            }
                        case "Creo":
                            {
                                b.Append(", " + creo);
                                break;
                            }
                        case "STEP":
                            {
                                b.Append(", " + step);
                                break;
                            }
                        case "SolidWorks":
                            {
                                b.Append(", " + solidworks);
                                break;
                            }
                        case "Inventor":
                            {
                                b.Append(", " + inventor);
                                break;
                            }
                        case "Maya":
                            {
                                b.Append(", " + maya);
                                break;
                            }
                        case "Alias":
                            {
                                b.Append(", " + alias);
                                break;
                            }
                        case "VRED":
                            {
                                b.Append(", " + vred);
                                break;
                            }
                        case "CreoView":
                            {
                                b.Append(", " + creoview);
                                break;
                            }
                        case "IGES":
                            {
                                b.Append(", " + iges);
                                break;
                            }
                        case "ICEM Surf":
                            {
                                b.Append(", " + icem_surf);
                                break;
                            }
                        case "FBX":
                            {
                                b.Append(", " + fbx);
                                break;
                            }
                        case "GLTF":
                            {
                                b.Append(", " + gltf);
                                break;
                            }
                        case "OBJ":
                            {
                                b.Append(", " + obj);
                                break;
                            }
                        case "Revit":
                            {
                                b.Append(", " + revit);
                                break;
                            }
                        case "Navisworks":
                            {
                                b.Append(", " + navisworks);
                                break;
                            }
                        case "ScanData":
                            {
                                b.Append(", " + scanData);
                                break;
                            }
                    }
                }

                // Closes the quoted value opened with accept=.
                b.Append("\"");
                this.acceptFileInputAttribute = b.ToString();
            }

            // Redirect with endResponse true stops this handler for users without any of the three
            // roles, so only those roles reach the markup built below.
            if (!(User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader")))
            {
                Response.Redirect("~/Error/AccessDenied", true);
            }

            // Form and script are generated against the same 'CustomOptionsString' name.
            this.defaultTpmProcConfigForm = TpmOptionsStringHelper.GenerateDefaultProcHtmlAccordionHtmlMarkup( "custOptAccordion", "CustomOptionsString");
            this.defaultTpmProcConfigScript = TpmOptionsStringHelper.GenerateDefaultProcHtmlAccordionHtmlScriptMarkup("CustomOptionsString");

            // 209715200 = 200 × 1024 × 1024. A configured value replaces it only if it parses as
            // an integer above zero; zero, negative or non-numeric values keep the default.
            this.uploadChunkSizeBytes = 209715200; //200MiB as bytes
            int configuredChunkSize;
            if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["UploadChunkSizeBytes"], out configuredChunkSize) && configuredChunkSize > 0)
            {
                this.uploadChunkSizeBytes = configuredChunkSize;
            }

            // The user manager is used below only to list the other users.
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

            // Starts with common and other-user uploads hidden and disabled and project upload
            // shown; the Admin/SubAdmin branch below re-enables the first two when the flags
            // allow.
            this.Radio_UploadToCommon.Disabled = true;
            this.Radio_UploadToCommon.Visible = false;

            this.Radio_UploadToAnotherUser.Disabled = true;
            this.Radio_UploadToAnotherUser.Visible = false;

            this.Radio_UploadToProject.Disabled = false;
            this.Radio_UploadToProject.Visible = true;

            this.additionalOutputsCheckboxMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutput");
            string parentMarkup_dontUse_dontUse = null;
            // No parent selector is passed here, whereas the history page passes
            // '#outputSelectDiv'.
            this.additionalOutputsCheckboxMarkupScript = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkupScript(parentMarkup_dontUse_dontUse);


            // if admin so has all choices
            // if subadmin - has all choices too
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                if (active)
                {
                    this.Radio_UploadToCommon.Disabled = false;
                    this.Radio_UploadToCommon.Visible = true;
                }

                if (system)
                {
                    this.Radio_UploadToAnotherUser.Disabled = false;
                    this.Radio_UploadToAnotherUser.Visible = true;

                    // Every user except the current one, loaded into memory so the emptiness check
                    // below needs no second query.
                    var allUsersList = manager.Users.Where(a => a.Id != currentUserId).ToArray();

                    foreach (ApplicationUser user in allUsersList)
                    {
                        // User name is the label and user id the value.
                        ListItem item = new ListItem(user.UserName, user.Id, true);
                        this.UserDropdownList.Items.Add(item);
                    }

                    // With no other users the option is hidden again even though the setting
                    // allowed it.
                    if (allUsersList.Count() == 0)
                    {
                        this.Radio_UploadToAnotherUser.Disabled = true;
                        this.Radio_UploadToAnotherUser.Visible = false;
                    }
                }
            }
            
            // Choice lists are read from the named choices files here and turned into option
            // markup at the end of the method.
            string[] outputPathsChoices = PredefinedProperties.ReadChoicesFile("OutputPaths").ToArray();
            string[] libCompChoices = PredefinedProperties.ReadChoicesFile("LibraryComponent").ToArray();
            string[] binChoices = PredefinedProperties.ReadChoicesFile("BinContent").ToArray();
            
            string currentUserID = User.Identity.GetUserId();
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // Prefers the first process whose name starts with 'Default'. Otherwise it takes
                // whichever id the unordered query returns first, and with no processes
                // DefaultProcId remains null.
                DefaultProcId = db.TpmProcesses.Where(a => a.Name.StartsWith("Default")).Select(a => a.Id).FirstOrDefault();
                if (DefaultProcId == null)
                {
                    var procids = db.TpmProcesses.Select(a => a.Id).ToArray();
                    if (procids.Length >= 1)
                    {
                        DefaultProcId = procids[0];
                    }
                }
                JavaScriptSerializer jsSerialiser = new JavaScriptSerializer();
                // Lists only project folders the user can read and write.
                DataTable dataTable_Project = FolderHelper.GetProjectFoldersTreeDataTableForUser(db, currentUserID, FolderHelper.FolderPermissionLevel.ReadWrite);
                var rows1 = new List<Dictionary<string, object>>();
                foreach (System.Data.DataRow dr in dataTable_Project.Rows)
                {
                    var row1 = new Dictionary<string, object>();
                    row1.Add("id", dr["Id"]);
                    // Rows with a null or DBNull ParentId are top-level and get '#' as parent, the
                    // root marker of this flat tree format; e.g. Id "a1", ParentId DBNull, Name
                    // "Cars" becomes {"id":"a1","parent":"#","text":"Cars"}.
                    row1.Add("parent", (dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null) ? "#" : dr["ParentId"]);
                    row1.Add("text", dr["Name"]);
                    rows1.Add(row1);

                    // Top-level project folders also become drop-down entries; the as casts yield
                    // null for columns that are not strings.
                    if(dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null)
                    {
                        ListItem item = new ListItem(dr["Name"] as string, dr["Id"] as string, true);
                        this.ProjectDropdownList.Items.Add(item);
                    }
                }
                // An empty table serialises to "[]".
                this.jsTreeData_Projects = JsonConvert.SerializeObject(rows1, Formatting.None) ?? "[]";

                // When the common folder is disabled, jsTreeData_Common keeps its "[]"
                // initialiser.
                if (active)
                {
                    DataTable dataTable_Common = FolderHelper.GetCommonFoldersTreeDataTableForUser(db, currentUserID, FolderHelper.FolderPermissionLevel.ReadWrite);
                    var rows2 = new List<Dictionary<string, object>>();
                    foreach (System.Data.DataRow dr in dataTable_Common.Rows)
                    {
                        var row2 = new Dictionary<string, object>();
                        row2.Add("id", dr["Id"]);
                        row2.Add("parent", (dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null) ? "#" : dr["ParentId"]);
                        row2.Add("text", dr["Name"]);
                        rows2.Add(row2);
                    }
                    this.jsTreeData_Common = JsonConvert.SerializeObject(rows2, Formatting.None) ?? "[]";
                }

                // The user's own folders are fetched without a permission level, unlike the other
                // three trees.
                DataTable dataTable_User = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(db, currentUserID);
                {
                    var rows3 = new List<Dictionary<string, object>>();
                    foreach (System.Data.DataRow dr in dataTable_User.Rows)
                    {
                        var row3 = new Dictionary<string, object>();
                        row3.Add("id", dr["Id"]);
                        row3.Add("parent", (dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null) ? "#" : dr["ParentId"]);
                        row3.Add("text", dr["Name"]);
                        rows3.Add(row3);
                    }
                    this.jsTreeData_User = JsonConvert.SerializeObject(rows3, Formatting.None) ?? "[]";

                    if (system)
                    {
                        // Top-level folders of other users are added to UserDropdownList after the
                        // user entries from the Admin/SubAdmin branch, so for those roles the list
                        // can hold both kinds.
                        DataTable dataTable_OtherUsers = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(db, currentUserID, FolderHelper.FolderPermissionLevel.ReadWrite);
                        var rows4 = new List<Dictionary<string, object>>();
                        foreach (System.Data.DataRow dr in dataTable_OtherUsers.Rows)
                        {
                            var row4 = new Dictionary<string, object>();
                            row4.Add("id", dr["Id"]);
                            row4.Add("parent", (dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null) ? "#" : dr["ParentId"]);
                            row4.Add("text", dr["Name"]);
                            rows4.Add(row4);
                            if (dr["ParentId"] == System.DBNull.Value || dr["ParentId"] == null)
                            {
                                ListItem item = new ListItem(dr["Name"] as string, dr["Id"] as string, true);
                                this.UserDropdownList.Items.Add(item);
                            }
                        }
                        this.jsTreeData_OtherUsers = JsonConvert.SerializeObject(rows4, Formatting.None) ?? "[]";
                    }
                }
            }
            
            // then populate page with: 
            // OutputPath locations
            this.OutputPathChoicesHtml = UserUploadHelper.MakeHtmlChoiceMarkup(outputPathsChoices, null);

            // LibraryComp
            this.LibCompChoicesHtml = UserUploadHelper.MakeHtmlChoiceMarkup(libCompChoices, null);
            // BinContent
            this.BinChoicesHtml = UserUploadHelper.MakeHtmlChoiceMarkup(binChoices, null);

            this.enableSubFolders = false;
            // TryParse yields false on a missing or malformed value, so subfolders stay off unless
            // the setting is true.
            System.Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out this.enableSubFolders);
        }

        /// <summary>
        /// Initialisers run before Page_Load, so fields that no branch sets still hold empty
        /// markup.
        /// </summary>
        public string defaultTpmProcConfigForm = "";
        public string defaultTpmProcConfigScript = "";
        public string additionalOutputsCheckboxMarkup = "";
        public string additionalOutputsCheckboxMarkupScript = "";

        /// <summary>
        /// Each tree field defaults to "[]" so it is valid empty JSON when its tree is not built.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";
    }
}
