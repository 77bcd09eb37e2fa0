/*
 * Gives the remote expert session page its root URL, the multi-user port range as text, and the
 * number of sessions that range allows.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Sessions
{
    public partial class RemoteExpertSessions : System.Web.UI.Page
    {
        public string urlPrefix;
        public string portRangeText;
        public string maxSession;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            var start = Global.MultiUserSessionManager.PortRangeStart;
            var end = Global.MultiUserSessionManager.PortRangeEnd;

            portRangeText = $"[{start},{end}]";

            // The count is inclusive: a start of 6000 and an end of 6003 give four sessions.
            maxSession = $"{end - start + 1}";
        }
    }
}
