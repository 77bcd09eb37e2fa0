/*
 * Access-denied page: on load it stores the site root without its trailing slash, shows whether
 * the current user is signed in and under what name, and points the back link at the root.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.Error
{
    public partial class AccessDenied : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                YourSignInStatus.Text = "You are currently signed in as: <b>" + HttpContext.Current.User.Identity.Name + "</b>";
            }
            else
            {
                YourSignInStatus.Text = "You are not currenty signed in.";
            }
            BackHyperlink.Text = "Go back";
            BackHyperlink.NavigateUrl = "~";
        }
    }
}
