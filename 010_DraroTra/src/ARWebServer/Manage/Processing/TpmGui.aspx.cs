using System;
using System.Security.AccessControl;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmProcessing;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Processing
{
    /// <summary>
    /// Sets up the TPM GUI page: only Admin and SubAdmin users get canManage, and everyone else
    /// sees the page without management rights.
    /// </summary>
    public class TpmGui : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public bool canManage = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            // Reset on every load, so the flag reflects only the current user's roles.
            canManage = false;
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canManage = true;
            }
            
        }//end Page_Load

    }//end class
}//end namespace
