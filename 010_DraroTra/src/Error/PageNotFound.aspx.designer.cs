namespace DraroTra.Error
{
    public partial class PageNotFound
    {
        protected global::System.Web.UI.WebControls.HyperLink BackHyperlink;
    }
}
