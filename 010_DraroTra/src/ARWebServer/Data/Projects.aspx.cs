/*
 * Sets the projects page's create, edit and delete flags from the user's roles, builds the country
 * selector markup and reads the deep-link setting. Admins get all three permissions,
 * ProgramManager users can only create, and everyone else gets none.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.ARWebServer.Data
{
    public partial class Projects : System.Web.UI.Page
    {
        #region Protected Members
        public string urlPrefix;

        public bool canCreate;
        public bool canEdit;
        public bool canDelete;
        /// <summary>
        /// Option markup for the country selector, with double-quoted attributes.
        /// </summary>
        public string countryHtml;
        public bool showDeepLinkUrls;

        #endregion

        #region Event Handlers
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            canCreate = false;
            canEdit = false;
            canDelete = false;
            showDeepLinkUrls = false;

            if (User.IsInRole("Admin"))
            {
                canCreate = true;
                canEdit = true;
                canDelete = true;
            }
            else if (User.IsInRole("ProgramManager"))
            {
                canCreate = true;
            }

            // This runs after the role checks, so edit stays enabled only for the Admin
            // role.
            canEdit = User.IsInRole("Admin");

    var initialCountyList = new List<string>();
    var sortedCountryList = new SortedDictionary<string, string>();
            
            
    var sb = new StringBuilder();


    // The first option, value None, is preselected so no country is chosen by default.
    sb.Append("<option value='None' name='Country' selected='selected'>(Please Select)</option>");
            
    foreach (var country in CountrySelectionHelper.GetInstance().GetCountryList())
    {
        var key = country.Key;
        var name = country.Value;
                
        // Countries with an empty name are skipped; each kept one gets the value "Country_" plus
        // its key, with the name as both the name attribute and the label.
        if (!string.IsNullOrEmpty(name))
        {
            sb.AppendFormat("<option value='Country_{0}' id='Country' name='{1}'>{1}</option>", key, name);
        }
    }

    // Swaps every single quote for a double quote, turning the single-quoted attributes built
    // above into double-quoted ones.
    this.countryHtml = sb.ToString().Replace('\'', '"');

            showDeepLinkUrls = false;
            // Deep-link URLs stay hidden unless the setting parses as true.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["ShowDeepLinkUrls"], out showDeepLinkUrls);
        }
        #endregion
    }
}
