/*
 * Hides and disables page panels the user may not use. Manage needs Admin or ProgramManager,
 * licensing needs LicenceCutter, and session needs any signed-in user.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer
{
    public partial class Default : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            if ((!User.IsInRole("Admin")) && (!User.IsInRole("ProgramManager")))
            {
                // Both flags are set; Visible false keeps the panel out of the rendered page
                // entirely.
                managePanel.Disabled = true;
                managePanel.Visible = false;
            }

            if (!User.IsInRole("LicenceCutter"))
            {
                licensingPanel.Disabled = true;
                licensingPanel.Visible = false;
            }

            if (!User.Identity.IsAuthenticated)
            {
                sessionPanel.Disabled = true;
                sessionPanel.Visible = false;
            }
        }
    }
}
