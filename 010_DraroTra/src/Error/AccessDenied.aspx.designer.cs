namespace DraroTra.Error
{
    public partial class AccessDenied
    {
        protected global::System.Web.UI.WebControls.Label YourSignInStatus;

        protected global::System.Web.UI.WebControls.Label AccessDeniedDesciption;

        protected global::System.Web.UI.WebControls.HyperLink BackHyperlink;
    }
}
