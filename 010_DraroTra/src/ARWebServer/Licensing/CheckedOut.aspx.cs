/*
 * Gates the checked-out licences page. A visitor is sent to PleaseWait until the FlexLM
 * licence-check startup step has completed, and to PageNotFound when user-based licensing is off.
 */
using System;
using System.Web;

namespace DraroTra.ARWebServer.Licensing
{
    public class CheckedOut : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool testCheckout = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                // RawUrl keeps both path and query, and URL-encoding it lets it travel safely as a
                // single ReturnUrl value.
                string redirectQuery = "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);
                Response.Redirect("~/Error/PleaseWait" + redirectQuery, false);
                // Passing false and calling CompleteRequest ends the request after the current
                // stage, instead of throwing ThreadAbortException as Redirect(url, true) does.
                this.Context.ApplicationInstance.CompleteRequest();
            }

            if (!Global.FlexLicManager.UserBasedLicensing)
            {
                Response.Redirect("~/Error/PageNotFound", false);
                this.Context.ApplicationInstance.CompleteRequest();
            }
        }//end Page_Load
    }//end class
}
