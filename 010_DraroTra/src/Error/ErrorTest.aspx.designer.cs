namespace DraroTra.Error
{
    public partial class ErrorTest
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
