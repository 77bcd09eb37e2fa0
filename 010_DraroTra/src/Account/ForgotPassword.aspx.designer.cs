namespace DraroTra.Account
{
    public partial class ForgotPassword
    {
        protected global::System.Web.UI.WebControls.TextBox Email;
        protected global::System.Web.UI.WebControls.Literal FailureText;
        protected global::System.Web.UI.WebControls.PlaceHolder ErrorMessage;
        protected global::System.Web.UI.WebControls.PlaceHolder loginForm;
        protected global::System.Web.UI.WebControls.PlaceHolder CheckEmailText;
        protected global::System.Web.UI.WebControls.PlaceHolder DisplayEmail;
        protected global::System.Web.UI.WebControls.Literal ShowNewPassword;
        protected global::System.Web.UI.WebControls.PlaceHolder ShowChangePassword;
    }
}
