/*
 * Lets a signed-in user either change an existing local password or set one when the account has
 * none. On the first request, Page_Load shows exactly one of the two placeholders, picked by
 * whether the account has a password hash. ChangePassword_Click can first reject a new password
 * that matches any of the newest hashes in the password history table. It then changes the
 * password through the identity manager, clears the expiry flag, records the new hash in the
 * history, logs the change, signs the user in again and redirects. SetPassword_Click adds a first
 * password, and both handlers route identity errors into model state through AddErrors.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using DraroTra.Logic;
using System.Web.UI;
using DraroTra.EFContext.Application;
using System.Data.Entity;

namespace DraroTra.Account
{
    public partial class ManagePassword : System.Web.UI.Page
    {
        /// <summary>
        /// Application root as a client URL with the trailing slash removed, so "/app/" becomes
        /// "/app" and a root site gives an empty string.
        /// </summary>
        public string urlPrefix;

        protected string SuccessMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Asks the identity manager whether the signed-in user's id has a local password hash
        /// stored.
        /// </summary>
        private bool HasPassword(ApplicationUserManager manager)
        {
            return manager.HasPassword(User.Identity.GetUserId());
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            bool passwordExpiredBool = false;
            // Only the first PasswordExpired query value is read, and a missing or unparsable
            // value leaves the flag false; the expiry panel is set on every request, postbacks
            // included.
            bool.TryParse(WebApiHelper.GetValuesFromNvc(Request.QueryString, "PasswordExpired").FirstOrDefault(), out passwordExpiredBool);
            if (passwordExpiredBool)
            {
                this.ExpiredPasswordDiv.Visible = true;
            }

            // Determine the sections to render
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // Placeholder visibility is decided only on the initial GET, and postbacks keep
            // whatever was restored for the controls.
            if (!IsPostBack)
            {
                if (HasPassword(manager))
                {
                    changePasswordHolder.Visible = true;
                }
                else
                {
                    setPassword.Visible = true;
                    changePasswordHolder.Visible = false;
                }

                // Any value of the "m" query key makes the form post to ~/Account/Manage instead
                // of back to this page's own URL.
                if (Request.QueryString["m"] != null)
                {
                   this.Form.Action = this.ResolveUrl("~/Account/Manage");
                }
            }
        }

        protected void ChangePassword_Click(object sender, EventArgs e)
        {
            // Does nothing when a page validator has failed.
            if (IsValid)
            {
                string userId = User.Identity.GetUserId();
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                var signInManager = Context.GetOwinContext().Get<ApplicationSignInManager>();

                int enforcePasswordReuseLimit = -1;
                // A missing or non-numeric setting yields -1, and any value of zero or less turns
                // off both the reuse check and the history bookkeeping below.
                if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnforcePasswordReuseLimit"], out enforcePasswordReuseLimit))
                {
                    enforcePasswordReuseLimit = -1;
                }

                if (enforcePasswordReuseLimit > 0)
                {
                    bool invalidNewPassword = false;

                    using (var dbContext = new ApplicationDbContext())
                    {
                        // Only the newest hashes up to the limit are checked: with a limit of 3
                        // and 5 history rows, the 3 most recent rows are compared.
                        var previousPasswordHashes = dbContext.UserPasswordHistory.Where(a => a.UserId == userId).OrderByDescending(a => a.DateTimeUtc).Select(a => a.PasswordHash).Take(enforcePasswordReuseLimit).ToArray();

                        foreach(var previousPasswordHash in previousPasswordHashes)
                        {
                            var previousPasswordVerificationResult = manager.PasswordHasher.VerifyHashedPassword(previousPasswordHash, this.NewPassword.Text);

                            // Both Success and SuccessRehashNeeded rank above Failed, so either
                            // counts as a reused password.
                            if (previousPasswordVerificationResult > PasswordVerificationResult.Failed)
                            {
                                invalidNewPassword = true;
                                break;
                            }
                        }
                    }

                    // Returns before ChangePassword runs, so the current password is not checked
                    // when the new one is rejected for reuse.
                    if (invalidNewPassword)
                    {
                        var user = manager.FindById(userId);

                        string errorDesc = $"New password must be distinct from the previous {enforcePasswordReuseLimit} passwords used.";
                        ModelStateCompat.AddModelError(this, errorDesc);

                        string msg = string.Format("User={0} change password failed. {1}", user.Email, errorDesc);
                        UsageLogHelper.AddUsageLogEntry("UserAccount", "ChangePassword", false, (int)LogSeverity.Info, null, msg);
                        return;
                    }
                }

                // Verifies CurrentPassword and runs the manager's password validators; the failure
                // reasons come back in result.Errors.
                var result = manager.ChangePassword(userId, CurrentPassword.Text, NewPassword.Text);
                if (result.Succeeded)
                {
                    var user = manager.FindById(userId);

                    // A fresh context reads the user row after the manager has stored it, so
                    // dbUser.PasswordHash already holds the new hash.
                    using (var _dbContext = new DraroTra.EFContext.Application.ApplicationDbContext())
                    {
                        var dbUser = _dbContext.Users.Where(a => a.Id == userId).FirstOrDefault();
                        if (dbUser != null)
                        {
                            dbUser.PasswordExpired = false;
                            dbUser.PasswordChangedUtc = DateTime.UtcNow;

                            if (enforcePasswordReuseLimit > 0)
                            {
                                var priorPasswords = _dbContext.UserPasswordHistory.Where(a => a.UserId == dbUser.Id).OrderByDescending(a => a.DateTimeUtc).ToArray();

                                // while we are adding the current password, make sure you don't exceed the record limit to keep table trimmed
                                if (priorPasswords.Length >= enforcePasswordReuseLimit)
                                {
                                    // Trims the history so it holds no more than the limit once
                                    // the new row is added. With a limit of 3 and 3 prior rows,
                                    // Skip(2) drops the oldest row, leaving 2 old rows plus the
                                    // new one. With 5 prior rows, the 3 oldest are dropped.
                                    _dbContext.UserPasswordHistory.RemoveRange(priorPasswords.Skip(enforcePasswordReuseLimit - 1));
                                }

                                // The history row reuses PasswordChangedUtc as its timestamp, and
                                // .Value cannot be empty because the line above set it.
                                _dbContext.UserPasswordHistory.Add(new EFModels.UserPasswordHistory() { UserId = dbUser.Id, DateTimeUtc = dbUser.PasswordChangedUtc.Value, PasswordHash = dbUser.PasswordHash });
                            }

                            // Runs even when history is off, because the cleared expiry flag and
                            // the change time still have to be saved.
                            _dbContext.SaveChanges();
                        }
                    }

                    // add log entry
                    string msg = string.Format("User={0} changed their password.", user.Email);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "ChangePassword", false, (int)LogSeverity.Info, null, msg);

                    // Signs the user in again because a password change renews the security stamp,
                    // which keeps the session valid.
                    signInManager.SignIn(user, isPersistent: false, rememberBrowser: false);
                    // endResponse false lets the request finish normally rather than aborting the
                    // thread.
                    Response.Redirect("~/Account/Manage?m=ChangePwdSuccess", false);
                }
                else
                {
                    var user = manager.FindById(userId);
                    // All identity errors are joined into one comma-separated string for the log,
                    // while AddErrors records each one separately.
                    string errorDesc = $"Errors: {string.Join(", ", result.Errors)}";

                    string msg = string.Format("User={0} change password failed. {1}", user.Email, errorDesc);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "ChangePassword", false, (int)LogSeverity.Info, null, msg);

                    AddErrors(result);
                }
            }
        }

        /// <summary>
        /// AddPassword is meant for accounts without a local password and fails when one is already
        /// set.
        /// </summary>
        protected void SetPassword_Click(object sender, EventArgs e)
        {
            if (IsValid)
            {
                // Create the local login info and link the local account to the user
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                IdentityResult result = manager.AddPassword(User.Identity.GetUserId(), password.Text);
                if (result.Succeeded)
                {
                    // Because endResponse is false, the logging below still runs after the
                    // redirect is queued.
                    Response.Redirect("~/Account/Manage?m=SetPwdSuccess", false);

                    // add log entry
                    var user = manager.FindById(User.Identity.GetUserId());
                    string msg = string.Format("User={0} set their password.", user.Email);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "SetPassword", false, (int)LogSeverity.Info, null, msg);
                }
                else
                {
                    var user = manager.FindById(User.Identity.GetUserId());
                    string errorDesc = $"Errors: {string.Join(", ", result.Errors)}";

                    string msg = string.Format("User={0} set password failed. {1}", user.Email, errorDesc);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "SetPassword", false, (int)LogSeverity.Info, null, msg);
                    AddErrors(result);
                }
            }
        }

        /// <summary>
        /// Each identity error message becomes its own model error on the page.
        /// </summary>
        private void AddErrors(IdentityResult result)
        {
            foreach (var error in result.Errors)
            {
                ModelStateCompat.AddModelError(this, error);
            }
        }
    }
}
