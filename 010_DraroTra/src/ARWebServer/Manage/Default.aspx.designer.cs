namespace DraroTra.ARWebServer.Manage
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl UsersPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl DashboardPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl UploadHistoryPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ReportHistoryPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl EventLogPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl IssuePanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl FileProcessingPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl DatabasePanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl MaterialDefinitionsPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl AdvProcPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SettingsPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ChecklistTemplatePanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ChecklistInstancesPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl TeamcenterServersPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl AzurePanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl MigrateSqliteDiv;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ManageTagsDiv;
        protected global::System.Web.UI.WebControls.Label BuildDateLabel;
    }
}
