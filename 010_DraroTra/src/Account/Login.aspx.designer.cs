namespace DraroTra.Account
{
    public partial class Login
    {
        protected global::System.Web.UI.WebControls.HyperLink ForgotPasswordHyperLink;
        protected global::System.Web.UI.WebControls.HyperLink AwaitingVerificationEmailHyperLink;
        protected global::System.Web.UI.WebControls.HyperLink RegisterHyperLink;
        protected global::System.Web.UI.WebControls.Literal FailureText;
        protected global::System.Web.UI.WebControls.PlaceHolder ErrorMessage;
        protected global::System.Web.UI.WebControls.TextBox Email;
        protected global::System.Web.UI.WebControls.TextBox Password;
        protected global::System.Web.UI.WebControls.CheckBox RememberMe;
    }
}
