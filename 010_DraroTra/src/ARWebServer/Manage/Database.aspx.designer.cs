namespace DraroTra.ARWebServer.Manage
{
    public partial class Database
    {
        protected global::System.Web.UI.WebControls.Label Issues1;
        protected global::System.Web.UI.WebControls.Label Issues2;
        protected global::System.Web.UI.WebControls.CheckBox ConfirmAzureBackup_CB;
        protected global::System.Web.UI.WebControls.LinkButton UpdateDatabaseBtn;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl MssqlUpdateSuccessDiv;
        protected global::System.Web.UI.WebControls.Label MssqlUpdateSuccessText;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl MssqlUpdateAlertDiv;
        protected global::System.Web.UI.WebControls.Label MssqlUpdateAlertText;
        protected global::System.Web.UI.WebControls.Label CompareTableSql;
    }
}
