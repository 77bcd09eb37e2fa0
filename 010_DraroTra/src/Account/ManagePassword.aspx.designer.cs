namespace DraroTra.Account
{
    public partial class ManagePassword
    {
        protected global::System.Web.UI.WebControls.PlaceHolder setPassword;

        protected global::System.Web.UI.WebControls.TextBox password;

        protected global::System.Web.UI.WebControls.TextBox confirmPassword;

        protected global::System.Web.UI.WebControls.PlaceHolder changePasswordHolder;

        protected global::System.Web.UI.WebControls.Panel ExpiredPasswordDiv;

        protected global::System.Web.UI.WebControls.Label CurrentPasswordLabel;

        protected global::System.Web.UI.WebControls.TextBox CurrentPassword;

        protected global::System.Web.UI.WebControls.Label NewPasswordLabel;

        protected global::System.Web.UI.WebControls.TextBox NewPassword;

        protected global::System.Web.UI.WebControls.Label ConfirmNewPasswordLabel;

        protected global::System.Web.UI.WebControls.TextBox ConfirmNewPassword;
    }
}
