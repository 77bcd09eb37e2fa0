using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WebApplication1.ARWebServer.Manage
{
    public class MaterialDefinitions : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canEditDeleteCreate;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Site root without a trailing slash, for building links in the markup.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Check if EDIT, DELETE and ADD controls should be enabled (default to false)
            canEditDeleteCreate = false;
            // Edit, delete and create stay hidden unless the user is in the Admin or SubAdmin
            // role.
            if (User.IsInRole("Admin") ||
                User.IsInRole("SubAdmin"))
            {
                canEditDeleteCreate = true;
            }
        }
    }
}
