/*
 * Resolves the application root to a client URL on page load and keeps it, trailing slashes
 * removed, in a public field.
 */
using System;


namespace DraroTra.ARWebServer.Manage
{
    public class ClientApplicationPreferences : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            // TrimEnd strips every trailing slash, so a root resolving to "/" leaves urlPrefix as
            // an empty string.
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
