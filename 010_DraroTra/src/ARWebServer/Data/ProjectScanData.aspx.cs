/*
 * Builds the data for a project scan-data page. This covers permission flags from the user's
 * roles, a flag telling whether external scan directories are configured for rescanning, an HTML
 * option list of project folders with the requested project preselected, and the page title. When
 * subfolders are enabled it also builds jsTree-style JSON arrays of folder trees. All results land
 * in public fields that the page markup reads, each starting from a fixed default so skipped
 * sections still render. Several separate database contexts are opened, each disposed by its using
 * block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Web.UI;
using Microsoft.AspNet.Identity;

namespace DraroTra.ARWebServer.Data {
  public partial class ProjectScanData : System.Web.UI.Page {
    public string urlPrefix;

    public bool canUpload;
    public bool canEditDelete;
    public bool canRescanExternalDirectories;

    public string projectId;
    public string projectName;
    public string projectSelectOptionsMarkup;

    public bool enableSubFolders;

    /// <summary>
    /// Default to an empty JSON array so the markup gets valid data when subfolders are disabled or
    /// a section is hidden.
    /// </summary>
    public string jsTreeData_Common = "[]";
    public string jsTreeData_User = "[]";
    public string jsTreeData_Projects = "[]";
    public string jsTreeData_OtherUsers = "[]";

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      // Resets the per-request outputs before they are recomputed.
      this.projectId = null;
      this.projectName = null;
      this.projectSelectOptionsMarkup = null;

      this.canUpload = false;
      this.canEditDelete = false;

      this.canEditDelete = false;
      // Admin, SubAdmin and CadFileUploader may upload and edit; any other signed-in user may only
      // edit; an anonymous user gets neither.
      if( User.IsInRole( "Admin" ) || User.IsInRole("SubAdmin") ) {
        this.canUpload = true;
        this.canEditDelete = true;
      }
      else if( User.IsInRole( "CadFileUploader" ) ) {
        this.canUpload = true;
        this.canEditDelete = true;
      }
      else if( User.Identity.IsAuthenticated ) {
        this.canEditDelete = true;
      }

      // Only uploaders trigger the settings lookup that decides whether rescanning is offered.
      if ( this.canUpload ) {
        using (var db = new EFContext.Application.ApplicationDbContext() ) {
          // Each entry pairs a settings name with a second value; only the settings name is used
          // by the check below.
          var possibleScanDirectorySettingNames = new [] {
            new [] { "NonProcExternalScanDataDirectories", "ScanData" }
          };
          foreach( var set in possibleScanDirectorySettingNames ) {
            string settingName = set[0];
            string arParamForClient = set[1];
            string settingValue = null;
            if ( Logic.TesSettingsHelper.GetValueByName( db, settingName, ref settingValue ) ) {
              // The setting is a comma-separated list: "a,,b" yields two entries and enables
              // rescanning, while "," or a null value yields none and leaves the flag false.
              if( ( settingValue??"" ).Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ).Length > 0 ) {
                this.canRescanExternalDirectories = true;
                // One configured setting is enough, so the loop stops at the first match.
                break;
              }
            }
          }
        }
      }


      // First ProjectId value from the query string, or null when the sequence is empty.
      this.projectId = Logic.WebApiHelper.GetValuesFromNvc(Request.QueryString, "ProjectId").FirstOrDefault();
      StringBuilder sb = new StringBuilder();
      using (var db = new EFContext.Application.ApplicationDbContext()) {
        EFModels.FolderStructure.Folder[] f = null;
        // Admins and sub-admins list every project folder; other users see only folders they can
        // at least read.
        if( User.IsInRole( "Admin" ) || User.IsInRole( "SubAdmin" ) ) {
          f = Logic.FolderHelper.GetAllProjectFolders(db, this.User.Identity.GetUserId());
        }
        else {
          f = Logic.FolderHelper.GetProjectFoldersForUser(db, this.User.Identity.GetUserId(), Logic.FolderHelper.FolderPermissionLevel.Read);
        }
        foreach (var folder in f) {
          // The third argument adds " selected" only for the folder whose Id equals projectId;
          // otherwise it is null, which AppendFormat writes as nothing. Ids and names are
          // HTML-encoded before going into the attribute and text.
          sb.AppendFormat("<option value='{0}'{2}>{1}</option>", System.Web.HttpUtility.HtmlEncode( folder.Id ), System.Web.HttpUtility.HtmlEncode( folder.Name ), ( ( this.projectId != null ) && ( this.projectId == folder.Id ) ) ? " selected" : null );
        }
        this.projectSelectOptionsMarkup = sb.ToString();
        // Null when projectId is null or matches no folder, which makes the title read "Project ''
        // Scan Data Files".
        this.projectName = db.Folders.Where( a => a.Id == this.projectId ).Select( a => a.Name ).FirstOrDefault();
      }
      this.Page.Title = string.Format("Project '{0}' Scan Data Files", this.projectName);

      string currentUserId = User.Identity.GetUserId();

      bool commonSectionVisible = true;
      bool otherUsersSectionVisible = true;

      // Only a value that parses to true hides a section; a missing or unparsable setting keeps it
      // visible.
      bool disableUseOfCommonFolderData = false;
      if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out disableUseOfCommonFolderData) && disableUseOfCommonFolderData) {
        commonSectionVisible = false;
      }

      bool removeUploadToAnotherUsersFolderFromUploadPageData = false;
      if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out removeUploadToAnotherUsersFolderFromUploadPageData) && removeUploadToAnotherUsersFolderFromUploadPageData) {
        otherUsersSectionVisible = false;
      }

      //We need to wait to convert the data to JSON until we are in the page (the constructor is too soon-- this is about when the Response.Write( MakJsTreeData ) would occur!)
      // If you don't defer it, the js tree data will be null and it will get all other data as undefined...
      //In a sense, it's better this way, because we wont' be trying to calculate these things unless the elements are enabled and visible
      enableSubFolders = false;
      // When the setting is absent or unparsable, enableSubFolders stays false and all four tree
      // fields keep "[]".
      bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
      if (enableSubFolders) {
        using( EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext() ) { 
          System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

          // The project, common and other-user trees ask for ReadWrite permission, a stricter
          // level than the Read used for the project list above.
          System.Data.DataTable userProjectsTreeData = Logic.FolderHelper.GetProjectFoldersTreeDataTableForUser(db, currentUserId, Logic.FolderHelper.FolderPermissionLevel.ReadWrite);
          List<Dictionary<string, object>> projectFoldersList = new List<Dictionary<string, object>>();
          foreach (System.Data.DataRow dr in userProjectsTreeData.Rows) {
            Dictionary<string, object> rowDictionary = new Dictionary<string, object>();
            rowDictionary.Add("id", dr["Id"]);
            // A row whose ParentId is null or DBNull gets parent "#", which marks a top-level node
            // in jsTree's flat format; other rows keep their parent id so the client can nest
            // them.
            rowDictionary.Add("parent", ((dr["ParentId"] == DBNull.Value) || (dr["ParentId"] == null)) ? "#" : dr["ParentId"]);
            rowDictionary.Add("text", dr["Name"]);
            projectFoldersList.Add(rowDictionary);
          }
          jsTreeData_Projects = Newtonsoft.Json.JsonConvert.SerializeObject(projectFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";

          // The common and other-users trees are queried only when their sections are visible;
          // otherwise their fields stay "[]".
          if (commonSectionVisible) {
            System.Data.DataTable commonTreeData = Logic.FolderHelper.GetCommonFoldersTreeDataTableForUser(db, currentUserId, Logic.FolderHelper.FolderPermissionLevel.ReadWrite);

            List<object> commonFoldersList = new List<object>();
            foreach( System.Data.DataRow dr in commonTreeData.Rows ) {
              Dictionary<string, object> rowDictionary = new Dictionary<string, object>();
              rowDictionary.Add("id", dr["Id"]);
              rowDictionary.Add( "parent",( ( dr["ParentId"] == DBNull.Value ) || ( dr["ParentId"] == null )) ? "#" : dr["ParentId"] );
              rowDictionary.Add( "text", dr["Name"] );
              commonFoldersList.Add( rowDictionary );
            }
            jsTreeData_Common = Newtonsoft.Json.JsonConvert.SerializeObject(commonFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";
          }

          // The current user's own folder tree is built regardless of the visibility settings.
          System.Data.DataTable userFoldersTreeData = Logic.FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(db, currentUserId);
          List<object> userFoldersList = new List<object>();
          foreach( System.Data.DataRow dr in userFoldersTreeData.Rows ) {
            Dictionary<string, object> rowDictionary = new Dictionary<string, object>();
            rowDictionary.Add("id", dr["Id"]);
            rowDictionary.Add( "parent", ((dr["ParentId"] == DBNull.Value) || (dr["ParentId"] == null)) ? "#" : dr["ParentId"]);
            rowDictionary.Add( "text", dr["Name"]);
            userFoldersList.Add( rowDictionary );
          }
          jsTreeData_User = Newtonsoft.Json.JsonConvert.SerializeObject( userFoldersList, Newtonsoft.Json.Formatting.None ) ?? "[]";

          if (otherUsersSectionVisible) {
            System.Data.DataTable otherUserFoldersTreeData = Logic.FolderHelper.GetOtherUserFoldersTreeDataTableForUser(db, currentUserId, Logic.FolderHelper.FolderPermissionLevel.ReadWrite);
            List<object> otherUserFoldersList = new List<object>();
            foreach( System.Data.DataRow dr in otherUserFoldersTreeData.Rows ) {
              Dictionary<string, object> rowDictionary = new Dictionary<string, object>();
              rowDictionary.Add("id", dr["Id"]);
              rowDictionary.Add("parent", ((dr["ParentId"] == DBNull.Value) || (dr["ParentId"] == null)) ? "#" : dr["ParentId"]);
              rowDictionary.Add("text", dr["Name"]);
              otherUserFoldersList.Add( rowDictionary );
            }
            jsTreeData_OtherUsers = Newtonsoft.Json.JsonConvert.SerializeObject(otherUserFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";
          }
        }
      }

    }
  }
}
