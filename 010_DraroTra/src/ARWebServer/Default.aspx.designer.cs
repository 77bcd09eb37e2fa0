namespace DraroTra.ARWebServer
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl dataPanel;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl licensingPanel;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl sessionPanel;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl managePanel;
    }
}
