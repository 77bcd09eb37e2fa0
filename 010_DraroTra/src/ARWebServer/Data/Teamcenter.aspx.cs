/*
 * Builds the Teamcenter upload page for the signed-in user, or answers 404 when the Teamcenter API
 * is off. Page_Load checks authentication, the TcAccess and CDSID claims and the upload roles,
 * then reads app settings and fills the page's public fields with HTML and JavaScript text.
 * GenerateUploadDestinationMarkup also fills the jsTreeData_* fields as JSON from the folder
 * tables, so it has to run before anything reads them. The generated script defines client
 * functions such as SetupUploadDestinationRadioEvents, SetupImportRadioEvents and
 * setupSchedulesTable, and looks up elements by the ids that the generated markup writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;

using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Application;
using DraroTra.Logic;
using System.Security.Claims;

namespace DraroTra.ARWebServer.Data
{
    public class Teamcenter : System.Web.UI.Page
    {
        /// <summary>
        /// Application root URL with its trailing slash trimmed, so that appending paths that start
        /// with "/" does not give a double slash.
        /// </summary>
        public string urlPrefix;

        /// <summary>
        /// jsTree data URL for the user's Teamcenter tree, built from urlPrefix and the CDSID claim
        /// in Page_Load.
        /// </summary>
        public string UserTeamcenterRootTreeUrl;
        public string TcSiteUrl;
        public string TcUserId;

        public string UploadDesinationMarkup;
        public string UploadDesinationMarkupScript;

        public string FileProcessingMarkup;
        public string FileProcessingMarkupScript;

        public string ImportSubscribeMarkup;
        public string ImportSubscribeMarkupScript;

        /// <summary>
        /// JavaScript object literal for a new schedule row, built from the default schedule
        /// settings. It stays empty when those settings do not parse into a schedule.
        /// </summary>
        public string DefaultNewSubscriptionRow = "";
        /// <summary>
        /// Kept unless the duration setting parses to an integer greater than zero.
        /// </summary>
        public int DefaultDurationDays = 356;

        /// <summary>
        /// Each tree field holds JSON for jsTree and stays "[]" when its section is not built, for
        /// example the common tree when the user may not use the common folder.
        /// </summary>
        public string jsTreeData_Common = "[]";
        public string jsTreeData_User = "[]";
        public string jsTreeData_Projects = "[]";
        public string jsTreeData_OtherUsers = "[]";

        public bool UseAjaxForTreeLoad;

        public bool TcMultiSite;
        public bool enableSubFolders;

        /// <summary>
        /// True for the Admin and TeamcenterAdmin roles; set at the end of Page_Load.
        /// </summary>
        public bool isTcAdmin;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl uploadPanel;

        /// <summary>
        /// Runs its steps in order, access checks first, so a denied request is redirected before
        /// any markup or database work happens.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
			// For example, if the resolved root is "../", trimming gives "..", and the tree URL
			// then becomes "../Teamcenter/api/ptme?...".
			urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // When the API is unavailable the request returns 404 at once, and every output field
            // keeps its default.
            if (!Global.TeamcenterApiAvailable)
            {
                Response.StatusCode = 404;
                return;
            }

            // Check basic authentication
            if (!User.Identity.IsAuthenticated)
            {
                // Redirect with endResponse true ends the response, so no code after it runs for
                // an unauthenticated user.
                Response.Redirect("~/Error/AccessDenied", true);
            }

            // Check specifc role claims
            if (User.Identity is ClaimsIdentity claimsIdentity)
            {
                var tcAccessClaim = claimsIdentity.FindFirst("TcAccess");
                // Only an explicit "false" value denies access. A missing TcAccess claim lets the
                // user through.
                if (tcAccessClaim != null && tcAccessClaim.Value == "false")
                {
                    Response.Redirect("~/Error/AccessDenied", true);
                }

                // Extract CDSID claim
                var cdsidClaim = claimsIdentity.FindFirst("CDSID");
                // A missing or blank CDSID is denied, because that value becomes TcUserId in the
                // tree URL.
                if (cdsidClaim == null || string.IsNullOrWhiteSpace(cdsidClaim.Value))
                {
                    Response.Redirect("~/Error/AccessDenied", true);
                }
                TcUserId = cdsidClaim.Value;
            }

            // Check that we have the right roles to view the upload page
            enableSubFolders = false;
            // TryParse leaves false when the setting is missing or not a boolean, so subfolders
            // are off by default.
            Boolean.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
            // Any one of the Admin, SubAdmin or CadFileUploader roles is enough. All other users
            // are redirected.
            if (!User.IsInRole("Admin") &&
                !User.IsInRole("SubAdmin") &&
                !User.IsInRole("CadFileUploader"))
            {
                Response.Redirect("~/Error/AccessDenied", true);
            }

            TcSiteUrl = ConfigurationManager.AppSettings["Lanromex_TeamcenterServerUrl"];
            // A missing or invalid multi-site setting makes TcMultiSite false.
            Boolean.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterApiSupportsMultiTcSites"], out TcMultiSite);

            // Must run before the tree fields are used, because this call also fills
            // jsTreeData_Projects, jsTreeData_Common, jsTreeData_User and jsTreeData_OtherUsers.
            UploadDesinationMarkup = GenerateUploadDestinationMarkup();
            UploadDesinationMarkupScript = GenerateUploadDestinationMarkupScript(enableSubFolders);

            // The CDSID is URL-encoded so that any reserved characters in it cannot break the
            // query string.
            UserTeamcenterRootTreeUrl = urlPrefix + "/Teamcenter/api/ptme?cdsid=" + HttpUtility.UrlEncode(TcUserId) + "&format=jstreealtjson";
            var uploaderAllowed = User.IsInRole("LibraryUploader") || User.IsInRole("Admin");

            // Section control disabled for website release
            var updateDatabaseAllowed = false;
            // Both flags are fixed to false, so the helper always gets false for the
            // database-update and transfer-queue sections.
            var queueTransferAllowed = false;

            FileProcessingMarkup = UserUploadHelper.CreateFileProcessingAccordionMarkup(
                uploaderAllowed,
                updateDatabaseAllowed,
                queueTransferAllowed);
            FileProcessingMarkupScript = UserUploadHelper.CreateFileProcessingAccordionMarkupScript(
                urlPrefix);

            ImportSubscribeMarkup = GenerateImportSubscribeMarkup();
            ImportSubscribeMarkupScript = GenerateImportSubscribeMarkupScript();

            // The three settings are handed over under "_0" keys, the same form as one posted
            // schedule row. Only the first parsed schedule is used, and a null result leaves
            // defaultFT null.
            var defaultFT = DraroTra.EFModels.ScheduledReprocessing.WeeklyScheduleTime.ParseFromNvc(
                new NameValueCollection
                {
                    { "WeeklySchedule_Period_0", ConfigurationManager.AppSettings["Lanromex_TeamcenterDefaultSchedulePeriod"] },
                    { "WeeklySchedule_Days_0", ConfigurationManager.AppSettings["Lanromex_TeamcenterDefaultScheduleDays"] },
                    { "WeeklySchedule_Times_0", ConfigurationManager.AppSettings["Lanromex_TeamcenterDefaultScheduleTimes"] },
                })?.FirstOrDefault();
            if (defaultFT != null)
            {
                // For example, Period 2, Days "1,5" and Times "20:00" give {Period: 2, Days:
                // "1,5", Times: "20:00"}. Days and Times are quoted; Period is not.
                DefaultNewSubscriptionRow = "{" + $"Period: {defaultFT.Period}, Days: \"{defaultFT.Days}\", Times: \"{defaultFT.Times}\"" + "}";
            }
            var durdays = 0;
            // A value that does not parse, is zero or is negative leaves DefaultDurationDays at
            // its field default.
            if (Int32.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterDefaultScheduleDurationDays"], out durdays) && durdays > 0)
            {
                DefaultDurationDays = durdays;
            }

            isTcAdmin = User.IsInRole("Admin") || User.IsInRole("TeamcenterAdmin");
        }

        /// <summary>
        /// Returns the HTML for choosing an upload destination: the radio buttons, the user and
        /// project dropdowns, the optional subfolder tree and the notices. On the way it sets the
        /// four jsTreeData_* fields and enableSubFolders as side effects.
        /// </summary>
        private string GenerateUploadDestinationMarkup()
        {
            // Check the app config value to see if user is allowed to go into Common folder
            var allowUseOfCommonFolder = true;
            var allowUploadToAnotherUsersFolder = true;

            Boolean tmp = false;
            // The common folder is blocked only when the setting parses to true. A missing or
            // invalid value leaves it allowed here.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out tmp) && tmp == true)
            {
                allowUseOfCommonFolder = false;
            }

            Boolean tmp2 = false;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out tmp2) && tmp2 == true)
            {
                allowUploadToAnotherUsersFolder = false;
            }

            // Writes enableSubFolders from the same setting that Page_Load reads, so the subfolder
            // block of the markup follows that setting.
            enableSubFolders = false;
            Boolean.TryParse(ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);

            string dropdownMarkupForOtherUsers = null;
            string dropdownMarkupForProject = null;

            var manager = Request.GetOwinContext().GetUserManager<ApplicationUserManager>();

            string currentUserId = User.Identity.GetUserId();

            bool isAdmin = User.IsInRole("Admin");
            bool isSubAdmin = User.IsInRole("SubAdmin");

            // If user isn't an administrator then set the folders they see
            if (allowUseOfCommonFolder && !isAdmin && !isSubAdmin)
            {
                allowUseOfCommonFolder = false;
            }
            if (allowUploadToAnotherUsersFolder && !isAdmin && !isSubAdmin)
            {
                allowUploadToAnotherUsersFolder = false;
            }

            string upToSelfFolderId = null;
            string upToCommonFolderId = null;
            using (var context = new ApplicationDbContext())
            {
                // These ids go into the data-folder-id attributes of the Self and Common radios,
                // which the client script reads as root folder ids.
                upToSelfFolderId = FolderHelper.GetUserFolderId(context, currentUserId);
                upToCommonFolderId = FolderHelper.GetCommonFolderId(context);
            }

            using (var context = new ApplicationDbContext())
            {
                var serializer = new JavaScriptSerializer();

                // Get projects with read write permissions
                var tbl = FolderHelper.GetProjectFoldersTreeDataTableForUser(
                        context,
                        currentUserId,
                        FolderHelper.FolderPermissionLevel.ReadWrite);
                // Each row becomes a node with id, parent and text, the flat node shape jsTree
                // reads.
                var projectsData = new List<Dictionary<string, object>>();

                foreach (DataRow row in tbl.Rows)
                {
                    Dictionary<string, object> node = new Dictionary<string, object>();
                    node.Add("id", row["Id"]);
                    // A null or DBNull parent becomes "#", which jsTree takes as a top-level node.
                    node.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                    node.Add("text", row["Name"]);
                    projectsData.Add(node);
                }
                // The "?? \"[]\"" fallback keeps the field as valid JSON even if serialization
                // returned null.
                jsTreeData_Projects = JsonConvert.SerializeObject(projectsData, Newtonsoft.Json.Formatting.None) ?? "[]";

                // Keeps only top-level nodes, in table order. A non-string parent value becomes
                // null under "as string", so any child node is left out of the dropdown.
                var sortedFolders = projectsData.Where(f => (f["parent"] as string) == "#");
                var projectOptionsBuilder = new StringBuilder();
                projectOptionsBuilder.Append("<select name='ProjectDropdownList' id='ProjectDropdownList' class='form-control'>");
                // The "-1" placeholder value is what the client IsProjectSelected check treats as
                // no project chosen.
                projectOptionsBuilder.Append("<option selected='selected' value='-1'>(Please Select)</option>");
                foreach (var item in sortedFolders)
                    projectOptionsBuilder.AppendFormat("<option value='{1}'>{0}</option>", HttpUtility.HtmlEncode(item["text"]), HttpUtility.HtmlEncode(item["id"]));
                projectOptionsBuilder.Append("</select>");

                dropdownMarkupForProject = projectOptionsBuilder.ToString();

                // Map for "common" and "user/other" folders...

                if (allowUseOfCommonFolder)
                {
                    // Read only when the common folder is allowed, so otherwise jsTreeData_Common
                    // stays "[]".
                    var tbl1 = FolderHelper.GetCommonFoldersTreeDataTableForUser(
                            context,
                            currentUserId,
                            FolderHelper.FolderPermissionLevel.ReadWrite);
                    var commonData = new List<Dictionary<string, object>>();

                    foreach (DataRow row in tbl1.Rows)
                    {
                        Dictionary<string, object> node = new Dictionary<string, object>();
                        node.Add("id", row["Id"]);
                        node.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        node.Add("text", row["Name"]);
                        commonData.Add(node);
                    }
                    jsTreeData_Common = JsonConvert.SerializeObject(commonData, Newtonsoft.Json.Formatting.None) ?? "[]";
                }

                // The user's own folder tree is always loaded, whatever the destination flags are.
                var tbl2 = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(
                        context,
                        currentUserId);
                {
                    var selfData = new List<Dictionary<string, object>>();
                    foreach (DataRow row in tbl2.Rows)
                    {
                        Dictionary<string, object> node = new Dictionary<string, object>();
                        node.Add("id", row["Id"]);
                        node.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                        node.Add("text", row["Name"]);
                        selfData.Add(node);
                    }
                    jsTreeData_User = JsonConvert.SerializeObject(selfData, Newtonsoft.Json.Formatting.None) ?? "[]";

                    // The other-users tree and its dropdown are built only when that destination
                    // survives the config and role checks. Otherwise dropdownMarkupForOtherUsers
                    // stays null and jsTreeData_OtherUsers stays "[]".
                    if (allowUploadToAnotherUsersFolder)
                    {
                        var tbl3 = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(
                                context,
                                currentUserId,
                                FolderHelper.FolderPermissionLevel.ReadWrite);
                        var otherUserData = new List<Dictionary<string, object>>();

                        foreach (DataRow row in tbl3.Rows)
                        {
                            Dictionary<string, object> node = new Dictionary<string, object>();
                            node.Add("id", row["Id"]);
                            node.Add("parent", (row["ParentId"] == DBNull.Value || row["ParentId"] == null) ? "#" : row["ParentId"]);
                            node.Add("text", row["Name"]);
                            otherUserData.Add(node);
                        }
                        jsTreeData_OtherUsers = JsonConvert.SerializeObject(otherUserData, Newtonsoft.Json.Formatting.None) ?? "[]";

                        var users = otherUserData.Where(f => f["parent"] as string == "#").ToList();

                        var builder = new StringBuilder();
                        builder.Append("<select name='UserDropdownList' id='UserDropdownList' class='form-control'>");
                        builder.Append("<option selected='selected' value='-1'>(Please Select)</option>");
                        foreach (var item in users)
                            builder.AppendFormat("<option value='{1}'>{0}</option>", HttpUtility.HtmlEncode(item["text"]), HttpUtility.HtmlEncode(item["id"]));
                        builder.Append("</select>");
                        dropdownMarkupForOtherUsers = builder.ToString();
                    }
                }
            }

            var sb = new StringBuilder();
            // "My User Folder" is always shown and checked by default, which matches the script's
            // starting ShowUploadMessage(1) call.
            sb.Append(@"
<div class='row'>
    <div class='col-md-3'>
        <div class='form-group'>
            <div class='radio' id='Radio_UploadToSelf'>
                <label>
                    <input type='radio' name='UploadFolder' value='Self' data-folder-id='" + upToSelfFolderId + @"' checked>
                    My User Folder
                </label>
            </div>");

            if (allowUseOfCommonFolder)
            {
                sb.Append(@"
            <div class='radio' id='Radio_UploadToCommon'>
                <label>
                    <input type='radio' name='UploadFolder' value='Common' data-folder-id='" + upToCommonFolderId + @"'>
                    Common Folder
                </label>
            </div>");
            }

            // The other-user radio has no data-folder-id. Its root id comes from the
            // UserDropdownList choice in the script instead.
            if (allowUploadToAnotherUsersFolder)
            {
                sb.Append(@"
            <div class='radio' id='Radio_UploadToAnotherUser'>
                <label>
                    <input type='radio' name='UploadFolder' value='User'>
                     Another User's Folder
                </label>
            </div>");
            }

            sb.Append(@"
            <div class='radio' id='Radio_UploadToProject'>
                <label>
                    <input type='radio' name='UploadFolder' value='Project'>
                    Project
                </label>
            </div>
        </div>
    </div>
    <div class='col-md-9'>");

            // The UserSelectDiv block is added only with the radio. When it is absent, the
            // script's getElementById returns null, and the jQuery calls on it do nothing.
            if (allowUploadToAnotherUsersFolder)
            {
                sb.Append(@"
        <div class='form-group' id='UserSelectDiv'>
            <label for='UserDropdownList'>User for which we are uploading files</label>" + dropdownMarkupForOtherUsers + @"
        </div>");
            }

            sb.Append(@"
        <div class='form-group' id='ProjectSelectDiv'>
            <label for='ProjectDropdownList'>Project to which we are uploading files</label>" + dropdownMarkupForProject + @"
        </div>");

            // SubFolderJsTree and the hidden SubFolderId input appear only with subfolders
            // enabled, the same flag that adds the UpdateSubFolderTree calls to the script.
            if (enableSubFolders)
            {
                sb.Append(@"
        <div class='form-group'>
            <label>(Optional) Select sub folder within the folder / project</label>
            <div id='SubFolderJsTree'></div>
            <input type='hidden' name='SubFolderId'/>
        </div>");
            }

            // Add contents
            sb.Append(@"
    </div>
    <div class='col-md-12'>
        <div class='alert alert-info' id='UploadNotificationUserFolder'>
            <strong>Info! </strong><span>The files you upload will only be accessable to you.</span>
        </div>");

            if (allowUseOfCommonFolder)
            {
                sb.Append(@"
        <div class='alert alert-warning' id='UploadNotificationCommonFolder' style='display: none;'>
            <strong>Warning! </strong><span>The files you upload will be accessable to all users!</span>
        </div>");
            }

            if (allowUploadToAnotherUsersFolder)
            {
                sb.Append(@"
        <div class='alert alert-info' id='UploadNotificationAnotherUserFolder' style='display: none;'>
            <strong>Info! </strong><span>The files you upload will be visible to the selected user only.</span>
        </div>");
            }

            sb.Append(@"
        <div class='alert alert-info' id='UploadNotificationProjectFolder' style='display: none;'>
            <strong>Info! </strong><span> The files you upload will be visible to users with Read permission for that project.</span>
        </div>
    </div>
</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns client JavaScript that wires the destination radios and dropdowns to the
        /// notices, validation and upload buttons. The text is put together in fragments, and each
        /// fragment closes the handler body the one before it opened, so the fragments must stay in
        /// this order.
        /// </summary>
        private string GenerateUploadDestinationMarkupScript(bool enableSubfolders)
        {
            var sb = new StringBuilder();
            // Inside these verbatim strings a doubled quote emits one quote, so
            // name=""UploadFolder"" reaches the browser as name="UploadFolder". ShowUploadMessage
            // codes are 1 for Self, 2 for Common, 3 for Project and 4 for another user.
            // RunValidationCheck sets the global ValidationPass that the handlers read.
            // EnableUploads(true) skips per-file start buttons whose row shows a non-empty error,
            // while the button bar's own button is never skipped.
            sb.Append(@"
var ValidationPass = true;
var ValidationErrorMessage = '';
$('#ValidationErrorDiv').hide();

function ShowUploadMessage(i) {
    var upuf = document.getElementById('UploadNotificationUserFolder');
    var upcf = document.getElementById('UploadNotificationCommonFolder');
    var upauf = document.getElementById('UploadNotificationAnotherUserFolder');
    var uppf = document.getElementById('UploadNotificationProjectFolder');
    if (i === 1) {
        $(upuf).show();
        $(upcf).hide();
        $(upauf).hide();
        $(uppf).hide();
        ShowUserSelectDiv(false);
        ShowProjectSelectDiv(false);
    } else if (i === 2) {
        $(upuf).hide();
        $(upcf).show();
        $(upauf).hide();
        $(uppf).hide();
        ShowUserSelectDiv(false);
        ShowProjectSelectDiv(false);
    } else if (i === 3) {
        $(upuf).hide();
        $(upcf).hide();
        $(upauf).hide();
        $(uppf).show();
        ShowUserSelectDiv(false);
        ShowProjectSelectDiv(true);
    } else if (i === 4) {
        $(upuf).hide();
        $(upcf).hide();
        $(upauf).show();
        $(uppf).hide();
        ShowUserSelectDiv(true);
        ShowProjectSelectDiv(false);
    }
}

function IsUploadToAnotherUserSelected()
{
    var radioSelectedValue = $('input:radio[name=""UploadFolder""]:checked').val();
    return radioSelectedValue === 'User';
}

function IsUploadToProjectSelected()
{
    var radioSelectedValue = $('input:radio[name=""UploadFolder""]:checked').val();
    return radioSelectedValue === 'Project';
}

function IsUserSelected()
{
    var selectSelectedValue = $('#UserDropdownList').val();
    return selectSelectedValue != '-1';
}

function IsProjectSelected()
{
    var selectSelectedValue = $('#ProjectDropdownList').val();
    return selectSelectedValue != '-1';
}

function ShowUserSelectDiv(show)
{
    var usd = document.getElementById('UserSelectDiv');
    if (show)
    {
        $(usd).show();
        $(usd).children().prop('disabled', false);
    }
    else
    {
        $(usd).hide();
        $(usd).children().prop('disabled', true);
    }
}

function ShowProjectSelectDiv(show)
{
    var psd = document.getElementById('ProjectSelectDiv');
    if (show)
    {
        $(psd).show();
        $(psd).children().prop('disabled', false);
    }
    else
    {
        $(psd).hide();
        $(psd).children().prop('disabled', true);
    }
}

function IfNoUsersDisableUserRadio()
{
    var cc = $('#UserDropdownList').children('option').length;
    if (cc <= 1 && $('input:radio[name=""UploadFolder""][value=""User""]').length) {
        $('input:radio[name=""UploadFolder""][value=""User""]').prop('disabled', true);
    }
}

function RunValidationCheck()
{
    if (IsUploadToAnotherUserSelected() &&
        !IsUserSelected()) {
        ValidationPass = false;
        ValidationErrorMessage = 'You have selected another user as the upload destination. Please specify the user.';
        $('#ValidationErrorLabel').text(ValidationErrorMessage);
        $('#ValidationErrorDiv').show();
        return;
    }

    if (IsUploadToProjectSelected() &&
    !IsProjectSelected()) {
        ValidationPass = false;
        ValidationErrorMessage = ' You have selected a project the upload destination. Please specify the project.';
        $('#ValidationErrorLabel').text(ValidationErrorMessage);
        $('#ValidationErrorDiv').show();
        return;
    }

    ValidationPass = true;
    $('#ValidationErrorLabel').text('');
    $('#ValidationErrorDiv').hide();
}

function EnableUploads(yes)
{
    $(':button.start').each(function(index) {
        if (!yes || (!IsDisabledUploadDueToUnsupportedContent($(this))))
            $(this).prop('disabled', !yes);
    });
}

function IsDisabledUploadDueToUnsupportedContent(btn)
{
    if (btn.parent().parent().hasClass('fileupload-buttonbar'))
        return false;
    var unsupported = btn.parent().siblings().filter(function(index) {
        return $(this).children('strong.error:not(:empty)').length > 0;
    }).length > 0;
    return unsupported;
}

function SetupUploadDestinationRadioEvents() {
    $('input:radio[name=""UploadFolder""][value=""Self""]').on('click', function() {
        ShowUploadMessage(1);
        RunValidationCheck();
        EnableUploads(true);");

            // The Self handler reads its root id from data-folder-id, which jQuery exposes as
            // data('folderId').
            if (enableSubfolders)
            {
                sb.Append(@"
        var rootFolderId = $(this).data('folderId');
        UpdateSubFolderTree('User', rootFolderId);");
            }

            // Add remaining dynamic code
            sb.Append(@"
    });
    $('input:radio[name=""UploadFolder""][value=""Common""]').on('click', function() {
        ShowUploadMessage(2);
        RunValidationCheck();
        EnableUploads(true);");

            if (enableSubfolders)
            {
                sb.Append(@"
        var rootFolderId = $(this).data('folderId');
        UpdateSubFolderTree('Common', rootFolderId);");
            }

            // Add remaining dynamic code
            sb.Append(@"
    });
    if ($('input:radio[name=""UploadFolder""][value=""Project""]').length) {
        $('input:radio[name=""UploadFolder""][value=""Project""]').on('click', function() {
            ShowUploadMessage(3);
            RunValidationCheck();
            if (ValidationPass)
                EnableUploads(true);
            else
                EnableUploads(false);");
            if (enableSubfolders)
            {
                sb.Append(@"
            var rootFolderId = $('#ProjectSelectDiv select').val();
            UpdateSubFolderTree('Project', rootFolderId);");
            }
            sb.Append(@"
        });
    }
    if ($('input:radio[name=""UploadFolder""][value=""User""]').length) {
        $('input:radio[name=""UploadFolder""][value=""User""]').on('click', function() {
            ShowUploadMessage(4);
            RunValidationCheck();
            if (ValidationPass)
                EnableUploads(true);
            else
                EnableUploads(false);");
            if (enableSubfolders)
            {
                sb.Append(@"
            var rootFolderId = $('#UserSelectDiv select').val();
            UpdateSubFolderTree('OtherUser', rootFolderId);");
            }
            // The dropdown change handlers run the same validation, so choosing a user or project
            // re-enables uploads that a radio click had disabled.
            sb.Append(@"
        });
    }
    $('#CustomOptionsCheckbox').change(function() {
        $('#CustomOptionsString').prop('disabled', !this.checked);
    });
    
    /* If uploading to user folder without having selected a user disable uploads */
    $('#UserDropdownList').on('change', function() {
        RunValidationCheck();
        if (ValidationPass)
            EnableUploads(true);
        else
            EnableUploads(false);");

            if (enableSubfolders)
            {
                sb.Append(@"
        var rootFolderId = $(this).val();
        UpdateSubFolderTree('OtherUser', rootFolderId);");
            }
            sb.Append(@"
    });
    
    /* If uploading to project folder without having selected a project disable uploads */
    $('#ProjectDropdownList').on('change', function() {
        RunValidationCheck();
        if (ValidationPass)
            EnableUploads(true);
        else
            EnableUploads(false);");
            if (enableSubfolders)
            {
                sb.Append(@"
        var rootFolderId = $(this).val();
        UpdateSubFolderTree('Project', rootFolderId); ");
            }

            // Closing setup: the user-folder view is shown first, and IfNoUsersDisableUserRadio
            // disables the other-user radio when its dropdown holds only the placeholder, that is,
            // one option or none.
            sb.Append(@"
    });
    
    ShowUploadMessage(1);
    IfNoUsersDisableUserRadio();");

            if (enableSubfolders)
            {
                // With subfolders enabled, the tree starts at the user's own folder, matching the
                // Self radio that is checked by default.
                sb.Append(@"
    var selfFolderId = $('input:radio[name=""UploadFolder""][value=""Self""]').data('folderId');
    UpdateSubFolderTree('User', selfFolderId); ");
            }

            // Each checkbox enables or disables its file input. A clear button shows only while
            // its input has a value, and clicking it empties the input and hides the button again.
            sb.Append(@"

    $('#optSetCommandFile').change(function () {
        $('#optCommandFile').prop('disabled', !$(this).is(':checked'));
    });
    $('#optSetSliceFile').change(function () {
        $('#optSliceFile').prop('disabled', !$(this).is(':checked'));
    });

    $('#optCommandFile').change(function () {
        if ($(this).val() != null && $(this).val() !== """") {
            $('#optClearCommandFile').show();
        } else {
            $('#optClearCommandFile').hide();
        }
    });
    $('#optSliceFile').change(function () {
        if ($(this).val() != null && $(this).val() !== """") {
            $('#optClearSliceFile').show();
        } else {
            $('#optClearSliceFile').hide();
        }
    });

    $('#optClearCommandFile').click(function () {
        $('#optCommandFile').val(null);
        $(this).hide();
    });
    $('#optClearSliceFile').click(function () {
        $('#optSliceFile').val(null);
        $(this).hide();
    });

}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns static HTML with three SubmitAction radios (Import, Subscribe,
        /// ImportAndSubscribe), with Import checked. Trim removes the leading newline that the
        /// verbatim string starts with.
        /// </summary>
        private string GenerateImportSubscribeMarkup()
        {
            var sb = new StringBuilder();
            sb.Append(@"
<div class='row'>
  <div class='col-md-12 nodeactions'>
    <div class='form-group'>
      <p>Import to download and process this node now once. Subscribe to periodicaly check for updated data. If a change is found the new JT file is downloaded and processed to keep the resultant model up-to-date.</p>
      <div class='radio'>
        <label>
          <input name='SubmitAction' type='radio' checked='' value='Import'>
          Import
        </label>
      </div>
      <div class='radio'>
        <label>
          <input name='SubmitAction' type='radio' value='Subscribe'>
          Subscribe
        </label>
      </div>
      <div class='radio'>
        <label>
          <input name='SubmitAction' type='radio' value='ImportAndSubscribe'>
           Import and Subscribe
        </label>
      </div>
    </div>
  </div>
<div>");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns static JavaScript. SetupImportRadioEvents shows div.subscriptiondetails for
        /// Subscribe and ImportAndSubscribe and hides it for Import. setupSchedulesTable builds an
        /// editable bootstrap-table of weekly schedules. addSchedulesMarkup appends the empty table
        /// and its toolbar for setupSchedulesTable to fill.
        /// </summary>
        private string GenerateImportSubscribeMarkupScript()
        {
            var sb = new StringBuilder();
            // Period choices run from 1 to 13 weeks, because the loop starts at 2 below 14. Days
            // are 0 for Sunday through 6 for Saturday, joined with ",". The nested loops make 24 ×
            // 4 = 96 times, from 00:00 to 23:45. Each editable column rejects an empty value. A
            // null or undefined initialData becomes an empty table. The column fields Period, Days
            // and Times are the names written into DefaultNewSubscriptionRow. Insert Row adds a
            // row carrying only a fresh uuidv4 Id.
            sb.Append(@"
function SetupImportRadioEvents() {
    $('input[type=radio][name=SubmitAction]').change(function() {
        if (this.value == 'Import') {
            $('div.subscriptiondetails').hide();
        } else if (this.value == 'Subscribe' || this.value == 'ImportAndSubscribe') {
            $('div.subscriptiondetails').show();
        }
    });
}
function setupSchedulesTable(initialData) {
    // Choose Period options
    var periodData = [];
    periodData.push({ value: 1, text: 'Every week' });
    for (var i = 2; i < 14; i++)
    {
        periodData.push({ value: i, text: `Every ${i} weeks` });
    }
    // Choose day options
    var daysData = [
        { value: 0, text: 'Sunday' },
        { value: 1, text: 'Monday' },
        { value: 2, text: 'Tuesday' },
        { value: 3, text: 'Wednesday' },
        { value: 4, text: 'Thursday' },
        { value: 5, text: 'Friday' },
        { value: 6, text: 'Saturday' }
    ];

    // Create 24 times from 00:00 to 23:45 (inclusive) in 15 min increments
    var timesData = [];
    for (var i = 0; i < 24; i++) {
        for (var j = 0; j < 4; j++) {
            var t = String(i).padStart(2, '0') + ':' + String(j * 15).padStart(2, '0');
            timesData.push({ id: t, text: t });
        }
    }

    if (initialData === undefined || initialData == null) {
        initialData = [];
    }

    // Initialize the schedules table
    $('#table-weeklySchedules').bootstrapTable({
        columns: [
            {
                field: 'Period',
                title: 'Period',
                editable: {
                    title: 'Select period',
                    type: 'select',
                    source: periodData,
                    validate: function (value) {
                        if ($.trim(value) == '') {
                            return 'Please select a period!';
                        }
                    }
                }
            },
            {
                field: 'Days',
                title: 'Days',
                editable: {
                    title: 'Select run days',
                    separator: ',',
                    type: 'checklist',
                    source: daysData,
                    validate: function (value) {
                        if ($.trim(value) == '') {
                            return 'Please select at least one day!';
                        }
                    }
                }
            },
            {
                field: 'Times',
                title: 'Times',
                editable: {
                    title: 'Select run times  (type to search)',
                    width: 200,
                    type: 'select2',
                    source: timesData,
                    select2: {
                        allowClear: true,
                        //closeOnSelect: false,
                        multiple: true,
                        placeholder: 'Select run times',
                        //scrollAfterSelect: true,
                        width: '240px'
                    },
                    validate: function (value) {
                        if ($.trim(value) == '') {
                            return 'Please select at least one time!';
                        }
                    }
                }
            },
            {
                title: 'Remove',
                events: bootstrapTableOperateEvents,
                formatter: DeleteClientRowButtonFormatter
            }
        ],
        data: initialData
    });

    // Have the 'inset row' button add to our table,
    // Pick some reasonable defaults for the new row (every Friday at 8pm?)
    $('#insertRowBtn').click(function (event) {
        event.preventDefault();
        rowCount = $('#table-weeklySchedules').bootstrapTable('getData').length;
        $('#table-weeklySchedules').bootstrapTable('insertRow', {
            index: rowCount + 1,
            row: {
                Id: uuidv4()
            }
        });
    });
}
function addSchedulesMarkup(formGroup) {
    //Add table
    // Note: can't specify the 'editable and select2' objects via data attributes
    // So don't define the tables columns here
    formGroup.append('<p>Define weekly schedules in which to reprocess this file.</p>');

    formGroup.append(`<div class='tableInModelDialog'>
<div id='toolbar-weeklySchedules'>
  <button id='insertRowBtn' type='button' class='btn btn-default'><i class='glyphicon glyphicon-plus icon-plus'></i> Insert Row</button>
</div>
<table id='table-weeklySchedules'
    data-toggle='table'
    data-toolbar='toolbar-weeklySchedules'
    data-click-to-select='false'>
</table></div>`);
}
");
            return sb.ToString();
        }
    }
}
