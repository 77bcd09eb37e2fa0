using System;
using System.Configuration;
using System.Web.UI;

namespace DraroTra
{
  public partial class MachinesWithoutLicense : Page
  {
    public string urlPrefix;
    public int MaxLicLengthMonths;

    // What we'd really like to do is only allow our customers to create licenses for a limited time.  We would
    // like to do this without preventing customers from using temporary licenses for multiple machines.
    // What if, instead, we set the limit on how long the license itself will be valid, and then renew the defined
    // limit to "now + MaxLicLengthMonths" whenever the license is about to expire?

    public string MaxLicExpDate;


    public string DefaultCustomerEmail;


    protected void Page_Load(object sender, EventArgs e)
    {
      this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
      // This must match the Licenses page value, or the two pages allow different license lengths.
      MaxLicLengthMonths = 3;

      // Until the FlexLM-mandated expiration, the Length Limit field can be anything up to MaxLicLengthMonths into
      // the future, but when the hard limit is less than that, we don't want to allow users to enter any date at
      // all after the FlexLM-mandated expiration.

      // First set the hard-coded date that corresponds to the limit we'd expect to obtain were it not for the 
      // license file expiration:
      if (Global.FlexLicManager.WebApplicationLicenseExpiryDate.HasValue)
      {
        // This format must match the one used in Licenses.aspx.cs because client script reads
        // both.
        this.MaxLicExpDate = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value.ToString("yyyy-MM-ddTHH:mm:sszzz");
      }
      else
      {
        // Given case is stupid, but we know we can never hit it, because if we didn't even enter in to the license
        // server web app, this webpage code won't be executed:
        this.MaxLicExpDate = DateTime.Now.AddYears(2).ToString("yyyy-MM-ddTHH:mm:sszzz");
      }

      // Now get the default customer email, which we need from the current app.config file.  Note that in theory
      // it's possible to NOT have a default licensee if purely node-based licensing is enabled... but we don't
      // currently support that option)
      var defCustEmail = ConfigurationManager.AppSettings["DefaultDeviceLicensee"];
      if (!String.IsNullOrWhiteSpace(defCustEmail))
      {
        // The value is lowercased so it matches emails compared case-insensitively.
        this.DefaultCustomerEmail = defCustEmail.ToLower();
      }


      // Verify that we've finished going through the startup steps before letting site visitors access devices.  For now there
      // are only 2 steps, so just verify that the first one has been completed:
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
      {
        var queryStr = "?ReturnUrl=" + System.Web.HttpUtility.UrlEncode(this.Request.RawUrl);
        // The return URL is encoded so its own query string survives as a single parameter.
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
