/*
 * Sends a fresh email-verification message to a registered user. ResendConfEmail looks the account
 * up using the entered email as the user name, and rejects both unknown users and users without a
 * password hash. It then sends the mail through EmailHelper, swaps the form for a confirmation and
 * logs the request.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.Cookies;
using System;
using System.Web;
using System.Web.UI;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Account
{
    public partial class ResendVerifyEmail : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The application root is made relative to this page with its trailing slash trimmed,
            // so markup can append "/path" to it.
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');
        }

        /// Resend Email Verification to the specified email address...
        /// The user will then enter code, or a link will be in the email to directly verify...
        protected void ResendConfEmail(object sender, EventArgs e)
        {
            if (IsValid)
            {
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

                ApplicationUser user = manager.FindByName(Email.Text);

                // Accounts without a password hash, such as those created only through an external
                // login, get the same not-found message.
                if (user == null || user.PasswordHash == null)
                {
                    FailureText.Text = "The specified user does not exist.";
                    ErrorMessage.Visible = true;
                    return;
                }

                // Send the email...
                EmailHelper.SendEmail_VerifyEmail(Request, manager, user);
                loginForm.Visible = false;
                DisplayEmail.Visible = true;

                // Logs the email exactly as it was typed.
                var log = string.Format("Email={0}", Email.Text);
                UsageLogHelper.AddUsageLogEntry("UserAccount", "ResendVerificationEmail", false, 4, null, log);
            }
        }
    }
}
