/*
 * Puts the global client-app markup into cap and shows it when that markup is set; otherwise hides
 * cap and shows def.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer
{
    public partial class ClientApps : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Resolved root URL with any trailing '/' removed; a bare "/" becomes empty.
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

			if( Global.ClientAppMarkup != null )
			{
				cap.InnerHtml = Global.ClientAppMarkup;
				cap.Visible = true;
				def.Visible = false;
			}
			else
			{
				cap.Visible = false;
				def.Visible = true;
			}
        }
    }
}
