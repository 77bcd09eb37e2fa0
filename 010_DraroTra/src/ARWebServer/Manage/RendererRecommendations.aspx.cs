/*
 * Page code behind that only computes urlPrefix, the client-relative application root without its
 * trailing '/'.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
	public partial class RendererRecommendations : System.Web.UI.Page
    {
        public string urlPrefix;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

        }
    }
}
