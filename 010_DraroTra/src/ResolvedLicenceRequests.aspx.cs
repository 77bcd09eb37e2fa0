using System;
using System.Web.UI;
using DraroTra.Models;

namespace DraroTra
{
  public partial class ResolvedLicenceRequests : Page
  {
    public string urlPrefix;

    protected void Page_Load(object sender, EventArgs e)
    {
      // This is the root path without a trailing slash, used by the markup to build links.
      this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

      // Verify that we've finished going through the startup steps before letting site visitors access devices.  For now there
      // are only 2 steps, so just verify that the first one has been completed:
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
      {
        var queryStr = "?ReturnUrl=" + System.Web.HttpUtility.UrlEncode(this.Request.RawUrl);
        // Execution continues after this until the return below.
        this.Response.Redirect("~/Error/PleaseWait" + queryStr, false);
        this.Context.ApplicationInstance.CompleteRequest();
        return;
      }

      // If the FlexLM manager is not managing device-based licensing, the devices are features are entirely disabled:
      if (!Global.FlexLicManager.DeviceBasedLicensing)
      {
        this.Response.Redirect("~/Error/PageNotFound", false);
        this.Context.ApplicationInstance.CompleteRequest();
      }
    }
  }
}
