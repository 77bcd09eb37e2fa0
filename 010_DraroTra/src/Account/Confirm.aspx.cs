/*
 * Confirms a user's email address from the code and user id carried in the request. On success it
 * shows the success panel, logs the confirmation, converts the user's 'EmailConfPending' licences
 * to trial ones and, if any were converted, sends the trial-start email. An unknown user or a
 * rejected code is logged. Both of those, like a missing parameter, end with the error panel
 * shown.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.UI;
using System.Web.Configuration;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Logic;

namespace DraroTra.Account
{
    public partial class Confirm : System.Web.UI.Page
    {
        public string urlPrefix;

        protected string StatusMessage
        {
            get;
            private set;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            var code = IdentityHelper.GetCodeFromRequest(Request);
            var userId = IdentityHelper.GetUserIdFromRequest(Request);
            // Without both values nothing is looked up or logged, and control drops to the error
            // panel.
            if (code != null && userId != null)
            {
                var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
                var user = manager.FindById(userId);

                if (user != null)
                {
                    var result = manager.ConfirmEmail(userId, code);
                    if (result.Succeeded)
                    {
                        successPanel.Visible = true;
                        string email = "";
                        if (user != null)
                        {
                            email = user.Email;
                        }

                        string details = string.Format("Email={0}", email);
                        UsageLogHelper.AddUsageLogEntry("EmailVerification", "EmailConfirmed", false, 4, null, details);

                        // num counts the converted licences; with 0 the TrialBegin entry is still
                        // logged as 'Converted 0 ...' but no email is sent.
                        int num = LicensingHelper.ConvertEmailConfPendingLicencesToTrialLicences(email);
                        string description = string.Format("Converted {0} 'EmailConfPending' Licence to 'Trial' for customer={1}", num, email);
                        UsageLogHelper.AddUsageLogEntry("Licence","TrialBegin", false, 4, null, description);
                        if (num > 0)
                        {
                            LicensingHelper.SendTrialLicenceStartEmailToUser(manager, user, user.UserName, user.Email, Request.Url);
                            string details2 = string.Format("Email={0}", email);
                            UsageLogHelper.AddUsageLogEntry("Email", "SendTrialBeginEmail", false, 4, null, details2);
                        }
                        // Returning here skips the lines at the end that hide the success panel
                        // and show the error panel.
                        return;
                    }
                    else {
                        // Joins the identity errors into one line for the log entry.
                        string errors = "Errors: " + string.Join(", ", result.Errors);
                        string description = string.Format("Invalid confirmation code provided for userId = {0}. {1}", userId, errors);
                        UsageLogHelper.AddUsageLogEntry("EmailVerification", "EmailConfirmFail", false, 4, null, description);
                    }
                }
                else
                {
                    string description = string.Format("UserId = {0} not recognised.", userId);
                    UsageLogHelper.AddUsageLogEntry("EmailVerification", "EmailConfirmFail", false, 4, null, description);
                }
            }
            // Reached on every failure path: missing parameters, an unknown user id or a failed
            // confirmation.
            successPanel.Visible = false;
            errorPanel.Visible = true;
        }
    }
}
