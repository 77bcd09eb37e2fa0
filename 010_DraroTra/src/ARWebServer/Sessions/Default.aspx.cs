/*
 * Computes the root URL and whether the current user may see remote expert content.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;

namespace DraroTra.ARWebServer.Sessions
{
    public partial class Default : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool CanSeeRemoteExpert;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            // Either the Admin or the RemoteExpert role is enough. Otherwise the field keeps its
            // default of false.
            if (User.IsInRole("Admin") || User.IsInRole("RemoteExpert"))
            {
                CanSeeRemoteExpert = true;
            }
        }
    }
}
