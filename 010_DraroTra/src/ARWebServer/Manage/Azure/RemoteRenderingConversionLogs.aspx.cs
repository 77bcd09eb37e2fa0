/*
 * Tells the ARR conversion logs page whether the web config contains ARR details, and passes on
 * any error text the helper writes through ref.
 */
using System;
using System.Runtime.ConstrainedExecution;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class RemoteRenderingConversionLogs : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canUseArr = false;
        public string cantUseArrError = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            string error = null;
            // canUseArr and cantUseArrError come from one call, so they always describe the same
            // check.
            canUseArr = AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref error);
            cantUseArrError = error;
        }//end Page_Load
    }//end class
}//end namespace
