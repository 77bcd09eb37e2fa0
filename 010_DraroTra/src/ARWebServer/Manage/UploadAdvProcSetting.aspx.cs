/*
 * Restricts the advanced processing upload page to Admin and SubAdmin users and gives its client
 * the upload chunk size, which comes from UploadChunkSizeBytes or defaults to 200 MB.
 * MakeHtmlChoiceMarkup builds HTML select options from a string array.
 */
using System;
using System.Configuration;
using System.Text;
using DraroTra;
using DraroTra.EFContext.Application;

using Microsoft.AspNet.Identity;
using DraroTra.EFModels.TpmFileConversion;

namespace DraroTra.ARWebServer.Manage
{
    public class UploadAdvProcSetting : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public int uploadChunkSizeBytes;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            string currentUserIdent = User.Identity.GetUserId();
            bool isAdmin = User.IsInRole("Admin") || User.IsInRole("SubAdmin");
            if (!isAdmin)
            {
                // Redirect with true ends the request, so non-admins never reach the chunk-size
                // code.
                Response.Redirect("~/Error/AccessDenied", true);
            }

            // 200 * 1024 * 1024 = 209,715,200 bytes; a missing or unparsable UploadChunkSizeBytes
            // keeps this value.
            uploadChunkSizeBytes = 200 * 1024 * 1024;//default to 200MB
            int configuredChunkSize;
            if (Int32.TryParse(ConfigurationManager.AppSettings["UploadChunkSizeBytes"], out configuredChunkSize))
            {
                uploadChunkSizeBytes = configuredChunkSize;
            }
        }

    /// <summary>
    /// Starts with an empty-valued "--- Not Specified ---" option. Each choice is HTML-encoded for
    /// its label, and its value is that encoded text with spaces removed. The choice equal to
    /// selected under String.Compare, which is culture-sensitive and case-sensitive, gets the
    /// selected attribute. For example, {"A B"} with selected "A B" gives &lt;option value='AB'
    /// selected&gt;A B&lt;/option&gt;. A null choices array yields only the placeholder.
    /// </summary>
    private string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            var s = new StringBuilder();
            s.AppendFormat("<option value='{1}'>{0}</option>", "--- Not Specified ---", "");
            if (choices != null)
            {
                foreach (var c in choices)
                {
                    string choiceValue = Server.HtmlEncode(c);
                    bool a = selected != null && String.Compare(c, selected) == 0;
                    s.AppendFormat("<option value='{1}'{2}>{0}</option>", choiceValue, choiceValue.Replace(" ",""), (a ? " selected" : null));
                }//end iter choices
            }//end if
            return s.ToString();
        }//end func MakeHtmlChoiceMarkup

    }//end class
}//end namespace
