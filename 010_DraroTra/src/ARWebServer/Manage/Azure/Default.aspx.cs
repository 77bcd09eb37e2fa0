/*
 * Code-behind for the Azure management landing page; it only gives the markup the application root
 * URL without its trailing slash.
 */
using System;
using DraroTra.EFModels.ServerSettings;

namespace DraroTra.ARWebServer.Manage.Azure
{
    public class Default : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
