/*
 * Fills the public fields of a page shown when the web application lacks a license, giving the
 * details needed to diagnose the problem or request a license. Page_Load redirects away when
 * Global reports a license. Otherwise it records where a license file may be configured and then,
 * once Global's FlexLm manager exists, its error text, feature name and composite host id. It then
 * adds the host name, OS, user, IP addresses and physical network addresses, the last two rendered
 * as list items. The IP and physical address lookups are wrapped so that a failure shows a warning
 * instead of stopping the page.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using DraroTra.Logic;
using TheoremLicensingUtility;
using TheoremLicensingUtility.Flex;

namespace DraroTra.Error
{
    public partial class Unlicensed : System.Web.UI.Page
    {
        public string urlPrefix;

        public string LicFile;
        public string LicErrorText;

        public string lf_envvar;
        public string lf_regkey;

        public string username;
        public string osVersion;

        public string hostName;
        public string hostId;
        public string flexId;
        public string ipAddressesLiMarkup;
        public string ethernetIdLiMarkup;

        public string serverFlexLmFeature;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            if (Global.WebAppLicensed)
            {
                // A licensed application has no use for this page, so the request is sent to the
                // main server page.
                Response.Redirect("~/ArWebServer");
                return;
            }

            // Three possible license file locations are captured: the process environment
            // variable, the current user's FLEXlm registry value and the TheoremLicenceFile app
            // setting. The first two are null when absent.
            lf_envvar = Environment.GetEnvironmentVariable("THEOREM_LICENSE_FILE", EnvironmentVariableTarget.Process);
            lf_regkey = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\FLEXlm License Manager", "THEOREM_LICENSE_FILE", null) as string;

            LicFile = System.Configuration.ConfigurationManager.AppSettings["TheoremLicenceFile"] ?? "";

            // Until the license manager exists, only the license locations and this status text
            // are set; every later field stays null.
            if (Global.FlexLicManager == null)
            {
                LicErrorText = "Awaiting FlexLm setup";
                return;
            }

            LicErrorText = Global.FlexLicManager.WebApplicationLicenseError ?? "Awaiting response from FlexLm license server";

            // The FlexLm feature name shown depends on the manager's licensing mode flag.
            serverFlexLmFeature = Global.FlexLicManager.LicensingMode2021 ? "XR_Experience" : "DR_Experience";

            string compositeHostIdError = null;
            // When the host id call reports an error through its ref argument, the shown id is
            // replaced by that error message.
            hostId = Global.FlexLicManager.GetCompositeHostId(ref compositeHostIdError);
            if (compositeHostIdError != null)
            {
                hostId = string.Format("(Error) Couldn't calculate composite host id: {0}", compositeHostIdError);
            }

            hostName = Environment.MachineName;

            osVersion = Environment.OSVersion.VersionString;
            username = Environment.UserName;



            StringBuilder ipAddressesHtml = new StringBuilder();

            try
            {
                // If this DNS call throws, the MachineName set above stays as the host name.
                // Otherwise the DNS name replaces it and that name's addresses are listed.
                hostName = Dns.GetHostName();
                var hostAddresses = Dns.GetHostAddresses(hostName);
                foreach (var curIpAddress in hostAddresses)
                {
                    string ipAddressType = "IPv4";

                    // Each address is labelled IPv4 or IPv6, and any other family is labelled by
                    // its enum name.
                    switch (curIpAddress.AddressFamily)
                    {
                        case System.Net.Sockets.AddressFamily.InterNetwork:
                            ipAddressType = "IPv4";
                            break;
                        case System.Net.Sockets.AddressFamily.InterNetworkV6:
                            ipAddressType = "IPv6";
                            break;
                        default:
                            ipAddressType = curIpAddress.AddressFamily.ToString();
                            break;
                    }

                    ipAddressesHtml.AppendFormat("<li>({0}) {1}</li>", ipAddressType, curIpAddress.ToString());
                }
            }
            catch
            {
                ipAddressesHtml.AppendFormat("<div class=\"alert alert-warning\">Exception obtaining IP addresses</div>");
            }


            ipAddressesLiMarkup = ipAddressesHtml.ToString();



            StringBuilder ethernetIdsHtml = new StringBuilder();

            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var netInterface in interfaces)
                {
                    string physAddress = netInterface.GetPhysicalAddress().ToString();

                    // Interfaces whose physical address string is blank are skipped.
                    if (!string.IsNullOrWhiteSpace(physAddress))
                    {
                        ethernetIdsHtml.AppendFormat("<li>{0}</li>", physAddress);
                    }
                }
            }
            catch
            {
                ethernetIdsHtml.AppendFormat("<div class=\"alert alert-warning\">Exception obtaining ethernet physical addresses</div>");
            }


            ethernetIdLiMarkup = ethernetIdsHtml.ToString();


            flexId = "";
        }
    }
}
