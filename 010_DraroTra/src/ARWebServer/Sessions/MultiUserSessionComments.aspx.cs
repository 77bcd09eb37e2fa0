using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Sessions
{
    public partial class MultiUserSessionComments : System.Web.UI.Page
    {
        // put these in the frontend js code to decide if the controls are shown or hidden.
        // they are really here for documentation and to show how to use the C# RBAC

        public string urlPrefix;
        /// <summary>
        /// These flags only shape what the page script shows; they are set on every load and
        /// default to false.
        /// </summary>
        public bool canUpload;
        public bool canDownload;
        public bool canEditDelete;

        //------------------------------------------------------------------------------
        /// <summary>
        /// Admin and SubAdmin can upload/download
        /// Users can create comments, but not upload them
        /// everyone can download
        /// Only admin and subAdmin can edit or delete any comments.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            canUpload = false;
            canDownload = false;
            canEditDelete = false;

            // Admin or SubAdmin gets every right; all other signed-in users can only download.
            if( User.IsInRole("Admin") || User.IsInRole("SubAdmin") )
            {
                canUpload = true;
                canDownload = true;
                canEditDelete = true;
            }
            else
            {
                canUpload = false;
                canDownload = true;
                canEditDelete = false;
            }
        }
    }
}
