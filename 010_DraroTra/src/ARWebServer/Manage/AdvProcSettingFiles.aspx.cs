using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
    public partial class AdvProcSettingFiles : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canUpload;
        public bool canEditDelete;
        public bool canRescanExternalDirectories;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // note that these Admin and SubAdmin are the same now, database has decoupled SubRole from Role.
            canUpload = false;
            canEditDelete = false;

            // Admins and SubAdmins can upload, edit and delete setting files.
            canEditDelete = false;

            // Only these two roles gain upload; program managers get no rights on this page.
            if( User.IsInRole("Admin") || User.IsInRole("SubAdmin") )
            {
                canUpload = true;
                canEditDelete = true;
            }
        }
    }
}
