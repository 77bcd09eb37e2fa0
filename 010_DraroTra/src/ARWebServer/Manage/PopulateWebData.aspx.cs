/*
 * Admin page whose code behind only works out the client-relative application root, with the
 * trailing slash trimmed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
	public partial class PopulateWebData : System.Web.UI.Page
    {
        public string urlPrefix;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

        }
    }
}
