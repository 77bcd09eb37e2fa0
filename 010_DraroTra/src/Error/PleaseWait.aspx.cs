/*
 * Startup waiting page: it works out where to send the user next and lists each startup step other
 * than None as Completed or Pending, using Global's step tracking.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.Error
{
    public partial class PleaseWait : System.Web.UI.Page
    {
        public string urlPrefix;
        public string redirectUrl;
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            string returnUrl = this.Request.QueryString["ReturnUrl"];
            if(string.IsNullOrWhiteSpace(returnUrl))
            {
                // A missing or blank ReturnUrl falls back to ARWebServer under the site root, so a
                // root of "/app" gives "/app/ARWebServer".
                returnUrl = urlPrefix + "/ARWebServer";
            }
            redirectUrl = returnUrl;


            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<ul>");
            foreach(Global.StartupSteps curStep in Enum.GetValues(typeof(Global.StartupSteps)).Cast<Global.StartupSteps>())
            {
                if(curStep == Global.StartupSteps.None)
                {
                    continue;
                }

                bool isDone = Global.HasCompletedStep(curStep);
                // The status word is also the CSS class suffix, so items get class StepCompleted
                // or StepPending.
                sb.AppendFormat("<li class='Step{1}'>{0}, <span>{1}</span></li>", curStep.ToString(), isDone ? "Completed" : "Pending");
            }
            sb.Append("</ul>");
            StartupDisplayDiv.InnerHtml = sb.ToString();
        }
    }
}
