namespace DraroTra.Error
{
    public partial class StartupError
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl StartupDisplayDiv;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ErrorResolveDisplayDiv;
    }
}
