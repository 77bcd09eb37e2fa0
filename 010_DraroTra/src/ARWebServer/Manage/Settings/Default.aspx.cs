/*
 * Shows the settings landing page with the application build time from Global.BuildDateUtc, plus
 * the root URL prefix.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Manage.Settings
{
    public class Default : System.Web.UI.Page
    {
        public string urlPrefix = null;

        protected Label BuildDateLabel = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            // The "R" format writes the RFC 1123 pattern, which labels the time GMT to match the
            // UTC value.
            BuildDateLabel.Text = Global.BuildDateUtc.ToString("R");
        }//end Page_Load
    }//end class
}//end namespace
