/*
 * Prepares the newer session page. It sets the root URL, the multi-user port range and its size,
 * and whether the license allows starting sessions at all.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Sessions
{
    /// <summary>
    /// The new multi-user session page
    /// </summary>
    public partial class MultiUserSessions : System.Web.UI.Page
    {
        public string urlPrefix;
        public string portRangeText;
        public string maxSession;
        public bool canUseSessions;
        public string cantUseSessionsError;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            var start = Global.MultiUserSessionManager.PortRangeStart;
            var end = Global.MultiUserSessionManager.PortRangeEnd;

            portRangeText = $"[{start},{end}]";

            // Because the range is inclusive, equal start and end values give one session.
            maxSession = $"{end - start + 1}";

            // Sessions are blocked only when both the single-user and the multi-user license
            // features are missing; either one enables the page.
            if (!Global.FlexLicManager.CanStartSingleUserSessions && !Global.FlexLicManager.CanStartMultiUserSessions)
            {
                canUseSessions = false;
                cantUseSessionsError = "Server lacks required FlexLm license features";
            }
            else
            {
                canUseSessions = true;
            }
        }
    }
}
