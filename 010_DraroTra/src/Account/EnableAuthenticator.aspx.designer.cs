namespace DraroTra.Account
{
    public partial class EnableAuthenticator
    {
        protected global::System.Web.UI.WebControls.TextBox AuthCode;
        protected global::System.Web.UI.WebControls.Literal ErrorMessage;
    }
}
