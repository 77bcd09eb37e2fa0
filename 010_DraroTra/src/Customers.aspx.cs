using System;
using System.Web.UI;

namespace DraroTra
{
  public partial class Customers : Page
  {
    /// <summary>
    /// This is the site root without a trailing slash, for building links in the markup.
    /// </summary>
    public string urlPrefix;

    protected void Page_Load(object sender, EventArgs e)
    {
      this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

      // Verify that we've finished going through the startup steps before letting site visitors access devices.  For now there
      // are only 2 steps, so just verify that the first one has been completed:
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
      {
        var queryStr = "?ReturnUrl=" + System.Web.HttpUtility.UrlEncode(this.Request.RawUrl);
        // Passing false skips the ThreadAbortException, so execution continues until the return below.
        this.Response.Redirect("~/Error/PleaseWait" + queryStr, false);
        // This ends the pipeline after the page, but rendering still happens.
        this.Context.ApplicationInstance.CompleteRequest();
        return;
      }

      // If the FlexLM manager is not managing device-based licensing, the devices are features are entirely disabled:
      if (!Global.FlexLicManager.DeviceBasedLicensing)
      {
        // Device features are hidden behind a not-found page rather than an explicit refusal.
        this.Response.Redirect("~/Error/PageNotFound", false);
        this.Context.ApplicationInstance.CompleteRequest();
      }
    }
  }
}
