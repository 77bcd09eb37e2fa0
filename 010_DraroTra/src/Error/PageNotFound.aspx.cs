/*
 * On load, stores the site root minus its trailing slash, sets the response status to 404 and
 * points the back link at the root.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.Error
{
    public partial class PageNotFound : System.Web.UI.Page
    {
        public string urlPrefix;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            Response.StatusCode = 404;
            BackHyperlink.Text = "Go back";
            BackHyperlink.NavigateUrl = "~";
        }
    }
}
