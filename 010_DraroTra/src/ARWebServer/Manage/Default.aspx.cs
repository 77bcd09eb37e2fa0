/*
 * Sets up the management landing page. It computes the root URL, hides admin panels from program
 * managers who are not admins, and hides tag management when tags are off or the user lacks a tag
 * role. It also shows the build date and shows the migration section only on MSSQL.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.ARWebServer.Manage
{
    public partial class Default : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            // Admin overrides ProgramManager. ChecklistTemplatePanel, ChecklistInstancesPanel and
            // TeamcenterServersPanel are not touched here, so they stay visible.
            if (User.IsInRole("ProgramManager") && !User.IsInRole("Admin"))
            {
                FileProcessingPanel.Visible = false;
                FileProcessingPanel.Disabled = true;
                UsersPanel.Visible = false;
                UsersPanel.Disabled = true;
                DatabasePanel.Visible = false;
                DatabasePanel.Disabled = true;
                EventLogPanel.Visible = false;
                EventLogPanel.Disabled = true;
                SettingsPanel.Visible = false;
                SettingsPanel.Disabled = true;
                IssuePanel.Visible = false;
                IssuePanel.Disabled = true;
                MaterialDefinitionsPanel.Visible = false;
                MaterialDefinitionsPanel.Disabled = true;
                ReportHistoryPanel.Visible = false;
                ReportHistoryPanel.Disabled = true;
                UploadHistoryPanel.Visible = false;
                UploadHistoryPanel.Disabled = true;
                AzurePanel.Visible = false;
                AzurePanel.Disabled = true;
                DashboardPanel.Visible = false;
                DashboardPanel.Disabled = true;
                AdvProcPanel.Visible = false;
                AdvProcPanel.Disabled = true;
            }

            bool tagsEnabled = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableTags"], out tagsEnabled);
            // The tags section is hidden when EnableTags is missing, unparsable or false, or when
            // the user has none of the Admin, ProgramManager and TagAdmin roles.
            if ((!tagsEnabled) || (!User.IsInRole("Admin") && !User.IsInRole("ProgramManager") && !User.IsInRole("TagAdmin")))
            {
                ManageTagsDiv.Visible = false;
                ManageTagsDiv.Disabled = true;
            }

            // The R format writes the RFC 1123 pattern with a GMT suffix.
            BuildDateLabel.Text = Global.BuildDateUtc.ToString("R");

            // switching stuff is only visible if using MSSQL. It is a desktop/evaluation scenario where this is used.
            bool usingMssql = (System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName == "System.Data.SqlClient");

            // Only the exact provider name System.Data.SqlClient shows the div; SQLite and any
            // other provider hide it.
            MigrateSqliteDiv.Visible = usingMssql;
        }
    }
}
