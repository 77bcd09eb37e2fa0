/*
 * Web Forms page whose load handler only computes urlPrefix, the app root as a client URL with its
 * trailing slash removed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WebApplication1.ARWebServer.Manage
{
    public class EditChecklistTemplate : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
