/*
 * Builds option markup for the dashboard's filter drop-downs on each load. A user list is built
 * only when the UserBasedLicensing setting is true, read from the user profiles ordered by email.
 * A country list always starts with fixed All and Unspecified entries, followed by the entries
 * from CountrySelectionHelper. Both results and the root URL prefix are stored in public string
 * fields.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using DraroTra.EFContext.Application;
using System.Web.Http;
using DraroTra.Logic;
using System.Text;
namespace DraroTra.ARWebServer.Dashboard
{
    public partial class Default : System.Web.UI.Page
    {
        public string urlPrefix;
        public string countryHtml;
        public string userDropDownHtml;
        public bool userBasedLicensing = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Trailing slash is trimmed so markup can append paths that start with '/'.
            this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            //fill userDropDownHtml with the list of users

            
            StringBuilder builder1 = new StringBuilder();
            // bool.Parse throws if the setting is absent or is not true/false, so this key must be
            // configured for the page to load.
            if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["UserBasedLicensing"]))
            {
                this.userBasedLicensing = true;
                using (ApplicationDbContext context2 = new ApplicationDbContext())
                {
                    // The query runs only when enumerated below, so the loop has to stay inside
                    // the using block while the context is open.
                    var users = from i in context2.UserProfiles
                                orderby i.EmailAddress
                                select new
                                {
                                    i.Id,
                                    i.EmailAddress
                                };
                    // 'None' is the value of the preselected all-users entry that always comes
                    // first.
                    builder1.Append("<option value='None' selected='selected'>All users</option> ");
                    foreach (var i in users)
                    {
                        builder1.AppendFormat("<option value='{0}'>{1}</option> ", HttpUtility.HtmlEncode(i.Id), HttpUtility.HtmlEncode(i.EmailAddress));
                    }
                }
            }
            // Stays an empty string when user-based licensing is off.
            this.userDropDownHtml = builder1.ToString();


            //fill countryHtml with all the countries available
            StringBuilder builder = new StringBuilder();
            //Create default select items
            builder.Append("<option value='All' name='All' selected='selected'>All</option>");
            builder.Append("<option value='Unspecified' name='Unspecified'>Unspecified</option>");
            // Each pair's Key becomes the option value, and its Value becomes both the label and
            // the name attribute.
            foreach (System.Collections.Generic.KeyValuePair<string, string> country in CountrySelectionHelper.GetInstance().GetCountryList())
            {
                //Create other select items
                builder.AppendFormat("<option value='{1}' name='{0}'>{0}</option>", country.Value, country.Key);
            }
            // Every single quote becomes a double quote, so the attributes come out double-quoted.
            this.countryHtml = builder.ToString().Replace('\'','"');
        }
    }
}
