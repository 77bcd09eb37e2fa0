/*
 * Code-behind for the multi-user session management page; it only supplies the application root
 * URL without the trailing slash.
 */
using System;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.MultiUserSession
{
    public class Default : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }//end class
}//end namespace
