/*
 * Page shown after a locked-out sign-in; it only sets urlPrefix, the app root without its trailing
 * slash, for its links.
 */
using System;
using System.Web;
using System.Web.UI;
using DraroTra;

namespace DraroTra.Account
{
    public partial class Lockout : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
