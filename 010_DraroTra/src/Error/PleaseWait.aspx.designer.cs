namespace DraroTra.Error
{
    public partial class PleaseWait
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl StartupDisplayDiv;
    }
}
