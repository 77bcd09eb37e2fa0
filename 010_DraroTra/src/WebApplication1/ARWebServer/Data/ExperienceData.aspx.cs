/*
 * Web Forms page whose load handler only sets urlPrefix to the app root URL without a trailing
 * slash.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WebApplication1.ARWebServer.Data
{
    public class ExperienceData : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
