/*
 * Confirmation page shown after registration; loading it only computes urlPrefix, the application
 * root URL without a trailing slash.
 */
using System;
using System.Web;
using System.Web.UI;

namespace DraroTra.Account
{
    public partial class RegisterConfirmation : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
        }
    }
}
