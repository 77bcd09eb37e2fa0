namespace DraroTra.Account
{
    public partial class RegisterExternalLogin
    {
        protected global::System.Web.UI.WebControls.Panel externalLoginActionRequiredPanel;

        protected global::System.Web.UI.WebControls.TextBox Name;

        protected global::System.Web.UI.WebControls.TextBox Company;

        protected global::System.Web.UI.WebControls.TextBox Email;

        protected global::System.Web.UI.WebControls.TextBox Email1;

        protected global::System.Web.UI.WebControls.TextBox Password1;

        protected global::System.Web.UI.WebControls.Panel externalLoginActionCompletedPanel;
    }
}
