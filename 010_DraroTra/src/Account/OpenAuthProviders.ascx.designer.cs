namespace DraroTra.Account
{
    public partial class OpenAuthProviders
    {
        protected global::System.Web.UI.WebControls.ListView providerDetails;
    }
}
