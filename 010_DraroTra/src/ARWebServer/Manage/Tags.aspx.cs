/*
 * Serves the tag management page only when EnableTags is true, and tells the markup whether the
 * user may create, edit and delete tags.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
    public partial class Tags : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canEditDeleteCreate;

        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            // only show this page if Tags are enabled
            bool tagsEnabled = false;
            // A missing or unparsable value counts as disabled.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableTags"], out tagsEnabled);
            if (!tagsEnabled)
            {
                // Only the status code is set. Returning early leaves urlPrefix null and
                // canEditDeleteCreate false.
                Response.StatusCode = 404;
                return;
            }

            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // Admins and SubAdmins can edit and delete tags

            canEditDeleteCreate = false;

            if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
            {
                canEditDeleteCreate = true;
            }
        }
    }
}
