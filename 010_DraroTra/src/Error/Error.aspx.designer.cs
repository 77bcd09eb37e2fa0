namespace DraroTra.Error
{
    public partial class ErrorPage
    {
        protected global::System.Web.UI.WebControls.Label FriendlyErrorMsg;

        protected global::System.Web.UI.WebControls.Panel DetailedErrorPanel;

        protected global::System.Web.UI.WebControls.Label ErrorType;

        protected global::System.Web.UI.WebControls.Label ErrorMsg;

        protected global::System.Web.UI.WebControls.Label ErrorHandler;

        protected global::System.Web.UI.WebControls.Panel ExceptionsDiv;

        protected global::System.Web.UI.WebControls.Literal FullInfoText;
    }
}
