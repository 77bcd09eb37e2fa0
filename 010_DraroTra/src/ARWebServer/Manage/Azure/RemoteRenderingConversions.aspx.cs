/*
 * Tells the ARR conversions page whether the web config holds ARR details, and keeps the helper's
 * error text for display.
 */
using System;
using System.Web.UI;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class RemoteRenderingConversions : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canUseArr = false;
        public string cantUseArrError = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');


            string error = null;
            canUseArr = DraroTra.Logic.AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref error);
            cantUseArrError = error;

        }//end Page_Load
    }//end class
}//end namespace
