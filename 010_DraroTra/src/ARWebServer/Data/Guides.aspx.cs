using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Web.UI;
using Microsoft.AspNet.Identity;

namespace DraroTra.ARWebServer.Data {
  public partial class Guides : System.Web.UI.Page {
    public string urlPrefix;

    public bool canEditDelete;
    public bool canDownload;
    public bool canDownloadAs;

    public string jsTreeData_Common = "[]";
    public string jsTreeData_User = "[]";
    public string jsTreeData_Projects = "[]";
    public string jsTreeData_OtherUsers = "[]";

    public string predefinedPropertyJson;
    public bool defaultGuideLayoutSet;

    public bool enableSubFolders;

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      // Only Admin, SubAdmin and CadFileUploader may edit, delete or download here, a narrower set
      // than on the Experiences page.
      canEditDelete = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
      canDownload = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("CadFileUploader");
      canDownloadAs = true; // currently, app always has at least read permission for model if authorization filter has allowed access.

      //For LibraryUploaders, The "BinContent" property is only available if they upload CAD or zip to a project folder that also has the no-update location tags, which are added
      // after the upload.  Just for "now", I don't want these to show up in the Experiences page at all anyway...
      if (User.IsInRole("LibraryUploader")) {
        predefinedPropertyJson = DraroTra.Logic.PredefinedProperties.GetJson();
      }
      else {
        predefinedPropertyJson = DraroTra.Logic.PredefinedProperties.GetJson(new string[] {"BinContent"});
      }

      // The default-layout flag is set only on the first load; on postback it stays false.
      if (!IsPostBack) {
        string s = null;
        using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext() ) {
          if (Logic.TesSettingsHelper.GetValueByName(db, "DefaultLayoutForGuidesModelId", ref s)) {
            defaultGuideLayoutSet = true;
          }
        }
      }

      string currentUserId = User.Identity.GetUserId();

      bool commonSectionVisible = true;
      bool otherUsersSectionVisible = true;

      bool disableUseOfCommonFolderData = false;
      // The common section is hidden only when the setting parses as true; missing or invalid
      // values keep it shown.
      if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out disableUseOfCommonFolderData) && disableUseOfCommonFolderData) {
        commonSectionVisible = false;
      }

      bool removeUploadToAnotherUsersFolderFromUploadPageData = false;
      // Same rule for the other-users section: only a parsed true hides it.
      if (bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["RemoveUploadToAnotherUsersFolderFromUploadPage"], out removeUploadToAnotherUsersFolderFromUploadPageData) && removeUploadToAnotherUsersFolderFromUploadPageData) {
        otherUsersSectionVisible = false;
      }

      //We need to wait to convert the data to JSON until we are in the page (the constructor is too soon-- this is about when the Response.Write( MakJsTreeData ) would occur!)
      // If you don't defer it, the js tree data will be null and it will get all other data as undefined...
      //In a sense, it's better this way, because we wont' be trying to calculate these things unless the elements are enabled and visible
      enableSubFolders = false;
      bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
      // With sub-folders off, all four tree fields keep their "[]" initial values, so the page
      // script always receives a valid JSON array.
      if (enableSubFolders) {
        using( EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext() ) { 
          System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

          System.Data.DataTable userProjectsTreeData = Logic.FolderHelper.GetProjectFoldersTreeDataTableForUser(db, currentUserId, Logic.FolderHelper.FolderPermissionLevel.ReadWrite);
          List<Dictionary<string, object>> projectFoldersList = new List<Dictionary<string, object>>();
          foreach (System.Data.DataRow dr in userProjectsTreeData.Rows) {
            Dictionary<string, object> rowDictionary = new Dictionary<string, object>();
            rowDictionary.Add("id", dr["Id"]);
            // jsTree marks top-level nodes with parent "#", so a null or DBNull ParentId becomes
            // "#"; any other value is passed through as the parent id.
            rowDictionary.Add("parent", ((dr["ParentId"] == DBNull.Value) || (dr["ParentId"] == null)) ? "#" : dr["ParentId"]);
            rowDictionary.Add("text", dr["Name"]);
            projectFoldersList.Add(rowDictionary);
          }
          // Each row becomes {id, parent, text}, the flat format jsTree reads, e.g.
          // [{"id":"a","parent":"#","text":"Root"}]; an empty table serialises to "[]".
          jsTreeData_Projects = Newtonsoft.Json.JsonConvert.SerializeObject( projectFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";

          // Common and other-users trees are queried only when their section is visible; otherwise
          // they stay "[]".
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
            jsTreeData_Common = Newtonsoft.Json.JsonConvert.SerializeObject( commonFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";
          }

          // The current user's own folders are always loaded when sub-folders are on, with no
          // permission-level argument.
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
            jsTreeData_OtherUsers = Newtonsoft.Json.JsonConvert.SerializeObject( otherUserFoldersList, Newtonsoft.Json.Formatting.None) ?? "[]";
          }
        }
      }
    }
  }
}
