/*
 * Code-behind for the processing management landing page; it only gives the markup the application
 * root URL without a trailing slash.
 */
using System;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Processing
{
    public class Default : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

        }//end Page_Load
    }//end class
}//end namespace
