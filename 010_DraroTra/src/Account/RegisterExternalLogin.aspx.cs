/*
 * Handles the return from an external sign-in provider. Page_Load reads the provider name, then on
 * the first request fetches the pending external login: a login already linked to an account goes
 * to LinkUserToLoginThenRedirect, a signed-in user gets the login added to their own account, and
 * anyone else sees the action-required panel prefilled with name and email taken from the
 * provider's claims. From that panel, Register_Click creates a new disabled account and links the
 * login to it, while PasswordLogin_Click checks an existing account's password before linking the
 * login there. ProviderName and ProviderAccountKey are kept in ViewState so they survive
 * postbacks.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Models;
using DraroTra.Logic;
using DraroTra.EFContext.Application;
using System.Security.Claims;
using DraroTra.EFModels.Teamcenter;

namespace DraroTra.Account
{
    public partial class RegisterExternalLogin : System.Web.UI.Page
    {
        /// <summary>
        /// Set from app settings on every Page_Load. TryParse leaves it false when the setting is
        /// missing or is not a boolean. When true, CreateUser passes a null company name to profile
        /// setup.
        /// </summary>
        public bool SegregateUsersByCompany;

        protected string ProviderName
        {
            // The null-coalescing operator makes a missing ViewState entry read as an empty
            // string, so callers can test it with String.IsNullOrEmpty.
            get { return (string)ViewState["ProviderName"] ?? String.Empty; }
            private set { ViewState["ProviderName"] = value; }
        }

        protected string ProviderAccountKey
        {
            get { return (string)ViewState["ProviderAccountKey"] ?? String.Empty; }
            private set { ViewState["ProviderAccountKey"] = value; }
        }

        private void RedirectOnFail()
        {
            // Signed-in users go back to account management and everyone else to the login page.
            // Callers still return after calling this, so no further page logic runs.
            Response.Redirect((User.Identity.IsAuthenticated) ? "~/Account/Manage" : "~/Account/Login");
        }

        protected void Page_Load()
        {
            // This is parsed before the provider check so the flag is already set on postbacks
            // that reach Register_Click.
            Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SegregateUsersByCompany"], out SegregateUsersByCompany);

            // The provider name is read from the current request. If it is empty, the user is sent
            // away before any login lookup.
            ProviderName = IdentityHelper.GetProviderNameFromRequest(Request);

            if (String.IsNullOrEmpty(ProviderName))
            {
                RedirectOnFail();
                return;
            }

            // The lookup and prefill run only on the first request. Postbacks keep the values the
            // user typed and are handled by the click handlers.
            if (!IsPostBack)
            {
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                var signInManager = Context.GetOwinContext().Get<ApplicationSignInManager>();
                // Null means no external sign-in is pending for this request, so there is nothing
                // to link or register.
                var loginInfo = Context.GetOwinContext().Authentication.GetExternalLoginInfo();
                if (loginInfo == null)
                {
                    RedirectOnFail();
                    return;
                }
                // Matches the ReturnUrl query key without regard to case, so "returnurl" also
                // works. The first matching key wins.
                var returnUrl = Request.QueryString.AllKeys.Where(a => String.Compare(a, "ReturnUrl", true) == 0)
                    .Select(a => Request.QueryString[a])
                    .FirstOrDefault();
                // A missing or blank return URL falls back to the application's own landing path.
                if (string.IsNullOrWhiteSpace(returnUrl)) returnUrl = "~/ARWebServer";

                //if you have previously logged in, then the user manager can find us based on Provider / LoginKey
                var user = manager.Find(loginInfo.Login);
                if (user != null)
                {

                    // The login is already linked to an account. Only an enabled account is signed
                    // in; a disabled one is sent to the login page with an error code.
                    LinkUserToLoginThenRedirect(signInManager, user, returnUrl);
                    return;
                }
                else //whatever login info we have doesn't exist in the data table, so we may need to create a new entry...
                {
                    //This case can happen when the user is logged in but trying to add another login, such as for MicrosoftAccount or GitHub, etc.
                    if (User.Identity.IsAuthenticated) //already logged in -- associate this login with the current user (User.Identity.GetUserId)...
                    {
                        String userId = User.Identity.GetUserId();
                        // This lookup passes the XSRF key and the current user id. It yields info
                        // only when the external challenge carried that same user id; otherwise
                        // the user is redirected away.
                        ExternalLoginInfo userLoginInfo = Context.GetOwinContext().Authentication.GetExternalLoginInfo("XsrfId", userId);
                        if (userLoginInfo == null)
                        {
                            RedirectOnFail();
                            return;
                        }
                        // On success the event is logged and the user returns to the requested
                        // page. On failure the Identity errors are shown and the user stays on
                        // this page.
                        var result = manager.AddLogin(userId, userLoginInfo.Login);
                        if (result.Succeeded)
                        {
                            var log = "OpenIdConnect login to " + ProviderName + " was associated with TVP user " + User.Identity.GetUserName() + ".";
                            UsageLogHelper.AddUsageLogEntry("UserAccount", "OpenIdConnectLogin", true, 4, userId, log);
                            IdentityHelper.RedirectToReturnUrl(returnUrl, Response);
                            return;
                        }

                        AddErrors(result);
                        return;
                    }

                    //otherwise not logged in -- log in the user...

                    if (loginInfo.ExternalIdentity != null)
                    {
                        // Takes the first non-null short-form or long-form name claim, in claim
                        // order, as the suggested display name. If there is none, the Name box is
                        // left as it was.
                        var nameClaim = loginInfo.ExternalIdentity.Claims
                            .Where(a => (a.Type == "name" || a.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name") && a.Value != null)
                            .Select(a => a.Value)
                            .FirstOrDefault();
                        if (nameClaim != null) Name.Text = nameClaim;
                    }
                    // Both email boxes get the provider's email: Email feeds registration and
                    // Email1 feeds the password-link form.
                    Email.Text = loginInfo.Email;
                    Email1.Text = loginInfo.Email;
                    // If the provider sent no email, this falls back to the first email, UPN or
                    // preferred_username claim whose value contains "@". A bare account name
                    // without "@" is skipped, and the boxes stay empty.
                    if (String.IsNullOrWhiteSpace(loginInfo.Email) && loginInfo.ExternalIdentity != null)
                    {
                        var emailClaim = loginInfo.ExternalIdentity.Claims
                            .Where(a => (a.Type == "email" || a.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" || a.Type == "upn" || a.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn" || a.Type == "preferred_username") && a.Value != null && a.Value.Contains("@"))
                            .Select(a => a.Value)
                            .FirstOrDefault();
                        if (emailClaim != null)
                        {
                            Email.Text = emailClaim;
                            Email1.Text = emailClaim;
                        }
                    }
                    var badSetup = false;
                    // A stored account with this email suggests the user was created ahead of
                    // time. Focus therefore moves to the password box to steer the user toward
                    // linking rather than registering.
                    if (!String.IsNullOrWhiteSpace(Email1.Text) && badSetup == false)
                    {
                        user = manager.FindByEmail(Email1.Text);
                        if (user != null) //this external login may be associated with a user who was created ahead of time in my app... so ask for their password before linking...
                        {
                            Password1.Focus();
                        }
                    }
                    // Shows the form. The completed panel appears only after LoginAddExternalLogin
                    // links a login successfully.
                    externalLoginActionRequiredPanel.Visible = true;
                    externalLoginActionCompletedPanel.Visible = false;
                }
            }
        }

        protected void Register_Click(object sender, EventArgs e)
        {
            CreateUser();
        }

        /// <summary>
        /// Handles a new OpenIdConnect user registration...
        ///   .aspx page already collected: email if was not collected (IE: Teamcenter doesn't provide email, only username, so we have to ask)...
        /// We create the account and set up the user's profile...
        /// </summary>
        private void CreateUser()
        {
            // Stops when any validator on the page failed, so no account is created from
            // incomplete input.
            if (!IsValid) return;

            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var signInManager = Context.GetOwinContext().GetUserManager<ApplicationSignInManager>();

            var contactName = Name.Text;
            var companyName = Company.Text;
            // The email is lowercased and trimmed, then byte-order-mark and zero-width-space
            // characters at either end are stripped. This keeps pasted addresses from carrying
            // invisible characters into the user name.
            var email = Email.Text.ToLower().Trim().Trim('\uFEFF', '\u200B');
            var loginInfo = Context.GetOwinContext().Authentication.GetExternalLoginInfo();
            if (loginInfo == null)
            {
                RedirectOnFail();
                return;
            }
            // If this external login is already linked to an account, a second registration is
            // refused with a redirect.
            var user = manager.Find(loginInfo.Login);
            if (user != null)
            {
                RedirectOnFail();
                return;
            }
            // The user name and email are the same normalized value. The account starts disabled,
            // so LinkUserToLoginThenRedirect will refuse to sign it in until it is enabled.
            var applicationUser = new ApplicationUser
            {
                UserName = email,
                Email = email,
                CreatedOnUtc = DateTime.UtcNow,
                Enabled = false, //ADMIN USER must allow this...
                LockoutEnabled = true
            };
            // The account is created with no password. Its only way to sign in is the external
            // login added further down.
            var result = manager.Create(applicationUser);
            if (result.Succeeded)
            {
                bool smtpServerAvailable = false;
                bool sendEmail = false;

                Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpServerAvailable);
                Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SendEmailVerificationEmailOnRegistration"], out sendEmail);
                // The verification email goes out only when both settings parse as true; a missing
                // setting counts as false.
                if (smtpServerAvailable && sendEmail)
                {
                    //send email verification email to newly registered user...
                    LicensingHelper.SendVerificationEmailToUser(manager, applicationUser, contactName, email, null);
                    var log = string.Format("Email={0}", email);
                    UsageLogHelper.AddUsageLogEntry("Licence", "SendVerificationEmail", false, 4, null, log);
                }

                // With segregation on, the typed company is dropped. The null is what profile
                // setup and the registration log then receive.
                if (SegregateUsersByCompany)
                    companyName = null;
                UserProfileHelper.SetupNewUser(applicationUser, contactName, companyName);

                var registrationLog = string.Format("Id={0}, ContactName={1}, CompanyName={2}, Email={3}, Login=External", applicationUser.Id, contactName, companyName, applicationUser.Email);
                UsageLogHelper.AddUsageLogEntry("UserAccount", "Registration", true, 4, applicationUser.Id, registrationLog);

                // The base URL is the request's scheme, host and port followed by the
                // application's root path, and is used by the registration notification email.
                var url = Request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
                // A separate context is opened just for the notification email and disposed right
                // after.
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    EmailHelper.SendEmail_OnUserRegistration(context, manager, url, applicationUser);
                }

                // The login is linked only after the profile and emails are done. If linking
                // fails, the account still exists without this login; the failure is logged and
                // shown on the page.
                result = manager.AddLogin(applicationUser.Id, loginInfo.Login);
                if (!result.Succeeded)
                {
                    var errors = "Errors: " + string.Join(", ", result.Errors);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "Registration", false, 
                        4, null,
                        string.Format("Created user from RegisterExternalLogin but failed to add login. UserId={0}, LoginProvider={1}. {2}", applicationUser.Id, loginInfo.Login.LoginProvider, errors));
                    AddErrors(result);
                    return;
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "Registration", false, 1, null,
                        string.Format("Added external login for user. UserId={0}, LoginProvider={1}", applicationUser.Id, loginInfo.Login.LoginProvider));

                    // Success ends on the confirmation page, since the new account still has to be
                    // enabled.
                    Response.Redirect("~/Account/RegisterConfirmation");
                }
            }
            else
            {
                // If creation fails, the entered contact, company and email are logged together
                // with the Identity errors, and the errors are shown on the page.
                var errors = "Errors: " + string.Join(", ", result.Errors);
                var log = string.Format("OpenIdConnect Contactname={0}, CompanyName={1}, Email={2}. {3}", contactName, companyName, email, errors);
                UsageLogHelper.AddUsageLogEntry("UserAccount", "RegistrationFail", true, 4, User.Identity.GetUserId(), log);
                AddErrors(result);
            }
        }

        protected void PasswordLogin_Click(object sender, EventArgs e)
        {
            LoginAddExternalLogin();
        }

        /// <summary>
        ///  handles the event where...
        ///     user previously logged in with external login (TC no email case), 
        ///     was re-prompted for login, they use the associated email (which if a valid email looks for associated user in my db), 
        ///     and then asks them for password (they need to provide) 
        ///     to CHECK that the user is valid (since we're going to store a local login for them after that in the future for subsequent local logins)
        /// Basically this is my way of checking that the user is the user and to get their password so we can provide local login option in the future...
        /// </summary>
        private void LoginAddExternalLogin()
        {
            // Stops when page validation failed.
            if (!IsValid) return;

            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var signInManager = Context.GetOwinContext().GetUserManager<ApplicationSignInManager>();
            var email = Email1.Text;
            var password = Password1.Text;
            ApplicationUser curUser = null;
            try
            {
                // An unknown email or a locked-out account ends the handler with the page left
                // unchanged.
                curUser = manager.FindByEmail(email);
                if (curUser == null)
                {
                    return;
                }
                // The lockout check comes first, so a locked account is rejected before its
                // password is tested.
                if (manager.IsLockedOut(curUser.Id))
                {
                    return;
                }
                // A wrong password counts toward lockout through AccessFailed. A correct password
                // resets the failure count before the login is linked.
                if (!manager.CheckPassword(curUser, password))
                {
                    manager.AccessFailed(curUser.Id);
                    return;
                }
                manager.ResetAccessFailedCount(curUser.Id);
                var loginInfo = Context.GetOwinContext().Authentication.GetExternalLoginInfo();
                if (loginInfo == null)
                {
                    RedirectOnFail();
                    return;
                }
                // A failed link is only logged and the form stays visible. A successful link swaps
                // the form panel for the completed panel.
                var result = manager.AddLogin(curUser.Id, loginInfo.Login);
                if (!result.Succeeded)
                {
                    var errors = "Errors: " + string.Join(", ", result.Errors);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "ExternalLogin Association Failed", false, 4, null,
                        string.Format("Failed to add external login. UserId={0}, LoginProvider={1}. {2}",
                        curUser.Id, loginInfo.Login.LoginProvider, errors));
                }
                else
                {
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "ExternalLogin Association", false, 1, null,
                        string.Format("Added external login for user. UserId={0}, LoginProvider={1}",
                        curUser.Id, loginInfo.Login.LoginProvider));
                    externalLoginActionRequiredPanel.Visible = false;
                    externalLoginActionCompletedPanel.Visible = true;
                }
            }
            catch (Exception ece) { 
                // Only an exception of exactly this type, not a subclass, triggers adding missing
                // columns to the users table for the DefaultConnection provider. Any other
                // exception is caught with no further action, and the user has to submit again.
                if (ece.GetType() == typeof(System.Data.Entity.Core.EntityCommandExecutionException))
                {
                    DatabaseIntegrityHelper dihelper = new DatabaseIntegrityHelper();
                    var ProviderInvariantName = System.Configuration.ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;
                    dihelper.AddMissingColumnsToAspNetUsersTable(ProviderInvariantName);
                }
            }
        }

        #region Helpers

        private void LinkUserToLoginThenRedirect(ApplicationSignInManager signInManager, ApplicationUser user, string returnUrl)
        {
            // An enabled user is logged, signed in with a non-persistent cookie and no remembered
            // browser, recorded as a web login and sent to the return URL. Any other value takes
            // the disabled path.
            if (user.Enabled == true)
            {
                var log = "OpenIdConnect login to " + ProviderName + " was used to find TVP user " + user.Email + ". Will sign in user and redirect to destination. DeviceType=Web";
                UsageLogHelper.AddUsageLogEntry("UserAccount", "OpenIdConnectLogin", true, 4, user.Id, log);

                signInManager.SignIn(user, isPersistent: false, rememberBrowser: false);

                UsageLogHelper.RecordLoginEvent(user.Id, user.Email, false, true, "Web");

                IdentityHelper.RedirectToReturnUrl(returnUrl, Response);
            }
            else
            {
                var log = "OpenIdConnect login to " + ProviderName + " was used to find TVP user " + user.Email + ". User is disabled so redirect to login page. DeviceType=Web";
                UsageLogHelper.AddUsageLogEntry("UserAccount", "OpenIdConnectLogin", true, 4, user.Id, log);

                // A disabled account is recorded as a failed login before it is redirected with an
                // error code the login page can show.
                UsageLogHelper.RecordLoginFailureEvent(user.Id, user.Email, false, true, log, "Web");

                Response.Redirect("~/Account/Login?Error=ExtLoginOkAccountNotEnabled", true);
            }
        }

        /// <summary>
        /// Syncs the user's first stored row with tcUserId. A null value deletes the row or adds
        /// nothing; a new value inserts a row or updates the existing one. SaveChanges is skipped
        /// when nothing changed.
        /// </summary>
        private void AddOrUpdateUsersTeamcenterId(string userId, string tcUserId)
        {
            using (ApplicationDbContext dbContext = new ApplicationDbContext())
            {
                var entry = dbContext.TeamcenterUserIds.Where(a => a.UserId == userId).FirstOrDefault();
                if (entry == null)
                {
                    if (tcUserId != null)
                    {
                        entry = new TeamcenterUserId() { UserId = userId, TcUserId = tcUserId };
                        dbContext.TeamcenterUserIds.Add(entry);
                        dbContext.SaveChanges();
                    }
                }
                else
                {
                    if (tcUserId != null)
                    {
                        if (entry.TcUserId != tcUserId)
                        {
                            entry.TcUserId = tcUserId;
                            dbContext.SaveChanges();
                        }
                    }
                    else
                    {
                        dbContext.TeamcenterUserIds.Remove(entry);
                        dbContext.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Each Identity error message is added to the page's model state so it can be shown to the
        /// user.
        /// </summary>
        private void AddErrors(IdentityResult result)
        {
            foreach (string error in result.Errors)
            {
                ModelStateCompat.AddModelError(this, error);
            }
        }

        #endregion
    }
}
