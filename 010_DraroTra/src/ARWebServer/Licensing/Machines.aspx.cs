/*
 * Guards the licensed machines page. Before the FlexLM check step completes, the visitor waits on
 * PleaseWait with a ReturnUrl back to this page; when device-based licensing is off, the visitor
 * gets PageNotFound.
 */
using System;
using System.Web;

namespace DraroTra.ARWebServer.Licensing
{
    public class Machines : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                // The encoded raw URL lets the wait page return the visitor to this exact request.
                string redirectQuery = "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);
                Response.Redirect("~/Error/PleaseWait" + redirectQuery, false);
                this.Context.ApplicationInstance.CompleteRequest();
            }

            // This is the device-based counterpart of the user-based check used by the other
            // licensing pages.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                Response.Redirect("~/Error/PageNotFound", false);
                this.Context.ApplicationInstance.CompleteRequest();
            }
        }//end Page_Load
    }//end class
}
