/*
 * Registration page that creates a local account keyed by the normalized email, starting disabled
 * and with lockout enabled. Page_Load redirects away when HideUserRegistrationPage is true, then
 * loads the external provider names and the SegregateUsersByCompany setting. CreateUser_Click
 * checks the required fields, creates the user and optionally sends a verification email. It then
 * sets up the profile, logs the result, sends a registration notice and redirects to the
 * confirmation page. ExternalLoginCommandBtn_Click starts an external provider challenge instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Account
{
    public partial class Register : System.Web.UI.Page
    {
        /// <summary>
        /// Filled on every load and returned by GetProviderNames.
        /// </summary>
        public string[] ProviderNames;
        /// <summary>
        /// Stays false when the setting is missing or does not parse.
        /// </summary>
        public bool SegregateUsersByCompany;

        protected void Page_Load()
        {
            bool hideUserRegistrationPage = false;
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["HideUserRegistrationPage"], out hideUserRegistrationPage);
            if (hideUserRegistrationPage)
            {
                // The single-argument Redirect ends the response, so nothing below runs.
                Response.Redirect("~/ARWebServer");
            }

            ProviderNames = Context.GetOwinContext().Authentication.GetExternalAuthenticationTypes().Select(t => t.AuthenticationType).ToArray();
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SegregateUsersByCompany"], out this.SegregateUsersByCompany);
        }

        protected void CreateUser_Click(object sender, EventArgs e)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var signInManager = Context.GetOwinContext().Get<ApplicationSignInManager>();

            string contactName = Name.Text;
            string companyName = Company.Text;
            string email = Email.Text.ToLower().Trim().Trim('\uFEFF', '\u200B');

            // check for empty values
            string errorMessage = null;
            // Company is required only when users are not segregated by company; the password is
            // left to the validators run by manager.Create.
            if (string.IsNullOrWhiteSpace(contactName) || ((this.SegregateUsersByCompany == false && string.IsNullOrWhiteSpace(companyName)) || string.IsNullOrWhiteSpace(email)))
            {
                errorMessage = "All fields are required\n";

                // add error to logs
                string msg = string.Format("Contactname={0}, CompanyName={1}, Email={2}", contactName, companyName, email);

                UsageLogHelper.AddUsageLogEntry("UserAccount", "RegistrationFail", true, (int)LogSeverity.Warning, User.Identity.GetUserId(), msg);
            }

            if (errorMessage != null)
            {
                ErrorMessage.Text = errorMessage;
                return;
            }

            // User name and email are both the normalized address, and the account starts
            // disabled.
            var user = new ApplicationUser() { UserName = email, Email = email, CreatedOnUtc = DateTime.UtcNow, Enabled = false, LockoutEnabled = true };
            IdentityResult result = manager.Create(user, Password.Text);
            if (result.Succeeded)
            {
                bool smtpServerAvailable = false;
                bool sendEmailVerificationEmailOnRegistration = false;
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SendEmailVerificationEmailOnRegistration"], out sendEmailVerificationEmailOnRegistration);

                // A verification email is sent only when both settings parse as true.
                if (smtpServerAvailable && sendEmailVerificationEmailOnRegistration)
                {
                    LicensingHelper.SendVerificationEmailToUser(manager, user, contactName, email, Request.Url);

                    // add log entry
                    string verificationMsg = string.Format("Email={0}", email);
                    UsageLogHelper.AddUsageLogEntry("Licence", "SendVerificationEmail", false, (int)LogSeverity.Warning, null, verificationMsg);
                }

                // When users are segregated, the typed company is discarded, so profile setup and
                // the log receive null.
                if (this.SegregateUsersByCompany)
                {
                    companyName = null;
                }

                UserProfileHelper.SetupNewUser(user, contactName, companyName);

                // add log entry
                string msg = string.Format("Id={0}, ContactName={1}, CompanyName={2}, Email={3}, Login=Password", user.Id, contactName, companyName, user.Email);
                UsageLogHelper.AddUsageLogEntry("UserAccount", "Registration", true, (int)LogSeverity.Warning, User.Identity.GetUserId(), msg);

                // send email to notify about new registration
                string urlPrefix = Request.Url.GetLeftPart(UriPartial.Authority) + System.Web.VirtualPathUtility.ToAbsolute("~");
                using (var _dbContext = new ApplicationDbContext())
                {
                    EmailHelper.SendEmail_OnUserRegistration(_dbContext, manager, urlPrefix, user);
                }

                Response.Redirect("~/Account/RegisterConfirmation");
            }
            else
            {
                // Identity errors are shown joined into one line and logged together with the
                // submitted fields.
                string strResultErrors = $"Errors: {string.Join(", ", result.Errors)}";
                ErrorMessage.Text = strResultErrors;

                // add error to logs
                string msg = string.Format("Contactname={0}, CompanyName={1}, Email={2}. {3}", contactName, companyName, email, strResultErrors);
                UsageLogHelper.AddUsageLogEntry("UserAccount", "RegistrationFail", true, (int)LogSeverity.Warning, User.Identity.GetUserId(), msg);
            }
        }

        public IEnumerable<string> GetProviderNames()
        {
            return ProviderNames;
        }

        /// <summary>
        /// The command argument is the provider name; unlike the provider control, no ReturnUrl is
        /// passed along.
        /// </summary>
        protected void ExternalLoginCommandBtn_Click(object sender, CommandEventArgs e)
        {
            var providerName = e.CommandArgument as string;

            string ruTemplate = "~/Account/RegisterExternalLogin?{0}={1}";
            var targetUri = this.ResolveUrl(string.Format(CultureInfo.InvariantCulture, ruTemplate, "providerName", providerName));

            // Request a redirect to the external login provider
            var properties = new AuthenticationProperties() { RedirectUri = targetUri };
            if (Context.User.Identity.IsAuthenticated)
            {
                properties.Dictionary[IdentityHelper.XsrfKey] = Context.User.Identity.GetUserId();
            }

            Context.GetOwinContext().Authentication.Challenge(properties, providerName);
            Response.StatusCode = 401;
            Response.End();
        }
    }
}
