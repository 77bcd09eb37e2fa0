namespace DraroTra.ARWebServer.Data
{
    public partial class Upload
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToSelf;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToCommon;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToAnotherUser;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Radio_UploadToProject;

        protected global::System.Web.UI.WebControls.DropDownList UserDropdownList;

        protected global::System.Web.UI.WebControls.DropDownList ProjectDropdownList;
    }
}
