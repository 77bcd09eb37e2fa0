/*
 * Code-behind for the site master page: it prepares the values the layout markup reads (URL
 * prefix, logo query string, badge counts, avatar URL, navigation markup, year, registration flag)
 * and handles the anti-XSRF token. Page_Init picks or creates the token, stores it in a cookie and
 * in ViewStateUserKey, and subscribes master_Page_PreLoad. That handler writes the token and user
 * name into view state on first load and checks them on every postback. The logout handler chooses
 * which authentication types to sign out of, and a small SignalR provider maps each connection to
 * the signed-in user's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security;
using DraroTra.Logic;
using DraroTra.Models;
using System.Configuration;

namespace DraroTra
{
    public class SiteMaster : MasterPage
    {
        private const string AntiXsrfTokenKey = "__AntiXsrfToken";
        private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";
        private string _antiXsrfTokenValue;

        public string urlPrefix;
        public bool hideUserRegistrationPage;
        public string AvatarUrl;
        public string IssueCountStr;
        public string LogoRefreshStr;
        public string RemoteExpertCallCountStr;
        public string DbErrorCountStr;

        public string year;
        public string navigationMarkup;

        protected ContentPlaceHolder PlaceHolderAdditionalPageHead;
        protected ScriptManager scriptManagerElem;
        protected HtmlAnchor LicenseNavbarLink;
        protected HtmlAnchor ModelsLink;
        protected HtmlAnchor ManageNavbarLink;
        protected HtmlAnchor IssuesLink;
        protected HtmlAnchor RemoteExpertCallsLink;
        protected HtmlAnchor DbErrorLink;
        protected ContentPlaceHolder MainContent;

        protected void Page_Init(object sender, EventArgs e)
        {
            // The trailing slash is trimmed so that appending paths such as "/UserData/..." yields
            // exactly one separator.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            if (Global.CustomerLogoChangeDateTime.HasValue)
            {
                // ToBinary encodes the full date value as a long, so the logo URL changes each
                // time the logo change time changes; with no change time recorded the string stays
                // null.
                LogoRefreshStr = "?date=" + Global.CustomerLogoChangeDateTime.Value.ToBinary().ToString();
            }

            // The code below helps to protect against XSRF attacks
            var requestCookie = Request.Cookies[AntiXsrfTokenKey];
            Guid requestCookieGuidValue;
            // An existing cookie is reused only if its value parses as a Guid; a missing or
            // malformed value falls through to generating a fresh token.
            if (requestCookie != null && Guid.TryParse(requestCookie.Value, out requestCookieGuidValue))
            {
                // Use the Anti-XSRF token from the cookie
                _antiXsrfTokenValue = requestCookie.Value;
                // Setting ViewStateUserKey ties the page's view state to this token, so view state
                // produced under another token fails to load.
                Page.ViewStateUserKey = _antiXsrfTokenValue;
            }
            else
            {
                // Generate a new Anti-XSRF token and save to the cookie
                _antiXsrfTokenValue = Guid.NewGuid().ToString("N");
                Page.ViewStateUserKey = _antiXsrfTokenValue;

                var responseCookie = new HttpCookie(AntiXsrfTokenKey)
                {
                    HttpOnly = true,
                    Value = _antiXsrfTokenValue
                };
                // The Secure flag is set only when forms authentication requires SSL and this
                // request actually came over HTTPS.
                if (FormsAuthentication.RequireSSL && Request.IsSecureConnection)
                {
                    responseCookie.Secure = true;
                }
                // A cookie cannot be added once response headers have been sent, so in that case
                // the token exists only in this response's view state.
                if(!Logic.HttpResponseCompat.HeadersWritten(Response))
                    Response.Cookies.Set(responseCookie);
            }

            // The master page has no PreLoad of its own, so it hooks the page's event; PreLoad
            // runs after view state is restored, which the postback check depends on.
            Page.PreLoad += master_Page_PreLoad;
        }

        protected void master_Page_PreLoad(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Set Anti-XSRF token
                ViewState[AntiXsrfTokenKey] = Page.ViewStateUserKey;
                // An unauthenticated user's null name is stored as an empty string, so the
                // postback comparison matches for anonymous requests too.
                ViewState[AntiXsrfUserNameKey] = Context.User.Identity.Name ?? String.Empty;
            }
            else
            {
                // Validate the Anti-XSRF token
                if ((string)ViewState[AntiXsrfTokenKey] != _antiXsrfTokenValue
                    || (string)ViewState[AntiXsrfUserNameKey] != (Context.User.Identity.Name ?? String.Empty))
                {
                    // A postback whose stored token or user name differs from the current request,
                    // such as after signing in as someone else, aborts the request here.
                    throw new InvalidOperationException("Validation of Anti-XSRF token failed.");
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // IssueCountStr is cleared on every load so the issues badge is never carried over
            // from earlier.
            IssueCountStr = null;
            // Role-based links and navigation are built only when the database is reachable and
            // the application has finished starting; otherwise only the Models link is hidden.
            if (Page.User != null && (Global.DatabaseConnectionHelper != null) && Global.DatabaseConnectionHelper.IsConnectionOk && Global.ApplicationReady)
            {
                if (Page.User.IsInRole("Admin"))
                {
                    ManageNavbarLink.Visible = true;
                    // The issues link is shown only for a positive count, while the remote expert
                    // count below is shown even when it is zero.
                    int issueCount = Global.HealthAnalyser.CurrentIssueCount();
                    if (issueCount > 0)
                    {
                        IssueCountStr = issueCount.ToString();
                        IssuesLink.Visible = true;
                    }
                }
                if (Page.User.IsInRole("RemoteExpert"))
                {
                    int remoteExpertCallCount = Global.MultiUserSessionManager.GetRemoteExpertSessionCount();
                    RemoteExpertCallCountStr = remoteExpertCallCount.ToString();
                    RemoteExpertCallsLink.Visible = true;
                }

                if (Page.User.IsInRole("LicenceCutter"))
                {
                    LicenseNavbarLink.Visible = true;
                }

                if (Page.User.Identity.IsAuthenticated)
                {
                    // Example: user id "42" with prefix ".." gives "../UserData/42/avatar50".
                    AvatarUrl = urlPrefix + string.Format("/UserData/{0}/avatar50", Page.User.Identity.GetUserId());
                }

                var roleList = new List<string>();
                if (Page.User.IsInRole("Admin"))
                {
                    roleList.Add("Admin");
                }
                if (Page.User.IsInRole("CadFileUploader"))
                {
                    roleList.Add("CadFileUploader");
                }
                if (Page.User.IsInRole("SubAdmin"))
                {
                    roleList.Add("SubAdmin");
                }

                
                if (Page.User.IsInRole("LicenceCutter"))
                {
                    // The role is checked as "LicenceCutter" but entered in the list as
                    // "LicenseCutter", which is the string the navigation helper receives.
                    roleList.Add("LicenseCutter");
                }
                if (Page.User.IsInRole("ProgramManager"))
                {
                    roleList.Add("ProgramManager");
                }
                if (Page.User.IsInRole("RemoteExpert"))
                {
                    roleList.Add("RemoteExpert");
                }
                


                // Only the roles added above reach the helper, in the order they were checked; for
                // an Admin who is also a RemoteExpert it receives ["Admin", "RemoteExpert"].
                navigationMarkup = NavigationHelper.GetInstance().NavigationMarkupForRole(roleList.ToArray());
            }
            else
            {
                ModelsLink.Visible = false;
            }

            // The database error badge is evaluated on its own, so it can show while the role
            // block above was skipped because of the failing connection.
            if ((Global.DatabaseConnectionHelper != null) && !Global.DatabaseConnectionHelper.IsConnectionOk)
            {
                int dbErrorCount = Global.DatabaseConnectionHelper.DbFailuresSinceLastDbConnectionCheck;
                if (dbErrorCount > 0)
                {
                    DbErrorCountStr = dbErrorCount.ToString();
                    DbErrorLink.Visible = true;
                }
            }

            // The footer year comes from the build date, not from the current date.
            year = Global.BuildDateUtc.Year.ToString();

            // A missing or unparsable setting leaves hideUserRegistrationPage false.
            bool.TryParse(ConfigurationManager.AppSettings["HideUserRegistrationPage"], out hideUserRegistrationPage);
        }

        protected void Unnamed_LoggingOut(object sender, LoginCancelEventArgs e)
        {

            var owinContext = Context.GetOwinContext();
            // Default list used when there is no user id or the lookups below fail: every
            // authentication type registered with OWIN.
            var authTypes = owinContext.Authentication.GetAuthenticationTypes().Select(t => t.AuthenticationType).ToArray();
            // The id must be read now because the identity no longer carries it once SignOut runs.
            var userId = owinContext.Authentication.User.Identity.GetUserId(); //get userId prior to logout   
            var userManager = owinContext.GetUserManager<ApplicationUserManager>();
            if (userId != null)
            {
                try
                {
                    if (userManager.GetLogins(userId).Count > 0)
                    {
                        //external auth user has no cookie, will have to sign out using remote providers
                        var claims = userManager.GetClaims(userId);
                        // Each claim type "OIDC_IdToken:X" contributes "X" as an authentication
                        // type to sign out of; the four cookie types are then added.
                        var idTokens = claims.Where(a => a.Type.StartsWith("OIDC_IdToken:")).Select(a => a.Type.Substring("OIDC_IdToken:".Length)).ToList();
                        idTokens.Add("ApplicationCookie");
                        idTokens.Add("ExternalCookie");
                        idTokens.Add("TwoFactorCookie");
                        idTokens.Add("TwoFactorRememberBrowser");
                        authTypes = idTokens.ToArray();
                    }
                    else
                    {
                        // Without external logins only the types of the identities the user
                        // currently holds are signed out, each listed once.
                        authTypes = owinContext.Authentication.User.Identities.Select(a => a.AuthenticationType).Distinct().ToArray();
                    }
                }
                catch (Exception) //in case DB lacks the new columns we attempt to add them.
                {
                    var helper = new DatabaseIntegrityHelper();
                    var providerName = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;
                    // After the columns are added, authTypes keeps the full registered list taken
                    // before the lookups.
                    helper.AddMissingColumnsToAspNetUsersTable(providerName);
                }
            }

            owinContext.Authentication.SignOut(authTypes);
        }
    }


    /// <summary>
    /// SignalR calls this to tie each connection to the ASP.NET Identity user id of the request's
    /// user.
    /// </summary>
    class MyIdProvider : Microsoft.AspNet.SignalR.IUserIdProvider
    {
        public string GetUserId(Microsoft.AspNet.SignalR.IRequest request)
        {
            return request.User.Identity.GetUserId();
        }
    }


}
