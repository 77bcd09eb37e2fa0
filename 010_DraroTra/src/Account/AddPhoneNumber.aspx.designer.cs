namespace DraroTra.Account
{
    public partial class AddPhoneNumber
    {
        protected global::System.Web.UI.WebControls.Literal ErrorMessage;

        protected global::System.Web.UI.WebControls.TextBox PhoneNumber;
    }
}
