/*
 * Sets up the single-file 360 viewer page. It requires a non-blank id query value and redirects to
 * the 360Viewer page otherwise. It takes the viewer background colour from the
 * ComparisonViewer_BackgroundColourLhs setting, but only when that setting is a valid hex colour.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data
{
    public class _360ViewerWebViewer : System.Web.UI.Page
    {
        public string urlPrefix = null;

        public string viewerBackgroundColour = "#efefef";

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            var parameters = HttpUtility.ParseQueryString(ClientQueryString);

            // When the id key is repeated, only its first value is used.
            string initialFileKey = parameters.AllKeys.Where(p => p == "id").Any()
                ? parameters.GetValues("id").FirstOrDefault()
                : null;
            if (string.IsNullOrWhiteSpace(initialFileKey))
            {
                // Redirect with true ends the response here, so the colour code below does not
                // run.
                Response.Redirect("~/ARWebServer/Data/360Viewer", true);
            }

            string bgcoloursetting = ConfigurationManager.AppSettings["ComparisonViewer_BackgroundColourLhs"];
            // Accepts "#" followed by exactly 3 or 6 hex digits, such as "#abc" or "#A0B1C2"; any
            // other value keeps the "#efefef" default.
            Regex rgx = new Regex("^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$");
            if (!string.IsNullOrWhiteSpace(bgcoloursetting) && rgx.IsMatch(bgcoloursetting))
            {
                viewerBackgroundColour = bgcoloursetting;
            }
        }//end Page_Load
    }//end class
}//end namespace
