/*
 * Gives the older session page its root URL, the port range of the multi-user session manager, and
 * the number of sessions that range allows.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DraroTra;

namespace DraroTra.ARWebServer
{
    /// <summary>
    /// The old multi-user session page, for lower level users.
    /// </summary>
    public partial class MultiUserSessions : System.Web.UI.Page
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

            // The range is inclusive: a start of 5000 and an end of 5009 give [5000,5009] and 10.
            maxSession = $"{end - start + 1}";
        }
    }
}
