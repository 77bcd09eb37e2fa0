using System;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmReporting;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage
{
    /// <summary>
    /// Sets up the processing history report page, giving canManage to Admin or SubAdmin users and
    /// leaving it false for all others.
    /// </summary>
    public class ReportProcessingHistory : System.Web.UI.Page
    {
        public string urlPrefix = null;
        public bool canManage = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
            // Explicitly false before the role test, so a user with neither role never has manage
            // rights.
            canManage = false;
            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canManage = true;
            }
            
        }
        
    }//end class
}//end namespace
