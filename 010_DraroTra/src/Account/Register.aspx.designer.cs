namespace DraroTra.Account
{
    public partial class Register
    {
        protected global::System.Web.UI.WebControls.Literal ErrorMessage;

        protected global::System.Web.UI.WebControls.TextBox Name;

        protected global::System.Web.UI.WebControls.TextBox Company;

        protected global::System.Web.UI.WebControls.TextBox Email;

        protected global::System.Web.UI.WebControls.TextBox Password;

        protected global::System.Web.UI.WebControls.TextBox ConfirmPassword;

        protected global::System.Web.UI.WebControls.ListView providerDetails;
    }
}
