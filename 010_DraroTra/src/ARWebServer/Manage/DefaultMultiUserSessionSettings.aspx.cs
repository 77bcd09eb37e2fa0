/*
 * Sets urlPrefix to the application root URL as the client sees it, without a trailing slash.
 */
using System;
using System.Web.UI;

namespace DraroTra.ARWebServer.Manage {
    public class DefaultMultiUserSessionSettings : Page {
        public string urlPrefix;


        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
