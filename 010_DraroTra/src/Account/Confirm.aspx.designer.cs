namespace DraroTra.Account
{
    public partial class Confirm
    {
        protected global::System.Web.UI.WebControls.PlaceHolder successPanel;

        protected global::System.Web.UI.WebControls.PlaceHolder errorPanel;
    }
}
