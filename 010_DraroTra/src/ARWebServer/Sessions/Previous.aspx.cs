/*
 * Sets the root URL and allows PDF creation only when Global.AvailableOutputs contains 3DPDF.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Sessions
{
    public partial class Previous : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canMakePdf;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            canMakePdf = Global.AvailableOutputs.Contains("3DPDF");
        }
    }
}
