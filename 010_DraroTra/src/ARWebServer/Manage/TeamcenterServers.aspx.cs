/*
 * Admin page code behind that only sets urlPrefix to the application root resolved for the client.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
	public partial class TeamcenterServers : System.Web.UI.Page
    {
        public string urlPrefix;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
