/*
 * Code-behind for the external server processing settings page; it sets only the root URL prefix,
 * and PerlVersion is a markup element this code leaves untouched.
 */
using System;
using System.Web.UI.HtmlControls;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Settings
{
    public class ExternalServerProcessing : System.Web.UI.Page
    {
        public string urlPrefix = null;
        /// <summary>
        /// Bound by ASP.NET to the element with this id in the markup.
        /// </summary>
        protected HtmlGenericControl PerlVersion;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }//end class
}//end namespace
