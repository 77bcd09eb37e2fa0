/*
 * Lists the signed-in user's external logins and removes one on request. Page_Load sets
 * CanRemoveExternalLogins from the login count alone. GetLogins recomputes it and also allows
 * removal when the user has a password, so the value read depends on whether GetLogins has run.
 * RemoveLogin deletes a login, signs the user in again on success, and redirects back to this
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Models;

namespace DraroTra.Account
{
    public class ManageLogins : System.Web.UI.Page
    {
        public string urlPrefix;

        protected PlaceHolder successMessage;

        protected string SuccessMessage
        {
            get;
            private set;
        }

        protected bool CanRemoveExternalLogins
        {
            get;
            private set;
        }

        private bool HasPassword(ApplicationUserManager manager)
        {
            return manager.HasPassword(User.Identity.GetUserId());
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // Counts only external logins; for example, one login gives false here even if a
            // password exists.
            CanRemoveExternalLogins = manager.GetLogins(User.Identity.GetUserId()).Count() > 1;
            SuccessMessage = string.Empty;
            // SuccessMessage was just set to empty, so the placeholder is hidden on every load.
            successMessage.Visible = !string.IsNullOrEmpty(SuccessMessage);            
        }

        public IEnumerable<UserLoginInfo> GetLogins()
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var accounts = manager.GetLogins(User.Identity.GetUserId());
            // Removal is allowed with two or more logins or with a password; for example, one
            // login plus a password gives true.
            CanRemoveExternalLogins = accounts.Count() > 1 || HasPassword(manager);
            return accounts;
        }

        public void RemoveLogin(string loginProvider, string providerKey)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var signInManager = Context.GetOwinContext().Get<ApplicationSignInManager>();
            var result = manager.RemoveLogin(User.Identity.GetUserId(), new UserLoginInfo(loginProvider, providerKey));
            string msg = string.Empty;
            if (result.Succeeded)
            {
                var user = manager.FindById(User.Identity.GetUserId());
                // Signing in again reissues the cookie so it matches the account after the login
                // is gone.
                signInManager.SignIn(user, isPersistent: false, rememberBrowser: false);
                // Only a successful removal adds ?m=RemoveLoginSuccess; a failure redirects
                // without a message.
                msg = "?m=RemoveLoginSuccess";
            }
            Response.Redirect("~/Account/ManageLogins" + msg);
        }
    }
}
