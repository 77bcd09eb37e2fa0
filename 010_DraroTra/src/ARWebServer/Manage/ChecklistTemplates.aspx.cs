using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
    public partial class ChecklistTemplates : System.Web.UI.Page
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

            // Admins, SubAdmins and Program managers can edit and delete checklist templates.
            // They can not upload or browse
            canEditDelete = false;

            // Program managers share edit and delete rights here, but upload stays false for every
            // role.
            if( User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager") )
            {
                canEditDelete = true;
            }
        }
    }
}
