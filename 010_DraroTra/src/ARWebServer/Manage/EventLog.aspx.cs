/*
 * Page code-behind that only stores the application root URL, minus any trailing slash, in a
 * public field used by the markup.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
    public partial class EventLog : System.Web.UI.Page
    {
        public string urlPrefix;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
