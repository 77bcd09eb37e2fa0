/*
 * Handles the forgot-password form: it looks up the account by the entered name, then either
 * e-mails a reset link or, when e-mail is off and the setting allows, generates and shows a new
 * password directly. Two app settings, SmtpServerAvailable and AllowResetNoSmtp, choose the
 * branch, and each outcome toggles page controls and writes a usage-log entry. NextRandom supplies
 * the unbiased cryptographic randomness for the generated password.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Web.UI;
using DraroTra.Logic;

namespace DraroTra.Account
{
    public partial class ForgotPassword : System.Web.UI.Page
    {
        public string urlPrefix;
        protected void Page_Load(object sender, EventArgs e)
        {
            // The trailing slash is trimmed so that appending a path beginning with "/" to this
            // prefix does not produce a double slash.
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
        }

        protected void Forgot(object sender, EventArgs e)
        {
            // check if the reset password should send emails
            bool useEmail = false;
            // A missing, empty or unparseable setting makes TryParse fail, so e-mail is off unless
            // the value parses as true.
            if (!Boolean.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out useEmail))
            {
                useEmail = false;
            }
            bool allowResetNoEmail = false;
            if (!Boolean.TryParse(ConfigurationManager.AppSettings["AllowResetNoSmtp"], out allowResetNoEmail))
            {
                allowResetNoEmail = false;
            }

            if (IsValid)
            {
                // Validate the user's email address
                var userManager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                DraroTra.Models.ApplicationUser user = userManager.FindByName(Email.Text);
                // Accounts with no stored password hash get the same "does not exist" message as
                // missing ones.
                if (user == null || user.PasswordHash == null)
                {
                    FailureText.Text = "The user does not exist.";
                    ErrorMessage.Visible = true;

                    string action_description = string.Format("Password reset requested for Email={0} but {1}", Email.Text, FailureText.Text);
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("UserAccount", "ForgotPasswordFail", false, (int)LogSeverity.Important, null, action_description);

                    return;
                }


                if (useEmail)
                {
                    // E-mail resets need a confirmed address; otherwise the user is pointed to the
                    // page that resends the verification mail.
                    if (!userManager.IsEmailConfirmed(user.Id))
                    {
                        FailureText.Text = "This email address has not been confirmed.";
                        ErrorMessage.Visible = true;

                        string action_description = string.Format("Password reset requested for Email={0} but {1}", Email.Text, FailureText.Text);
                        DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("UserAccount", "ForgotPasswordFail", false, (int)LogSeverity.Important, null, action_description);

                        // The path begins with "/", so it resolves against the site root of the
                        // current request, not the application's virtual directory.
                        string returnUrl = new Uri(Request.Url, "/Account/ResendVerifyEmail").AbsoluteUri.ToString();
                        String verifySentText = string.Format("Please check your inbox for an email verification link. If missing or expired request it to be resent using this page: {0}", returnUrl);
                        FailureText.Text += "<br/>" + verifySentText;
                        return;
                    }

                    // The reset link is produced and sent by the helper; this page only hides the
                    // form and shows the check-your-inbox text.
                    EmailHelper.SendEmail_ResetPassword(Request, userManager, user);

                    loginForm.Visible = false;
                    CheckEmailText.Visible = true;
                    DisplayEmail.Visible = true;

                    string sent_description = string.Format("Password reset request sent for Email={0}", Email.Text);
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("UserAccount", "ForgotPassword", false, (int)LogSeverity.Important, null, sent_description);
                }
                else if (allowResetNoEmail && (User.Identity.GetUserId() == user.Id || User.IsInRole("Admin")))
                {
                    // Without e-mail the new password is shown on this page, so only to the user signed in or an Admin.
                    String tempPassword = userManager.GeneratePasswordResetToken(user.Id);

                    // generate a random password
                    String newPassword = "";
                    RandomNumberGenerator random = RandomNumberGenerator.Create();
                    String allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?_-";

                    // Eight characters come from a set without look-alike letters such as 'l' and
                    // 'I'. The four appended characters then add at least one lowercase letter,
                    // one uppercase letter, one digit and one character with a code from 33 to 45,
                    // making 12 characters in all.
                    for (int i = 0; i < 8; i++)
                    {
                        newPassword += allowedChars[NextRandom(random, 0, allowedChars.Length)];
                    }

                    char Char = Convert.ToChar(NextRandom(random, 97, 122));
                    newPassword += Char.ToString();
                    Char = Convert.ToChar(NextRandom(random, 65, 90));
                    newPassword += Char.ToString();
                    Char = Convert.ToChar(NextRandom(random, 48, 57));
                    newPassword += Char.ToString();
                    Char = Convert.ToChar(NextRandom(random, 33, 46));
                    newPassword += Char.ToString();

                    // update the new password in the database and show the user
                    userManager.ResetPassword(user.Id, tempPassword, newPassword);

                    loginForm.Visible = false;
                    ShowNewPassword.Text = "You new password is:<br/>" + newPassword + "<br/>";
                    ShowNewPassword.Visible = true;
                    ShowChangePassword.Visible = true;

                    DisplayEmail.Visible = true;

                    string action_description = string.Format("Password reset requested for Email={0}", Email.Text);
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("UserAccount", "ForgotPassword", false, (int)LogSeverity.Important, null, action_description);
                }
                else
                {
                    FailureText.Text = "Reset password functionality has been disabled for this server. Please contact your system administrator.";
                    ErrorMessage.Visible = true;
                }
            }
        }

        // returns a value in [minValue, maxValue) from a cryptographic source
        private static int NextRandom(RandomNumberGenerator rng, int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            // The range must be positive, because a zero range makes the modulo below throw
            // DivideByZeroException.
            uint range = (uint)(maxValue - minValue);
            // The limit is the largest multiple of range that fits in a uint, so every remainder
            // is equally likely. For the 66-character set, 4294967295 % 66 = 3, so the limit is
            // 4294967292.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(minValue + value % range);
        }
    }
}
