/*
 * Login page that checks email and password through the OWIN identity managers and routes the user
 * by sign-in result. Page_Load reads config flags to show or hide the verification-email and
 * register links. It computes a return URL and passes it to the register link, and it shows a
 * disabled-account message when the query string carries that error. LogIn first looks the user up
 * by email to reject accounts without a password or with Enabled false. It then calls
 * PasswordSignIn with lockout on and, depending on the status, logs the event and redirects or
 * shows an error. A lookup failure triggers a schema repair and still falls through to the sign-in
 * attempt.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Logic;

namespace DraroTra.Account
{
    public partial class Login : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            // A trailing slash is removed so that appending "/ARWebServer" or similar yields a
            // single slash.
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            // these are feature flags to modify what this page is shown
            ForgotPasswordHyperLink.Visible = true;

            bool useEmail = false;
            // A missing or unparsable setting leaves useEmail false, which hides the link.
            Boolean.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out useEmail);
            if (useEmail)
            {
                AwaitingVerificationEmailHyperLink.NavigateUrl = "ResendVerifyEmail";
            }
            else
            {
                AwaitingVerificationEmailHyperLink.Visible = false;
            }

            RegisterHyperLink.NavigateUrl = "Register";
            String returnUrl = Request.QueryString["ReturnUrl"];
            // Without a ReturnUrl the default is the ARWebServer path under the app root; LogIn
            // repeats this rule, so change both together.
            if (String.IsNullOrWhiteSpace(returnUrl))
            {
                returnUrl = urlPrefix + "/ARWebServer";
            }
            // Encoded so the whole URL, including its own "?" and "&", travels as one ReturnUrl
            // value to the register page.
            String encodedUrl = HttpUtility.UrlEncode(returnUrl);
            if (!String.IsNullOrEmpty(encodedUrl))
                RegisterHyperLink.NavigateUrl += "?ReturnUrl=" + encodedUrl;

            Boolean HideUserRegistrationPage = false;
            // As with SmtpServerAvailable, a missing or invalid value leaves the register link
            // shown.
            Boolean.TryParse(ConfigurationManager.AppSettings["HideUserRegistrationPage"], out HideUserRegistrationPage);
            if (HideUserRegistrationPage)
            {
                RegisterHyperLink.Enabled = false;
                RegisterHyperLink.Visible = false;
            }


            // The key is matched ignoring case, so "error=extloginokaccountnotenabled" also shows
            // the disabled-account message.
            String errorQsKey = Request.QueryString.AllKeys.Where(a => String.Compare(a, "Error", true) == 0).FirstOrDefault();
            if (errorQsKey != null && String.Compare(Request.QueryString[errorQsKey], "ExtLoginOkAccountNotEnabled", true) == 0)
            {
                FailureText.Text = @"Your user account is currently disabled.<br/>All user accounts are disabled by default until they have been reviewed by the administrator.";
                ErrorMessage.Visible = true;
            }
        }

        protected void LogIn(object sender, EventArgs e)
        {
            // False when any page validator on the form has failed, in which case nothing is
            // attempted.
            if (IsValid)
            {
                String returnUrl = Request.QueryString["ReturnUrl"];
                if (String.IsNullOrWhiteSpace(returnUrl))
                {
                    returnUrl = urlPrefix + "/ARWebServer";
                }
                // Validate the user password
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                var signinManager = Context.GetOwinContext().GetUserManager<ApplicationSignInManager>();

                // Declared outside the try so the sign-in switch can use it; it stays null when no
                // account has this email or when the lookup throws.
                DraroTra.Models.ApplicationUser user = null;
                try
                {
                    user = manager.FindByEmail(Email.Text);

                    // Accounts with no password hash get the same message as a wrong password, so
                    // the reply does not reveal that the email exists.
                    if (user != null && user.PasswordHash == null)
                    {
                        FailureText.Text = "Invalid user/password";
                        ErrorMessage.Visible = true;

                        DraroTra.Logic.UsageLogHelper.RecordLoginFailureEvent(user.Id, user.Email, false, false, "Invalid user/password", "Web");

                        return;
                    }
                    // Checked before PasswordSignIn, so a disabled account is refused even with
                    // the right password and its failed attempts do not count toward lockout.
                    if (user != null && (user.Enabled == false))
                    {
                        FailureText.Text = @"Your user account is currently disabled.<br/>All user accounts are disabled by default until they have been reviewed by the administrator.";
                        ErrorMessage.Visible = true;

                        DraroTra.Logic.UsageLogHelper.RecordLoginFailureEvent(user.Id, user.Email, false, false, "Account is disabled", "Web");

                        return;
                    }
                }
                catch
                {
                    // only catch for this we don't have the extra columns in a new database
                    DatabaseIntegrityHelper dih = new DatabaseIntegrityHelper();
                    // Uses the DefaultConnection provider name so the column fix matches the
                    // configured database.
                    string providerName = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;
                    dih.AddMissingColumnsToAspNetUsersTable(providerName);
                }

                // With shouldLockout true, each failed password counts toward lockout, and enough
                // failures return LockedOut.
                switch (signinManager.PasswordSignIn(Email.Text, Password.Text, RememberMe.Checked, shouldLockout: true))
                {
                    case SignInStatus.Success:
                        // The last-login time is saved only for a user found by email above; after
                        // a failed lookup the sign-in still succeeds without this update.
                        if (user != null)
                        {
                            user.LastLoginUtc = (DateTime?)DateTime.Now.ToUniversalTime();
                            manager.Update(user);
                            DraroTra.Logic.UsageLogHelper.RecordLoginEvent(user.Id, Email.Text, false, false, "Web");
                        }
                        // this will redirect back to the url that was originally attempted before redirecting user for code sign on
                        IdentityHelper.RedirectToReturnUrl(returnUrl, Response);
                        break;
                    case SignInStatus.LockedOut:
                        // user can be null here after a failed lookup, hence the null-conditional
                        // Id; the typed email is logged instead of the stored one.
                        DraroTra.Logic.UsageLogHelper.RecordLoginFailureEvent(user?.Id, Email.Text, false, false, "Account is locked", "Web");
                        Response.Redirect("~/Account/Lockout");
                        break;
                    case SignInStatus.RequiresVerification:
                        DraroTra.Logic.UsageLogHelper.RecordLoginFailureEvent(user?.Id, Email.Text, false, false, "Account requires email validation", "Web");
                        // ReturnUrl is encoded again so the two-factor page can send the user back
                        // to the page first requested, keeping the RememberMe choice.
                        Response.Redirect(String.Format("~/Account/TwoFactorAuthenticationSignIn?ReturnUrl={0}&RememberMe={1}",
                                                        HttpUtility.UrlEncode(returnUrl),
                                                        RememberMe.Checked),
                                          true);
                        break;
                    case SignInStatus.Failure:
                    // Any status not handled above is treated as a bad password.
                    default:
                        FailureText.Text = "Invalid user/password";
                        ErrorMessage.Visible = true;

                        DraroTra.Logic.UsageLogHelper.RecordLoginFailureEvent(user?.Id, Email.Text, false, false, "Invalid user/password", "Web");
                        break;
                }
            }
        }
    }
}
