/*
 * Passes the root URL prefix and the licence manager's device-based and user-based licensing modes
 * to the licensing landing page markup.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Licensing
{
    public class Default : System.Web.UI.Page
    {
        public string urlPrefix = null;
        public bool deviceBasedLicensing = true;
        public bool userBasedLicensing = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Read fresh on each load, replacing the field defaults of device-based on and
            // user-based off.
            deviceBasedLicensing = Global.FlexLicManager.DeviceBasedLicensing;
            userBasedLicensing = Global.FlexLicManager.UserBasedLicensing;
        }//end Page_Load
    }//end class
}
