/*
 * Prepares the user management page. It works out whether the user may set passwords and reads the
 * Teamcenter, SMTP and company-segregation switches. It also builds the country select options
 * from CountrySelectionHelper with a "--- Not Specified ---" entry selected first.
 */
using System;
using System.Configuration;
using System.Text;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage
{
    public class Users : System.Web.UI.Page
    {
        public string urlPrefix;
        public bool canSetPasswords;
        public bool teamcenterEnabled;
        public bool SmtpAvailable;
        public String countryHtml;
        public bool SegregateUsersByCompany;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Only Admin may set passwords; SubAdmin may not.
            canSetPasswords = User.IsInRole("Admin");
            teamcenterEnabled = Global.TeamcenterApiAvailable;
            // TryParse writes straight into the public field, which becomes false when the setting
            // is missing or invalid.
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out SmtpAvailable);

            StringBuilder choiceLst = new StringBuilder();
            choiceLst.AppendFormat("<option value='' selected='selected'>--- Not Specified ---</option>");
            foreach (var choice in CountrySelectionHelper.GetInstance().GetCountryList())
            {
                // The option value is the dictionary key and the label is the dictionary value.
                choiceLst.AppendFormat("<option value='{1}'>{0}</option>", choice.Value, choice.Key);
            }//end iter choices
            // Every single quote becomes a double quote, so all attributes in the finished markup
            // are double-quoted.
            countryHtml = choiceLst.ToString().Replace('\'', '"');

            // Like SmtpAvailable, this is false unless the setting parses as true.
            bool.TryParse(ConfigurationManager.AppSettings["SegregateUsersByCompany"], out SegregateUsersByCompany);
        }//end Page_Load
    }
}
