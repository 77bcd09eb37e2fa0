/*
 * User control that lists the external login providers and, on a postback carrying a "provider"
 * form field, starts the external sign-in for it. Page_Load builds a return address to
 * RegisterExternalLogin that carries providerName and, when known, the ReturnUrl. It then issues
 * the OWIN challenge with a 401 status and ends the response. GetProviderNames supplies the
 * authentication types registered with OWIN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Logic;
using System.Web.UI;

namespace DraroTra.Account
{
    public partial class OpenAuthProviders : System.Web.UI.UserControl
    {
        public string urlPrefix;
        public string ReturnUrl { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            if (IsPostBack)
            {
                var provider = Request.Form["provider"];
                // Postbacks raised by other controls lack the field and are ignored.
                if (provider == null)
                {
                    return;
                }

                var loginInfo = "OpenIdConnect login request to " + provider;
                UsageLogHelper.AddUsageLogEntry("UserAccount", "OpenIdConnectLogin", false, (int)LogSeverity.Warning, null, loginInfo);

                string ruTemplate = "~/Account/RegisterExternalLogin?{0}={1}{2}";
                if (ReturnUrl == null)
                {
                    // Recovers the ReturnUrl query key regardless of case, so "returnurl" also
                    // matches; empty or whitespace values are ignored.
                    var recoveredReturnUrl = Request.QueryString.AllKeys
                            .Where(a => string.Compare(a, "ReturnUrl", true) == 0)
                            .Select(a => Request.QueryString[a])
                            .FirstOrDefault()
                        ;
                    if (string.IsNullOrWhiteSpace(recoveredReturnUrl) == false)
                    {
                        this.ReturnUrl = recoveredReturnUrl;
                    }
                }

                // For provider "Google" and ReturnUrl "/a?b=1" this gives
                // "~/Account/RegisterExternalLogin?providerName=Google&ReturnUrl=%2fa%3fb%3d1"
                // before resolution; only the ReturnUrl is URL-encoded.
                var targetUri = this.ResolveUrl(string.Format(CultureInfo.InvariantCulture, ruTemplate, "providerName", provider, ReturnUrl != null ? string.Format("&ReturnUrl={0}", System.Web.HttpUtility.UrlEncode(ReturnUrl)) : null));

                // Request a redirect to the external login provider
                var properties = new AuthenticationProperties() { RedirectUri = targetUri };
                if (Context.User.Identity.IsAuthenticated)
                {
                    // For signed-in users, the user id is stored under XsrfKey in the properties
                    // that travel through the provider round trip.
                    properties.Dictionary[IdentityHelper.XsrfKey] = Context.User.Identity.GetUserId();
                }

                Context.GetOwinContext().Authentication.Challenge(properties, provider);
                // The 401 status lets the OWIN middleware turn the challenge into a redirect to
                // the provider, and Response.End stops any further page processing.
                Response.StatusCode = 401;
                Response.End();
            }
        }

        public IEnumerable<string> GetProviderNames()
        {
            var types = Context.GetOwinContext().Authentication.GetExternalAuthenticationTypes();
            return types.Select(t => t.AuthenticationType);
        }
    }
}
