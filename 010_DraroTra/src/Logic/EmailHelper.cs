/*
 * Builds account-related HTML emails, sends them through the user manager's email service and
 * records each send attempt in the usage log. The SendEmail_On* methods read the
 * SmtpServerAvailable app setting and fill a dictionary of placeholder values. They then pick a
 * body template: an .html file under DataDir/Properties/EmailTemplates when one exists, otherwise
 * a built-in default. The [Key] tokens are replaced with HTML-encoded values and the message goes
 * to SendMailRecordToEventLog. Only the two user-enabled notifications add an
 * EmailNotificationLogs row after a successful send, and HasUserBeenSentUserAccountActivationEmail
 * reads those rows back.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Models;

namespace DraroTra.Logic
{
    public static class EmailHelper
    {
        /// <summary>
        /// Returns true only when Send returned without throwing; on failure the exception text
        /// comes back through error. Both outcomes are logged under "SendEmail" with status "Ok" or
        /// "Failed". With logBody false the body is left out of the log entry, and every caller in
        /// this class passes false, so generated passwords and reset links in bodies do not reach
        /// the usage log.
        /// </summary>
        public static bool SendMailRecordToEventLog(ApplicationUserManager manager, IdentityMessage im, bool logBody, out string error)
        {
            bool result = false;
            error = null;
            try
            {
                manager.EmailService.Send(im);
                string details = null;
                if (logBody)
                {
                    details = string.Format("To:{0}, Subject:{1}, Body:{2}",
                        im.Destination, im.Subject, im.Body);
                }
                else
                {
                    details = string.Format("To:{0}, Subject:{1}",
                        im.Destination, im.Subject);
                }
                // Reached only after Send returns, so an "Ok" entry means the email service call
                // completed without an exception.
                UsageLogHelper.AddUsageLogEntry(
                    "SendEmail", "Ok", false, 5, null, details);
                result = true;
            }
            catch (Exception ex)
            {
                // The same exception text is returned to the caller and appended after the address
                // and subject in the failure log entry.
                string details = ExceptionUtility.WriteExceptionToString(ex);
                error = details;
                if (logBody)
                {
                    details = string.Format("To:{0}, Subject:{1}, Body:{2},{3}",
                        im.Destination, im.Subject, im.Body, details);
                }
                else
                {
                    details = string.Format("To:{0}, Subject:{1},{2}",
                        im.Destination, im.Subject, details);
                }
                UsageLogHelper.AddUsageLogEntry(
                    "SendEmail", "Failed", false, 5, null, details);
            }

            return result;
        }

        /// <summary>
        /// Sends a fixed test message naming the server and the requesting user. A null, empty or
        /// whitespace emailTo sends nothing and leaves error null.
        /// </summary>
        public static void SendEmail_Test(HttpRequest request, ApplicationUserManager manager,
            string emailFrom, string emailTo, out string error)
        {
            error = null;
            // Scheme, host and port plus the application's root virtual path, which ends in a
            // slash; for an application mounted at /tvp/ the result ends in /tvp/. The reset and
            // verify methods build the server URL the same way.
            string thisServerUrl = request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");
            if (!string.IsNullOrWhiteSpace(emailTo))
            {
                IdentityMessage im = new IdentityMessage
                {
                    Destination = emailTo,
                    Subject = string.Format("TVP server '{0}' email test", thisServerUrl),
                    Body = string.Format("<p>A TVP server '{0}' has sent you an email to test it's ability to send email.<p><p>The message was instigated by user '{1}'.</p>",
                        thisServerUrl, emailFrom)
                };
                SendMailRecordToEventLog(manager, im, false, out error);
            }
        }

        /// <summary>
        /// Notifies a newly enabled password-login user and, on a successful send, records a
        /// "UserAccount"/"UserEnabled" notification row so the activation-email check reports true
        /// afterwards. The plaintext password is offered to templates as [UserPassword]; the
        /// built-in default does not print it.
        /// </summary>
        public static void SendEmail_OnUserEnabled_PasswordLoginOnly(ApplicationDbContext context, ApplicationUserManager manager,
            string thisServerUrl, ApplicationUser user, string password)
        {
            // Send an email to the enabled user

            bool smtpAvail = false;
            bool sendEmailEnabled = true;

            // bool.TryParse leaves smtpAvail false when the setting is missing or not a boolean,
            // so nothing is sent unless the value parses as true (case-insensitive).
            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvail);
            if (smtpAvail && sendEmailEnabled)
            {
                Dictionary<string, string> parameterDict = new Dictionary<string, string>();
                parameterDict.Add("ServerUrl", thisServerUrl);
                parameterDict.Add("UserEmail", user.Email);
                parameterDict.Add("UserPassword", password);
                // Formatted with the "R" (RFC 1123) pattern.
                parameterDict.Add("RegistrationDate", user.CreatedOnUtc.ToString("R"));

                // When no profile row exists, the ContactName and CompanyName keys are never
                // added, so those tokens stay as literal [ContactName] and [CompanyName] text in
                // any template that uses them.
                UserProfile up = context.UserProfiles.Where(a => a.Id == user.Id).FirstOrDefault();
                if (up != null)
                {
                    parameterDict.Add("ContactName", up.ContactName);
                    parameterDict.Add("CompanyName", up.CompanyName);
                }

                string subject = string.Format("TVP server '{0}': User account enabled", thisServerUrl);
                string body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnUserEnabled_PasswordLoginOnly(), parameterDict);
                IdentityMessage im = new IdentityMessage
                {
                    Destination = user.Email,
                    Subject = subject,
                    Body = body
                };
                string err = null;
                // Only a successful send is recorded; a failed one leaves no row, so the user
                // still counts as not yet notified.
                if (EmailHelper.SendMailRecordToEventLog(manager, im, false, out err))
                {
                    // Category and name must match the strings queried by
                    // HasUserBeenSentUserAccountActivationEmail. The sent time is server local
                    // time from DateTime.Now.
                    RecordEmailNotificationLog(context, user.Email, user.Id, "UserAccount", "UserEnabled", null, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Same flow as the password-login variant, but with no password parameter and its own
        /// template name. It records the same category and name, so either variant satisfies the
        /// activation-email check.
        /// </summary>
        public static void SendEmail_OnUserEnabled_ExternalLoginOnly(ApplicationDbContext context, ApplicationUserManager manager,
            string thisServerUrl, ApplicationUser user)
        {
            // Send an email to the enabled user

            bool smtpAvail = false;
            bool sendEmailEnabled = true;

            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvail);
            if (smtpAvail && sendEmailEnabled)
            {
                Dictionary<string, string> parameterDict = new Dictionary<string, string>();
                parameterDict.Add("ServerUrl", thisServerUrl);
                parameterDict.Add("UserEmail", user.Email);
                parameterDict.Add("RegistrationDate", user.CreatedOnUtc.ToString("R"));

                UserProfile up = context.UserProfiles.Where(a => a.Id == user.Id).FirstOrDefault();
                if (up != null)
                {
                    parameterDict.Add("ContactName", up.ContactName);
                    parameterDict.Add("CompanyName", up.CompanyName);
                }

                string subject = string.Format("TVP server '{0}': User account enabled", thisServerUrl);
                string body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnUserEnabled_ExternalLoginOnly(), parameterDict);
                IdentityMessage im = new IdentityMessage
                {
                    Destination = user.Email,
                    Subject = subject,
                    Body = body
                };
                string err = null;
                if (EmailHelper.SendMailRecordToEventLog(manager, im, false, out err))
                {
                    RecordEmailNotificationLog(context, user.Email, user.Id, "UserAccount", "UserEnabled", null, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Sends two messages with the same subject and parameters: first to the address in the
        /// EmailToAdminAddress setting using the admin template, then to the new user. Neither
        /// result is checked, so the user's copy is still attempted when the admin copy fails, and
        /// no notification row is written.
        /// </summary>
        public static void SendEmail_OnUserRegistration(ApplicationDbContext context, ApplicationUserManager manager,
            string thisServerUrl, ApplicationUser user)
        {
            // Send an email to the admin and to the user

            bool smtpAvail = false;
            bool sendEmailEnabled = true;

            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvail);
            if (smtpAvail && sendEmailEnabled)
            {
                Dictionary<string, string> parameterDict = new Dictionary<string, string>();
                parameterDict.Add("ServerUrl", thisServerUrl);
                parameterDict.Add("UserEmail", user.Email);
                parameterDict.Add("RegistrationDate", user.CreatedOnUtc.ToString("R"));

                UserProfile up = context.UserProfiles.Where(a => a.Id == user.Id).FirstOrDefault();
                if (up != null)
                {
                    parameterDict.Add("ContactName", up.ContactName);
                    parameterDict.Add("CompanyName", up.CompanyName);
                }

                // The relative path is appended with no separator, so thisServerUrl needs a
                // trailing slash for these links to resolve.
                parameterDict.Add("ManagePasswordPageUrl", string.Format("{0}Account/ManagePassword", thisServerUrl));
                parameterDict.Add("ClientAppsPageUrl", string.Format("{0}ARWebServer/ClientApps", thisServerUrl));

                string body = null;

                string subject = string.Format("TVP server '{0}': User account registration", thisServerUrl);
                // Read on every call; a missing setting yields a null destination, which is handed
                // to the email service unchanged.
                string toEmail = ConfigurationManager.AppSettings["EmailToAdminAddress"];
                body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnUserRegistration_ToAdmin(), parameterDict);
                IdentityMessage im = new IdentityMessage
                {
                    Destination = toEmail,
                    Subject = subject,
                    Body = body
                };
                string err = null;
                EmailHelper.SendMailRecordToEventLog(manager, im, false, out err);

                // body is overwritten with the user-facing template while the same dictionary is
                // reused, so both messages carry identical values.
                body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnUserRegistration(), parameterDict);
                IdentityMessage im2 = new IdentityMessage
                {
                    Destination = user.Email,
                    Subject = subject,
                    Body = body
                };
                err = null;
                EmailHelper.SendMailRecordToEventLog(manager, im2, false, out err);
            }
        }

        /// <summary>
        /// Emails an admin-created user their address and initial password. The built-in template
        /// prints [UserPassword] and links to the manage-password page. Nothing is written to the
        /// notification log.
        /// </summary>
        public static void SendEmail_OnUserRegistrationByAdmin(ApplicationDbContext context, ApplicationUserManager manager,
            string thisServerUrl, ApplicationUser user, string password)
        {
            // Send an email to the registered user

            bool smtpAvail = false;
            bool sendEmailEnabled = true;

            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvail);
            if (smtpAvail && sendEmailEnabled)
            {
                Dictionary<string, string> parameterDict = new Dictionary<string, string>();
                parameterDict.Add("ServerUrl", thisServerUrl);
                parameterDict.Add("UserEmail", user.Email);
                parameterDict.Add("UserPassword", password);
                parameterDict.Add("RegistrationDate", user.CreatedOnUtc.ToString("R"));

                UserProfile up = context.UserProfiles.Where(a => a.Id == user.Id).FirstOrDefault();
                if (up != null)
                {
                    parameterDict.Add("ContactName", up.ContactName);
                    parameterDict.Add("CompanyName", up.CompanyName);
                }

                parameterDict.Add("ManagePasswordPageUrl", string.Format("{0}Account/ManagePassword", thisServerUrl));
                parameterDict.Add("ClientAppsPageUrl", string.Format("{0}ARWebServer/ClientApps", thisServerUrl));

                string subject = string.Format("TVP server '{0}': User account registration", thisServerUrl);
                string body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnUserRegistrationByAdmin(), parameterDict);
                IdentityMessage im = new IdentityMessage
                {
                    Destination = user.Email,
                    Subject = subject,
                    Body = body
                };
                string err = null;
                EmailHelper.SendMailRecordToEventLog(manager, im, false, out err);
            }
        }

        /// <summary>
        /// Tells the user that an admin changed their password, listing the new password and the
        /// PasswordExpired flag. Unlike the registration and enabled notifications, it loads no
        /// profile and adds no RegistrationDate.
        /// </summary>
        public static void SendEmail_OnPasswordChangeByAdmin(ApplicationDbContext context, ApplicationUserManager manager,
            string thisServerUrl, ApplicationUser user, string password)
        {
            // Send an email to the user whose password was changed

            bool smtpAvail = false;
            bool sendEmailEnabled = true;

            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvail);
            if (smtpAvail && sendEmailEnabled)
            {
                Dictionary<string, string> parameterDict = new Dictionary<string, string>();
                parameterDict.Add("ServerUrl", thisServerUrl);
                parameterDict.Add("UserEmail", user.Email);
                parameterDict.Add("UserPassword", password);
                parameterDict.Add("PasswordExpired", user.PasswordExpired.ToString());

                parameterDict.Add("ManagePasswordPageUrl", string.Format("{0}Account/ManagePassword", thisServerUrl));

                string subject = string.Format("TVP server '{0}': Password updated by Admin", thisServerUrl);
                string body = EmailHelper.GenerateEmailBodyFromTemplate(GetEmailTemplate_OnPasswordChangeByAdmin(), parameterDict);
                IdentityMessage im = new IdentityMessage
                {
                    Destination = user.Email,
                    Subject = subject,
                    Body = body
                };
                string err = null;
                EmailHelper.SendMailRecordToEventLog(manager, im, false, out err);
            }
        }

        /// <summary>
        /// Each entry matches the file base name that one of the GetEmailTemplate_* methods passes
        /// to ReadEmailTemplateFromDataDir, so saving under one of these names overrides that
        /// template.
        /// </summary>
        public static string[] GetValidEmailTemplateNames()
        {
            return new string[]
            {
                "OnUserEnabled_PasswordLoginOnly",
                "OnUserEnabled_ExternalLoginOnly",
                "OnUserRegistration",
                "OnUserRegistration_ToAdmin",
                "OnUserRegistrationByAdmin",
            };
        }

        /// <summary>
        /// Generates a password-reset token, turns it into a callback URL through IdentityHelper
        /// and emails it, with the body built inline rather than from a template file. The outcome
        /// goes only to the usage log; the caller is not told whether sending failed.
        /// </summary>
        public static void SendEmail_ResetPassword(HttpRequest request, ApplicationUserManager manager, ApplicationUser user)
        {
            string callbackUrl = IdentityHelper.GetResetPasswordRedirectUrl(
                manager.GeneratePasswordResetToken(user.Id), request);

            string thisServerUrl = request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

            IdentityMessage im = new IdentityMessage()
            {
                Destination = user.Email,
                Subject = string.Format("TVP server '{0}': Reset Password", thisServerUrl),
                Body = "<p>Dear " + HttpUtility.HtmlEncode(user.UserName) + "</p>" +
                        "<p>Please reset your password by clicking <a href=\"" + callbackUrl + "\">here</a>.</p>" +
                        "<p>Alternatively copy the following link directly into your browser:" +
                        "<br/>" +
                        callbackUrl + "</p>" +
                        "<p>Please note that the link is only valid for the latest reset email.</p>" +
                        "<p>Regards" +
                        "<br/>" +
                        "Torvovex</p>"
            };

            string error = null;
            EmailHelper.SendMailRecordToEventLog(manager, im, false, out error);
        }

        /// <summary>
        /// Same pattern as the reset email, but the link carries an email-confirmation token, and
        /// the URL is built from the token, the user id and the request URL.
        /// </summary>
        public static void SendEmail_VerifyEmail(HttpRequest request, ApplicationUserManager manager, ApplicationUser user)
        {
            string callbackUrl = IdentityHelper.GetUserConfirmationRedirectUrl(
                manager.GenerateEmailConfirmationToken(user.Id), user.Id, request.Url);

            string thisServerUrl = request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~");

            IdentityMessage im = new IdentityMessage()
            {
                Destination = user.Email,
                Subject = string.Format("TVP server '{0}': Confirm your Email Address", thisServerUrl),
                Body = "<p>Dear " + HttpUtility.HtmlEncode(user.UserName) + "</p>" +
                        "<p>Please confirm your email address by clicking <a href=\"" + callbackUrl + "\">here</a>.</p>" +
                        "<p>Alternatively copy the following link directly into your browser:" +
                        "<br/>" +
                        callbackUrl + "</p>" +
                        "<p>Please note that the link is only valid for the latest validation email.</p>" +
                        "<p>Regards" +
                        "<br/>" +
                        "Torvovex</p>"
            };

            string error = null;
            EmailHelper.SendMailRecordToEventLog(manager, im, false, out error);
        }

        /// <summary>
        /// True when any EmailNotificationLogs row for this user has category "UserAccount" and
        /// name "UserEnabled", the pair written only after a successful user-enabled send. Any()
        /// lets the query stop at the first match instead of loading rows.
        /// </summary>
        public static bool HasUserBeenSentUserAccountActivationEmail(ApplicationDbContext context, string userId)
        {
            return context.EmailNotificationLogs.Where(a =>
                    a.ToUserId == userId &&
                    a.Category == "UserAccount" &&
                    a.Name == "UserEnabled").Any();
        }

        /// <summary>
        /// Adds one row and calls SaveChanges at once, which also commits any other pending changes
        /// tracked by the same context.
        /// </summary>
        private static void RecordEmailNotificationLog(ApplicationDbContext context, string toEmail,
            string toUserId,
            string category, string name, string data, DateTime sentDateTime)
        {
            EmailNotificationLog enl = new EmailNotificationLog()
            {
                ToEmailAddress = toEmail,
                ToUserId = toUserId,
                SuppliedData = data,
                Category = category,
                Name = name,
                SentDateTime = sentDateTime
            };

            context.EmailNotificationLogs.Add(enl);
            context.SaveChanges();
        }

        /// <summary>
        /// Returns the file override when one exists, otherwise the built-in default. Any exception
        /// while reading, such as a missing DataDir setting or an IO error, is swallowed so the
        /// default is used. A file that is empty or only whitespace trims to an empty string, not
        /// null, so it replaces the default with an empty body. The other GetEmailTemplate_*
        /// methods follow the same pattern with their own names.
        /// </summary>
        public static string GetEmailTemplate_OnUserEnabled_PasswordLoginOnly()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnUserEnabled_PasswordLoginOnly");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnUserEnabled_PasswordLoginOnly();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        /// <summary>
        /// The default used here is shared with the password-login template.
        /// </summary>
        public static string GetEmailTemplate_OnUserEnabled_ExternalLoginOnly()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnUserEnabled_ExternalLoginOnly");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnUserEnabled_ExternalLoginOnly();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        public static string GetEmailTemplate_OnUserRegistration()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnUserRegistration");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnUserRegistration();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        public static string GetEmailTemplate_OnUserRegistration_ToAdmin()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnUserRegistration_ToAdmin");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnUserRegistration_ToAdmin();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        public static string GetEmailTemplate_OnUserRegistrationByAdmin()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnUserRegistrationByAdmin");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnUserRegistrationByAdmin();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        public static string GetEmailTemplate_OnPasswordChangeByAdmin()
        {
            string emailBodyTemplate = null;
            try
            {
                emailBodyTemplate = ReadEmailTemplateFromDataDir("OnPasswordChangeByAdmin");
            }
            catch
            {
            }

            string defaultEmailBodyTemplate = EmailHelper.DefaultEmailTemplate_OnPasswordChangeByAdmin();

            return emailBodyTemplate ?? defaultEmailBodyTemplate;
        }

        /// <summary>
        /// Replaces each [Key] token with the HTML-encoded value for that key, one regex pass per
        /// dictionary entry over the running result. A null template returns null, and a null or
        /// empty dictionary returns the template unchanged. Tokens with no matching key stay in the
        /// output as literal text. Example: "&lt;td&gt;[CompanyName]&lt;/td&gt;" with CompanyName
        /// "A &amp; B" becomes "&lt;td&gt;A &amp;amp; B&lt;/td&gt;".
        /// </summary>
        public static string GenerateEmailBodyFromTemplate(string bodyTemplate, Dictionary<string, string> parameterDict)
        {
            if (bodyTemplate == null)
            {
                return null;  // (sanity guard)
            }

            if (parameterDict == null || parameterDict.Keys.Count == 0)
            {
                return bodyTemplate;
            }

            string result = bodyTemplate;
            foreach (string key in parameterDict.Keys)
            {
                string val = parameterDict[key];
                // Null and empty values both become an empty string, so their tokens are removed
                // from the output.
                if (string.IsNullOrEmpty(val))
                {
                    val = "";
                }
                // The token keeps its literal form; for example, a CompanyName of "X [UK]" leaves
                // [CompanyName] in the body. Each pass works on already-substituted text, so an
                // inserted "[ServerUrl]" would otherwise be matched by a later key's pass.
                if (val != null && (val.Contains('[') || val.Contains(']')))
                {
                    continue;  // unable to support replacing token when value
                               // has a square bracket
                }
                // The key goes into the pattern unescaped and matching is case-sensitive, so
                // [userEmail] is not replaced by the UserEmail entry. Keys must not contain regex
                // metacharacters; every key added in this class is a plain word.
                Regex regex = new Regex(@"\[" + key + @"\]");
                string replacement = HttpUtility.HtmlEncode(val ?? "");
                // A MatchEvaluator is used instead of a replacement string so that $ characters in
                // a value are inserted literally rather than read as group substitutions.
                result = regex.Replace(result, match => replacement);
            }

            return result;
        }

        /// <summary>
        /// Uses only the ServerUrl, UserEmail and RegistrationDate tokens, so it renders fully even
        /// when no profile exists.
        /// </summary>
        private static string DefaultEmailTemplate_OnUserEnabled_PasswordLoginOnly()
        {
            return "<p>A TVP server '[ServerUrl]' has sent you an email to inform you that your account has been enabled.</p>\r\n" +
"<table>\r\n" +
"  <tr><td><b>Email</b></td><td>[UserEmail]</td></tr>\r\n" +
"  <tr><td><b>Registration Date</b></td><td>[RegistrationDate]</td></tr>\r\n" +
"</table>\r\n" +
"<p>You are now able to login and use the server.</p>";
        }

        /// <summary>
        /// External-login users get the same default text as password-login users.
        /// </summary>
        private static string DefaultEmailTemplate_OnUserEnabled_ExternalLoginOnly()
        {
            return EmailHelper.DefaultEmailTemplate_OnUserEnabled_PasswordLoginOnly();
        }

        private static string DefaultEmailTemplate_OnUserRegistration()
        {
            return "<p>A TVP server '[ServerUrl]' has sent you an email to inform you of your new user registration.</p>\r\n" +
"<table>\r\n" +
"  <tr><td><b>Contact Name</b></td><td>[ContactName]</td></tr>\r\n" +
"  <tr><td><b>Company Name</b></td><td>[CompanyName]</td></tr>\r\n" +
"  <tr><td><b>Email</b></td><td>[UserEmail]</td></tr>\r\n" +
"  <tr><td><b>Registration Date</b></td><td>[RegistrationDate]</td></tr>\r\n" +
"</table>\r\n" +
"<p>Once an admin has enabled your account you will be able to login and use the server.</p>";
        }

        private static string DefaultEmailTemplate_OnUserRegistration_ToAdmin()
        {
            return "<p>A TVP server '[ServerUrl]' has sent you an email to inform you of a new user registration.</p>\r\n" +
"<table>\r\n" +
"  <tr><td><b>Contact Name</b></td><td>[ContactName]</td></tr>\r\n" +
"  <tr><td><b>Company Name</b></td><td>[CompanyName]</td></tr>\r\n" +
"  <tr><td><b>Email</b></td><td>[UserEmail]</td></tr>\r\n" +
"  <tr><td><b>Registration Date</b></td><td>[RegistrationDate]</td></tr>\r\n" +
"</table>\r\n" +
"<p>Please login to the server to enable the new user's account (<a href='[ManageUsersPageUrl]'> manage users page</a>).</p>";
        }

        private static string DefaultEmailTemplate_OnUserRegistrationByAdmin()
        {
            return "<p>A TVP server '[ServerUrl]' has sent you an email to inform you that a new user registration has been made on your behalf by an admin.</p>\r\n" +
"<table>\r\n" +
"  <tr><td><b>Contact Name</b></td><td>[ContactName]</td></tr>\r\n" +
"  <tr><td><b>Company Name</b></td><td>[CompanyName]</td></tr>\r\n" +
"  <tr><td><b>Email</b></td><td>[UserEmail]</td></tr>\r\n" +
"  <tr><td><b>Password</b></td><td>[UserPassword]</td></tr>\r\n" +
"  <tr><td><b>Registration Date</b></td><td>[RegistrationDate]</td></tr>\r\n" +
"</table>\r\n" +
"<p>Your account is enabled so you are able to login and use the server.</p>\r\n" +
"<p>You can change your password by clicking <a href='[ManagePasswordPageUrl]'>here</a> or by logging on to the TVP Server and selecting your account in the upper right corner.</p>";
        }

        /// <summary>
        /// The "Change on first sign in" cell shows the string form of PasswordExpired.
        /// </summary>
        private static string DefaultEmailTemplate_OnPasswordChangeByAdmin()
        {
            return "<p>A TVP server '[ServerUrl]' has sent you an email to inform you that your password has been changed by an admin.</p>\r\n" +
"<table>\r\n" +
"  <tr><td><b>Email</b></td><td>[UserEmail]</td></tr>\r\n" +
"  <tr><td><b>Password</b></td><td>[UserPassword]</td></tr>\r\n" +
"  <tr><td><b>Change on first sign in</b></td><td>[PasswordExpired]</td></tr>\r\n" +
"</table>\r\n" +
"<p>You can change your password by clicking <a href='[ManagePasswordPageUrl]'>here</a> or by logging on to the TVP Server and selecting your account in the upper right corner.</p>";
        }

        /// <summary>
        /// Reads the trimmed text of DataDir/Properties/EmailTemplates/&lt;name&gt;.html, or
        /// returns null when that file does not exist. It creates the directory if absent, so even
        /// a read has that side effect. A missing DataDir setting makes Path.Combine throw, which
        /// the GetEmailTemplate_* callers catch.
        /// </summary>
        private static string ReadEmailTemplateFromDataDir(string name)
        {
            string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Properties", "EmailTemplates");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            string filePath = Path.Combine(dataDir, name + ".html");
            if (File.Exists(filePath))
            {
                // FileShare.Read lets other readers open the file at the same time but refuses
                // writers until this read finishes.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        return sr.ReadToEnd().Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes bodyHtml to &lt;type&gt;.html in the directory the reader uses, creating the
        /// directory first; FileMode.Create overwrites any existing file. Templates are read from
        /// disk on every send, so the next matching GetEmailTemplate_* call picks the change up.
        /// Exceptions are not caught here, unlike on the read side.
        /// </summary>
        public static void SaveEmailTemplateToDataDir(string type, string bodyHtml)
        {
            string dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Properties", "EmailTemplates");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            using (FileStream fs = new FileStream(
                    Path.Combine(dataDir, type + ".html"),
                    FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // Disposing the writer at the end of the using block flushes the buffered text
                // into the file before the stream closes.
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(bodyHtml);
                    return;
                }
            }
        }
    }
}
