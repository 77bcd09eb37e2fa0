/*
 * Fills the conversions page with two pieces of markup: a bulleted list of the conversions
 * FileConversionHelper finds in the registry, and select options for every format revision name
 * stored in the database.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;
using Microsoft.Win32;

namespace DraroTra.ARWebServer.Manage.Processing
{
    public class Conversions : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected System.Web.UI.WebControls.Label convListMarkup;
        public string FormatOptions = null;


        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // Each returned name becomes one li; an empty array renders an empty list.
            string[] conversions = FileConversionHelper.ListTheoremConversionsFromRegistry();

            StringBuilder sb = new StringBuilder();
            sb.Append("<ul>");

            foreach (string conversion in conversions)
            {
                sb.Append("<li>" + conversion + "</li>");
            }

            sb.Append("</ul>");
            convListMarkup.Text = sb.ToString();

            using (var dbContext = new ApplicationDbContext())
            {
                var formatOptions = new StringBuilder();
                // Sorted by DisplayName; each option's value is TsInstName and its label shows
                // both names. For example, DisplayName "Fmt" with TsInstName "f1" gives <option
                // value="f1">Fmt  (f1)</option>.
                var formats = dbContext.TheoremFormatRevisionNames
                    .OrderBy(a => a.DisplayName);
                foreach (var formatRevisionName in formats)
                {
                    string optionToAdd = $"<option value=\"{formatRevisionName.TsInstName}\">{formatRevisionName.DisplayName}  ({formatRevisionName.TsInstName})</option>";
                    formatOptions.Append(optionToAdd);
                }
                // When the table has no rows this is an empty string, not null.
                FormatOptions = formatOptions.ToString();
            } //end using DBContext

        }//end Page_Load
    }//end class
}//end namespace
