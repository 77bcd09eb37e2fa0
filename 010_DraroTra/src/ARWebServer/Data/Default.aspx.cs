/*
 * Decides which dashboard panels are shown by hiding them according to Teamcenter availability,
 * claims, authentication, roles and the EnableSubFolders setting. The checks run in sequence and
 * each one can only hide panels, with one exception: the role check explicitly shows the
 * upload-history panel. A panel therefore stays visible only when no check hides it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Claims;
using System.Web.UI.HtmlControls;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MetaData.Models;
using DraroTra.EFModels.MetaData.PropertyModels;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data {
  public partial class Default : System.Web.UI.Page {
    public string urlPrefix;

    protected HtmlGenericControl uploadPanel;
    protected HtmlGenericControl modelsPanel;
    protected HtmlGenericControl experiencesPanel;
    protected HtmlGenericControl guidesPanel;
    protected HtmlGenericControl externalScenesPanel;
    protected HtmlGenericControl projectsPanel;
    protected HtmlGenericControl subfoldersPanel;
    protected HtmlGenericControl teamcenterPanel;
    protected HtmlGenericControl uploadHistoryDataPanel;
    protected HtmlGenericControl experienceDataPanel;
    protected HtmlGenericControl _360ViewerPanel;
    protected HtmlGenericControl fileReprocessingPanel;

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      // The Teamcenter panel is hidden when the API is unavailable. Otherwise it is hidden if the
      // TcAccess claim is exactly "false" (so "False" does not hide it) or the CDSID claim is
      // absent or blank.
      if( !Global.TeamcenterApiAvailable ) {
        teamcenterPanel.Disabled = true;
        teamcenterPanel.Visible = false;
      }
      else {
        var ci = this.User.Identity as System.Security.Claims.ClaimsIdentity;
        // An identity that is not a ClaimsIdentity skips both claim checks, leaving the panel as
        // it is.
        if( ci != null ) {
          System.Security.Claims.Claim tcAccessClaim = ci.FindFirst( "TcAccess" );
          if( tcAccessClaim != null ) {
            if( tcAccessClaim.Value == "false" ) {
              teamcenterPanel.Disabled = true;
              teamcenterPanel.Visible = false;
            }
          }
          System.Security.Claims.Claim cdsidClaim = ci.FindFirst( "CDSID" );
          if( cdsidClaim == null || string.IsNullOrWhiteSpace( cdsidClaim.Value ) ) {
            teamcenterPanel.Disabled = true;
            teamcenterPanel.Visible = false;
          }
        }
      }

      if (!User.Identity.IsAuthenticated) {
        projectsPanel.Disabled = true;
        projectsPanel.Visible = false;
        subfoldersPanel.Disabled = true;
        subfoldersPanel.Visible = false;
        fileReprocessingPanel.Disabled = true;
        fileReprocessingPanel.Visible = false;
      }

      // Users in none of Admin, SubAdmin or CadFileUploader lose the upload, external-scene,
      // experience-data, Teamcenter and reprocessing panels, whatever the earlier checks decided.
      if( !this.User.IsInRole( "Admin" ) && !this.User.IsInRole("SubAdmin") && !this.User.IsInRole( "CadFileUploader" ) ) {
        uploadPanel.Disabled = true;
        uploadPanel.Visible = false;
        uploadHistoryDataPanel.Disabled = false;
        uploadHistoryDataPanel.Visible = true;
        externalScenesPanel.Disabled = true;
        externalScenesPanel.Visible = false;
        experienceDataPanel.Disabled = true;
        experienceDataPanel.Visible = false;

        teamcenterPanel.Disabled = true;
        teamcenterPanel.Visible = false;

        fileReprocessingPanel.Disabled = true;
        fileReprocessingPanel.Visible = false;
      }

      bool enableSubFolders = false;
      // TryParse leaves false when the setting is missing or is not "true"/"false", so subfolders
      // are hidden unless the setting parses to true.
      bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableSubFolders"], out enableSubFolders);
      if (!enableSubFolders) {
        subfoldersPanel.Disabled = true;
        subfoldersPanel.Visible = false;
      }

    }
  }
}
