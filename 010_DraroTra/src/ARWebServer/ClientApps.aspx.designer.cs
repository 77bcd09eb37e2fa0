namespace DraroTra.ARWebServer
{
    public partial class ClientApps
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl def;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl cap;
    }
}
