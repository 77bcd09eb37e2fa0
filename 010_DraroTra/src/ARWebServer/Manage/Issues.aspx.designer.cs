namespace DraroTra.ARWebServer.Manage
{
    public partial class Issues
    {
        protected global::System.Web.UI.WebControls.Table IssueTable;
    }
}
