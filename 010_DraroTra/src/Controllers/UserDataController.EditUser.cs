/*
 * Handles an admin POST that edits one user account in a single pass over a submitted form or JSON
 * body. It first rejects non-admins and empty bodies, then reads every field. Next it checks that
 * the target user exists, and validates the password and the external user id before anything is
 * written, so a bad request returns 400 and changes nothing. After that it syncs roles, resets the
 * password and trims password history, sends account emails, and stores each flag and integration
 * setting with its own SaveChanges. Every change is recorded as a line that goes into both the
 * usage log and the response body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Results;
using System.Web.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Web API controller for manipulating user records.
    /// </summary>
    public partial class UserDataController : ApiController
    {
        /// <summary>
        /// Edits a user.
        /// </summary>
        /// <param name="request">
        /// The request object.
        /// </param>
        /// <returns>
        /// 200 with message.
        /// 500 with message if exception happened.
        /// 
        /// Some complexity here - a user has many roles. To edit the list of roles, we need to:
        /// - add to role if the user doesn't already have it and the add is not null
        /// - remove from role if the user does have it and the add is not null
        /// - do nothing if the user's current roles contains what's in the delta
        ///   - if the role is null we do nothing (to avoid massive deletions)
        /// </returns>
        /// <remarks>
        /// August 30 2021
        /// Resisting the urge to break up this webAPI into a bunch of different webAPIs.
        ///
        /// Currently the approach used takes in a form that has all possible fields required to edit a user. In retrospect this isn't the best way to do it and
        /// we should fall back to REST standards, but since... well it works for now I will leave this as is, but in the future, we can consider re-architecting it.
        /// </remarks>
        [HttpPost]
        [Route("EditUser")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditUser(HttpRequestMessage request)
        {
            //Make sure the user is an admin.
            HttpResponseMessage result = null;

            StringBuilder errorBuilder = new StringBuilder();

            // Both guard helpers return a ready-made response when the check fails and null when
            // it passes. So a non-null result is returned at once, before the body is read.
            result = WebApiHelper.RedirectUnlessInRole(User, "Admin");

            if (result != null)
            {
                return result;
            }

            result = WebApiHelper.RedirectNullContent(request);

            if (result != null)
            {
                return result;
            }

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A missing Content-Type header or media type becomes an empty string. This lets the
            // JSON check below compare strings without a null test.
            string mediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection parsedContent = null;

            // Form-encoded bodies are tried first. JSON is accepted only when the media type is
            // exactly application/json. Any other type leaves parsedContent null.
            if (request.Content.IsFormData())
            {
                parsedContent = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                parsedContent = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            bool validationSuccessful = true;

            // Parse out arguments.
            string id = WebApiHelper.GetValuesFromNvc(parsedContent, "UserId").FirstOrDefault();
            // Only the first value of each field is used. Repeated keys after the first are
            // ignored, except for Roles, which keeps every value.
            string requestName = WebApiHelper.GetValuesFromNvc(parsedContent, "ContactName").FirstOrDefault();
            string requestCompany = WebApiHelper.GetValuesFromNvc(parsedContent, "CompanyName").FirstOrDefault();
            string country = WebApiHelper.GetValuesFromNvc(parsedContent, "Country").FirstOrDefault();

            string requestEnabled = WebApiHelper.GetValuesFromNvc(parsedContent, "Enabled").FirstOrDefault();
            bool enabled = false;
            // Each checkbox-style flag goes through the same steps. bool.TryParse accepts
            // "true"/"false" in any case. Otherwise "on", the value an HTML checkbox posts, counts
            // as true. A missing field or any other text gives false.
            if (!bool.TryParse(requestEnabled, out enabled) && !string.IsNullOrEmpty(requestEnabled))
            {
                enabled = requestEnabled.ToLower() == "on";
            }

            string requestConfirmEmailValue = WebApiHelper.GetValuesFromNvc(parsedContent, "EmailConfirmed").FirstOrDefault();
            bool requestConfirmEmail = false;
            if (!bool.TryParse(requestConfirmEmailValue, out requestConfirmEmail) && !string.IsNullOrEmpty(requestConfirmEmailValue))
            {
                requestConfirmEmail = requestConfirmEmailValue.ToLower() == "on";
            }

            //A string.Empty value is interpreted as "Remove all roles from this user".
            string[] requestRoles = WebApiHelper.GetValuesFromNvc(parsedContent, "Roles");

            string requestPasswordExpired = WebApiHelper.GetValuesFromNvc(parsedContent, "PasswordExpired").FirstOrDefault();
            bool passwordExpired = false;
            if (!bool.TryParse(requestPasswordExpired, out passwordExpired) && !string.IsNullOrEmpty(requestPasswordExpired))
            {
                passwordExpired = requestPasswordExpired.ToLower() == "on";
            }

            string requestClearPasswordHistory = WebApiHelper.GetValuesFromNvc(parsedContent, "ClearPasswordHistory").FirstOrDefault();
            bool clearPasswordHistory = false;
            if (!bool.TryParse(requestClearPasswordHistory, out clearPasswordHistory) && !string.IsNullOrEmpty(requestClearPasswordHistory))
            {
                clearPasswordHistory = requestClearPasswordHistory.ToLower() == "on";
            }

            string requestSetPassword = WebApiHelper.GetValuesFromNvc(parsedContent, "SetPassword").FirstOrDefault();
            bool setPassword = false;
            if (!bool.TryParse(requestSetPassword, out setPassword) && !string.IsNullOrEmpty(requestSetPassword))
            {
                setPassword = requestSetPassword.ToLower() == "on";
            }

            string password = WebApiHelper.GetValuesFromNvc(parsedContent, "Password").FirstOrDefault();
            string confirmPassword = WebApiHelper.GetValuesFromNvc(parsedContent, "ConfirmPassword").FirstOrDefault();
            string requestGenerateRandomPassword = WebApiHelper.GetValuesFromNvc(parsedContent, "GenerateRandomPassword").FirstOrDefault();
            bool generateRandomPassword = false;
            if (!bool.TryParse(requestGenerateRandomPassword, out generateRandomPassword) && !string.IsNullOrEmpty(requestGenerateRandomPassword))
            {
                generateRandomPassword = requestGenerateRandomPassword.ToLower() == "on";
            }

            string requestLockoutEnabled = WebApiHelper.GetValuesFromNvc(parsedContent, "LockoutEnabled").FirstOrDefault();
            // bool.TryParse always writes its out value, and writes false on failure. So this
            // initial true is overwritten, and a missing LockoutEnabled field ends up false like
            // the other flags.
            bool lockoutEnabled = true;
            if (!bool.TryParse(requestLockoutEnabled, out lockoutEnabled) && !string.IsNullOrEmpty(requestLockoutEnabled))
            {
                lockoutEnabled = requestLockoutEnabled.ToLower() == "on";
            }

            string requestClearLockoutCooldown = WebApiHelper.GetValuesFromNvc(parsedContent, "ClearLockoutCooldown").FirstOrDefault();
            bool clearLockoutCooldown = false;
            if (!bool.TryParse(requestClearLockoutCooldown, out clearLockoutCooldown) && !string.IsNullOrEmpty(requestClearLockoutCooldown))
            {
                clearLockoutCooldown = requestClearLockoutCooldown.ToLower() == "on";
            }

            string requestTcAccess = WebApiHelper.GetValuesFromNvc(parsedContent, "TcAccess").FirstOrDefault();
            bool tcAccess = false;
            if (!bool.TryParse(requestTcAccess, out tcAccess) && !string.IsNullOrEmpty(requestTcAccess))
            {
                tcAccess = requestTcAccess.ToLower() == "on";
            }

            // Blank and whitespace-only TcUserId values are skipped. tcuid is therefore either a
            // non-blank string or null, and later steps treat null as a request to remove the
            // stored id.
            string tcuid = WebApiHelper.GetValuesFromNvc(parsedContent, "TcUserId").Where(a => !string.IsNullOrWhiteSpace(a)).FirstOrDefault();

            //Work around an apparent bug that can happen with Guid.Parse. See https://stackoverflow.com/questions/23020415/guid-parsestring-throws-an-exception
            for (int i = 0; i < requestRoles.Length; i++)
            {
                Guid roleGuid;

                // Each role value is normalised to the canonical lowercase hyphenated Guid string
                // so it can be compared with stored role ids. Values that are not Guids, including
                // an empty string, become null and will match no role.
                if (Guid.TryParse(requestRoles[i], out roleGuid))
                {
                    requestRoles[i] = roleGuid.ToString();
                }
                else { requestRoles[i] = null; }
            }

            Guid idGuid;

            // The user id is normalised the same way. A malformed id becomes null, and the lookup
            // below then reports it as not found.
            if (Guid.TryParse(id, out idGuid))
            {
                id = idGuid.ToString();
            }
            else { id = null; }

            // The Identity user manager comes from the OWIN request context. It is used for role
            // membership, password reset tokens, password validation and login lookups.
            ApplicationUserManager userManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

            string email = null;

            //Get the email for logging. Also validate that the user exists.
            using (ApplicationDbContext db = new ApplicationDbContext())
            {
                // This short-lived context only confirms the user exists and captures the email
                // for the final log message. Later steps open fresh contexts.
                ApplicationUser user = db.Users.Where(a => a.Id == id).FirstOrDefault();

                if (user == null)
                {
                    string msg = $"User with id \"{id}\" not found";
                    // A failed lookup is logged as EditFail under the acting admin's id, and the
                    // request returns 404 with a fixed message.
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "EditFail", true, 2, User.Identity.GetUserId(), msg);
                    result = new HttpResponseMessage(HttpStatusCode.NotFound);
                    result.Content = new StringContent("User not found", Encoding.UTF8);
                    return result;
                }

                email = user.Email;
            }

            // Make sure the password and confirm are valid, and are whitespace nonempty. This is already validated on the client side.
            // If the password isn't OK, return an error, since we don't want to change things piecemeal (i.e. maybe adding/removing roles is OK,
            // but the password isn't.)
            if (setPassword)
            {
                // For a supplied password, both fields are checked. Each failure adds its own
                // line, so a blank and a mismatched pair can report two errors together.
                if (!generateRandomPassword)
                {
                    if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(confirmPassword)) //Don't compare, or use IsNullOrEmpty - the client could send us whitespace which would fail a concat comparison (e.g. " " == " " would fail)
                    {
                        validationSuccessful = false;
                        errorBuilder.AppendLine("Password and Confirm Password must be provided and non whitespace.");
                    }
                    if (password != confirmPassword)
                    {
                        validationSuccessful = false;
                        errorBuilder.AppendLine("Password and Confirm Password must match.");
                    }
                }
                else
                {
                    //The password validator can be made to do meaningless validation, so we copy the ApplicationUserManager code, ignore validation failure, and then seperately validate it ourselves 

                    RNGCryptoServiceProvider randGen = new RNGCryptoServiceProvider();

                    // The cast requires the manager's validator to be an Identity
                    // PasswordValidator. Its settings drive both the generated length and the
                    // required character classes.
                    PasswordValidator passwordValidator = (PasswordValidator)userManager.PasswordValidator;

                    // Example: RequiredLength 8 gives a 12-character password, and RequiredLength
                    // 16 gives 16.
                    int length = Math.Max(passwordValidator.RequiredLength, 12); //We don't want to do different things to determine how complex a password will be at creation. Just do a minimum of 12 characters no matter what.

                    byte[] bytes = new byte[4];

                    randGen.GetNonZeroBytes(bytes);

                    // Four random non-zero bytes are read as an int and made non-negative. This
                    // gives the random value that picks how many symbol characters to use.
                    int num = Math.Abs(BitConverter.ToInt32(bytes, 0));

                    // Example: RequiredLength 8 gives ceil(0.8) = 1, so num % 2 picks 0 or 1
                    // symbols. If the validator requires a non-letter-or-digit, the count is
                    // raised to at least 1.
                    int numberOfNonAlphanumericCharacters = Convert.ToInt32(Math.Ceiling(((decimal)passwordValidator.RequiredLength / 10)));
                    numberOfNonAlphanumericCharacters = num % (numberOfNonAlphanumericCharacters + 1);
                    numberOfNonAlphanumericCharacters = Math.Max(passwordValidator.RequireNonLetterOrDigit ? 1 : 0, numberOfNonAlphanumericCharacters);

                    // Membership.GeneratePassword does not guarantee a digit or mixed case. The
                    // checks below append one random character for each class the validator
                    // requires but the generated text lacks.
                    string password2 = Membership.GeneratePassword(length, numberOfNonAlphanumericCharacters);

                    Regex hasNumber = new Regex(@"\d+");
                    Regex hasLowercase = new Regex(@"[a-z]+");
                    Regex hasUppercase = new Regex(@"[A-Z]+");

                    if (passwordValidator.RequireDigit && !hasNumber.IsMatch(password2))
                    {
                        randGen.GetBytes(bytes);
                        // The appended digit is a random value mod 10, so it is always 0–9.
                        int num2 = Math.Abs(BitConverter.ToInt32(bytes, 0)) % 10;
                        password2 += num2;
                    }

                    if (passwordValidator.RequireLowercase && !hasLowercase.IsMatch(password2))
                    {
                        const string characters = "abcdefghijklmnopqrstuvwxyz";
                        randGen.GetBytes(bytes);
                        int num3 = Math.Abs(BitConverter.ToInt32(bytes, 0)) % characters.Length;
                        password2 += characters[num3];
                    }
                    if (passwordValidator.RequireUppercase && !hasUppercase.IsMatch(password2))
                    {
                        const string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                        randGen.GetBytes(bytes);
                        int num4 = Math.Abs(BitConverter.ToInt32(bytes, 0)) % characters.Length;
                        password2 += characters[num4];
                    }

                    // The generated value replaces whatever Password field was posted. It is then
                    // validated and reset the same way as a typed password.
                    password = password2;
                }

                // The async validator is waited on synchronously. The same check therefore covers
                // both typed and generated passwords, and every reported error is listed under one
                // heading.
                var validateTask = ((PasswordValidator)userManager.PasswordValidator).ValidateAsync(password);
                validateTask.Wait();
                IdentityResult passwordValidationResult = validateTask.Result;
                if (!passwordValidationResult.Succeeded)
                {
                    validationSuccessful = false;
                    errorBuilder.AppendLine("Password does not meet complexity requirements:");

                    foreach (string e in passwordValidationResult.Errors)
                    {
                        errorBuilder.AppendLine($"  {e}");
                    }
                }
            }

            // The external id is checked against a pattern only when the integration is available
            // and a non-blank id was sent. Removing an id (tcuid null) is never validated.
            if (Global.TeamcenterApiAvailable && tcuid != null)
            {
                Regex cdsidValidRegex = null;

                // An absent or blank app setting turns pattern validation off. Any non-blank value
                // is compiled as a regex, and IsMatch succeeds if the pattern matches anywhere in
                // the id.
                string cdsidValidationRegexStr = ConfigurationManager.AppSettings["Ford_CdsidValidationRegex"];
                if(!String.IsNullOrWhiteSpace(cdsidValidationRegexStr))
                {
                    cdsidValidRegex = new Regex(cdsidValidationRegexStr);
                }

                if(cdsidValidRegex != null)
                {
                    // CDSID regex validation is turned on
                    if (!cdsidValidRegex.IsMatch(tcuid))
                    {
                        validationSuccessful = false;

                        string err = $"CDSID '{tcuid}' doesn't meet validation regex \\{cdsidValidationRegexStr}\\.";
                        errorBuilder.AppendLine(err);
                    }
                }
            }

            // All validation errors collected so far return together as a 400 with plain-text
            // lines. Nothing has been written to the database at this point.
            if (!validationSuccessful)
            {
                result = new HttpResponseMessage(HttpStatusCode.BadRequest);
                result.Content = new StringContent(errorBuilder.ToString());
                return result;
            }
            else
            {
                // modifiedFields collects one human-readable line for each change. These lines go
                // into both the usage log and the response body.
                List<string> modifiedFields = new List<string>();

                List<IdentityRole> newMemberRoles = new List<IdentityRole>();
                List<IdentityRole> allDbRoles = new List<IdentityRole>();

                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    //Check that the roles exist in our database. Don't want people sending us bogus roles.
                    if (!string.IsNullOrEmpty(country) || !string.IsNullOrWhiteSpace(requestCompany))
                    {
                        UserProfile user = db.UserProfiles.Where(a => a.Id.Equals(id)).FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(country))
                        {
                            user.CountryCode = country;
                        }
                        else { user.CountryCode = null; }

                        if (!string.IsNullOrWhiteSpace(requestName))
                        {
                            user.ContactName = requestName;
                        }
                        else { user.ContactName = null; }

                        if (!string.IsNullOrWhiteSpace(requestCompany))
                        {
                            user.CompanyName = requestCompany;
                        }
                        else { user.CompanyName = null; }

                        db.SaveChanges();
                    }

                    // Only role ids that match an existing role are kept. Nulls left by the Guid
                    // parsing, and unknown ids, drop out here.
                    foreach (string rid in requestRoles)
                    {
                        IdentityRole role = db.Roles.Where(a => a.Id == rid).FirstOrDefault();
                        if (role != null)
                        {
                            newMemberRoles.Add(role);
                        }
                    }

                    allDbRoles = db.Roles.ToList();
                }

                List<string> addedFields = new List<string>();

                // Adding roles: each requested role the user lacks is added. A failed AddToRole is
                // left out of the summary without raising an error.
                foreach (IdentityRole newRole in newMemberRoles)
                {
                    bool isInRole = userManager.IsInRole(id, newRole.Name);

                    if (!isInRole)
                    {
                        IdentityResult addToRoleResult = userManager.AddToRole(id, newRole.Name);

                        if (addToRoleResult.Succeeded)
                        {
                            addedFields.Add(newRole.Name);
                        }
                    }
                }

                if (addedFields.Count > 0)
                {
                    string msg = $"Added user to roles: {String.Join(", ", addedFields.Select(a => $"'{a}'").ToArray())}.";
                    modifiedFields.Add(msg);
                }

                List<string> removedFields = new List<string>();

                // Removing roles: every database role that is not in the requested set is removed
                // if the user has it. Example: a user in A and B who submits B and C ends up in B
                // and C, with C reported as added and A as removed. Submitting no valid role ids
                // removes all roles.
                foreach (IdentityRole role in allDbRoles)
                {

                    if (newMemberRoles.Where(a => a.Id == role.Id).Any())
                    {
                        continue;
                    }

                    bool isInRole = userManager.IsInRole(id, role.Name);

                    if (isInRole)
                    {
                        IdentityResult removeFromRoleResult = userManager.RemoveFromRole(id, role.Name);

                        if (removeFromRoleResult.Succeeded)
                        {
                            removedFields.Add(role.Name);
                        }
                    }
                }

                if (removedFields.Count > 0)
                {
                    string msg = $"Removed user from roles: {String.Join(", ", removedFields.Select(a => $"'{a}'").ToArray())}.";
                    modifiedFields.Add(msg);
                }

                string generatedPasswordMessage = null;
                bool passwordChanged = false;

                // The outer setPassword test only continues when validation above passed for the
                // chosen mode. The inner condition repeats the match check for typed passwords.
                if (setPassword)
                {
                    // Ordinarily, you need to provide the old password 
                    // for the reset - we're overriding however. So, we generate a token in this instance, and... use it to reset the password

                    if(setPassword && ( ( !generateRandomPassword && password == confirmPassword)
                                    ||  generateRandomPassword ))
                    {
                        // A reset token lets the password be replaced without the old one. The
                        // token is used immediately in the ResetPassword call.
                        string token = userManager.GeneratePasswordResetToken(id);

                        IdentityResult tmpPassResetResult = userManager.ResetPassword(id, token, password);

                        if (!tmpPassResetResult.Succeeded)
                        {
                            StringBuilder tmpStrBuilder = new StringBuilder();

                            foreach (string err in tmpPassResetResult.Errors)
                            {
                                if (err != null)
                                {
                                    tmpStrBuilder.AppendLine(err);
                                }
                            }

                            // Reset errors are reported in the summary, not as an HTTP error. By
                            // this point roles and the profile may already have changed.
                            modifiedFields.Add("Error changing password:\r\n" + tmpStrBuilder.ToString());
                        }
                        else
                        {
                            modifiedFields.Add("Password changed.");
                            passwordChanged = true;

                            bool smtpAvailable = false;
                            bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out smtpAvailable);

                            // A generated password is shown to the admin only when the
                            // SmtpServerAvailable setting does not parse as true.
                            // generatedPasswordMessage marks this line so it can be kept out of
                            // the usage log.
                            if (generateRandomPassword && !smtpAvailable)
                            {
                                generatedPasswordMessage = $"\r\nThe user's randomly generated password is:\r\n{password}";
                                modifiedFields.Add(generatedPasswordMessage);
                            }
                        }

                        /* Since this is a password _reset_ - i.e. we can only reset the password and can't change it, we need this to be as close to a changed password as possible from a history point of view */

                        int passwordReuseLimit = -1;

                        // A missing or non-numeric EnforcePasswordReuseLimit gives -1. Any value
                        // of zero or below skips history trimming.
                        if (!Int32.TryParse(ConfigurationManager.AppSettings["EnforcePasswordReuseLimit"], out passwordReuseLimit))
                        {
                            passwordReuseLimit = -1;
                        }

                        using (ApplicationDbContext db = new ApplicationDbContext())
                        {
                            ApplicationUser dbUser = db.Users.Where(a => a.Id == id).FirstOrDefault();

                            if (dbUser != null)
                            {
                                // The change timestamp is set to the current UTC time. It is also
                                // copied into the new history row so both match.
                                dbUser.PasswordChangedUtc = DateTime.UtcNow;

                                if (passwordReuseLimit > 0)
                                {
                                    // History is sorted newest first, and everything after the
                                    // newest limit − 1 entries is deleted. The current hash is
                                    // then added. Example: limit 5 keeps the 4 newest old entries
                                    // plus the new one, so 5 in total.
                                    var toRemove = db.UserPasswordHistory.Where(a => a.UserId == dbUser.Id).OrderByDescending(a => a.DateTimeUtc).ToArray().Skip(passwordReuseLimit - 1).ToArray();

                                    db.UserPasswordHistory.RemoveRange(toRemove);

                                    db.UserPasswordHistory.Add(new UserPasswordHistory {
                                        UserId = dbUser.Id,
                                        DateTimeUtc = dbUser.PasswordChangedUtc.Value,
                                        PasswordHash = dbUser.PasswordHash
                                    });

                                    db.SaveChanges();
                                }
                            }
                        }

                    }
                }

                using (ApplicationDbContext db = new ApplicationDbContext())
                {
                    ApplicationUser user = db.Users.Where(a => a.Id == id).FirstOrDefault();

                    if (user != null)
                    {
                        // Construct the URL
                        string urlProtocol = request.RequestUri.GetLeftPart(UriPartial.Authority);
                        // The base URL for email links is built from the request's scheme, host
                        // and port plus the application's virtual root.
                        string urlRootPath = VirtualPathUtility.ToAbsolute("~");

                        string url = urlProtocol + urlRootPath;

                        // The activation email is sent only when this request enables a user who
                        // is currently disabled and has never received one. The check runs before
                        // Enabled is saved below, so it sees the old state.
                        if(enabled && user.Enabled == false && !EmailHelper.HasUserBeenSentUserAccountActivationEmail(db, user.Id))
                        {
                            //User is being enabled, and no activation email has yet been sent - no password or login should have been provided

                            bool isPasswordLoginUser = userManager.HasPassword(user.Id);

                            if(isPasswordLoginUser)
                            {
                                // Password users get the new password in the email only if it was
                                // changed in this request. Otherwise null is passed.
                                EmailHelper.SendEmail_OnUserEnabled_PasswordLoginOnly(db, userManager, url, user, (passwordChanged ? password : null));
                            }
                            else
                            {
                                // Users with neither a password nor an external login get no
                                // activation email.
                                string[] logins = userManager.GetLogins(user.Id).Select(a => a.LoginProvider).ToArray();

                                if(logins.Length > 0)
                                {
                                    EmailHelper.SendEmail_OnUserEnabled_ExternalLoginOnly(db, userManager, url, user);
                                }
                            }
                        }

                        bool MustSignInToChangePassword = true;

                        if (passwordChanged)
                        {
                            // Because MustSignInToChangePassword is fixed at true, the new
                            // password is always passed to the change email.
                            EmailHelper.SendEmail_OnPasswordChangeByAdmin(db, userManager, url, user, (MustSignInToChangePassword ? password : null));
                        }



                        if (enabled != user.Enabled)
                        {
                            user.Enabled = enabled;
                            // Each flag is saved with its own SaveChanges. A returned row count
                            // above zero is what marks the change as successful in the summary.
                            if (db.SaveChanges() > 0)
                            {
                                modifiedFields.Add($"Set enabled = {enabled}.");
                            }
                            else
                            {
                                modifiedFields.Add($"Failed to set enabled = {enabled}.");
                            }
                        }

                        if (requestConfirmEmail != user.EmailConfirmed)
                        {
                            user.EmailConfirmed = requestConfirmEmail;
                            if (db.SaveChanges() > 0)
                            {
                                modifiedFields.Add($"Set email confirmed = {requestConfirmEmail}.");
                            }
                            else
                            {
                                modifiedFields.Add($"Failed to set email confirmed = {requestConfirmEmail}.");
                            }
                        }

                        if (passwordExpired != user.PasswordExpired)
                        {
                            user.PasswordExpired = passwordExpired;
                            if (db.SaveChanges() > 0)
                            {
                                modifiedFields.Add($"Set password expired = {passwordExpired}.");
                            }
                            else
                            {
                                modifiedFields.Add($"Failed to set password expired = {passwordExpired}.");
                            }
                        }

                        if(lockoutEnabled != user.LockoutEnabled)
                        {
                            user.LockoutEnabled = lockoutEnabled;

                            // Unlike the flags above, the lockout change is reported without
                            // checking the SaveChanges count.
                            db.SaveChanges();

                            modifiedFields.Add($"Set lockout enabled to {lockoutEnabled}");
                        }

                        /* If we need to clear the user's password history, do it now */

                        if (clearPasswordHistory)
                        {
                            var toRemove = db.UserPasswordHistory.Where(a => a.UserId == user.Id).ToArray();
                            db.UserPasswordHistory.RemoveRange(toRemove);

                            // Only the history rows are pending at this point, so the SaveChanges
                            // count is the number of rows deleted.
                            int toRemoveCount = db.SaveChanges();

                            modifiedFields.Add($"Removed {toRemoveCount} items from password history.");
                        }

                        if (clearLockoutCooldown)
                        {
                            // Clearing the end date and zeroing the failed-attempt counter
                            // together let the user sign in again right away.
                            user.LockoutEndDateUtc = null;
                            user.AccessFailedCount = 0;

                            db.SaveChanges();

                            modifiedFields.Add($"Reset lockout end date");
                        }

                        /* Teamcenter integration state modification */
                        if(Global.TeamcenterApiAvailable)
                        {
                            // A blocklist row means integration access is off for this user. Its
                            // absence means access is on. Rows are added or removed only when the
                            // requested tcAccess differs from the current state.
                            TeamcenterUserBlocklist tcBlocklisted = db.TeamcenterUserBlocklist.Where(a => a.UserId == user.Id).FirstOrDefault();

                            if (!tcAccess && tcBlocklisted == null)
                            {
                                // Access is off, but it isn't blocklisted - blocklist them
                                db.TeamcenterUserBlocklist.Add(new TeamcenterUserBlocklist { UserId = user.Id });
                                db.SaveChanges();

                                modifiedFields.Add($"Set Teamcenter Access as '{tcAccess}'.");
                            }
                            else if (tcAccess && tcBlocklisted != null)
                            {
                                // Access is on, but it's blocklisted - unblocklist them
                                db.TeamcenterUserBlocklist.Remove(tcBlocklisted);
                                db.SaveChanges();

                                modifiedFields.Add($"Set Teamcenter Access as '{tcAccess}'.");
                            }

                            // A non-blank id creates the user's row or updates it when the value
                            // differs. The string.Compare check is ordinal-sensitive to case and
                            // culture, so a change in case alone counts as different.
                            if (!string.IsNullOrWhiteSpace(tcuid))
                            {
                                TeamcenterUserId tcUserId = db.TeamcenterUserIds.Where(a => a.UserId == user.Id).FirstOrDefault();

                                if (tcUserId == null)
                                {
                                    tcUserId = new TeamcenterUserId { UserId = user.Id, TcUserId = tcuid };

                                    db.TeamcenterUserIds.Add(tcUserId);
                                    db.SaveChanges();

                                    modifiedFields.Add($"Set Teamcenter User Id as '{tcuid}'.");
                                }
                                else
                                {
                                    if (string.Compare(tcuid, tcUserId.TcUserId) != 0)
                                    {
                                        tcUserId.TcUserId = tcuid;

                                        db.SaveChanges();

                                        modifiedFields.Add($"Set Teamcenter User Id as '{tcuid}'.");
                                    }
                                }
                            }
                            else if (tcuid == null)
                            {
                                TeamcenterUserId tcUserId = db.TeamcenterUserIds.Where(a => a.UserId == user.Id).FirstOrDefault();

                                if (tcUserId != null)
                                {
                                    db.TeamcenterUserIds.Remove(tcUserId);
                                    db.SaveChanges();

                                    modifiedFields.Add($"Removed Teamcenter User Id.");
                                }
                            }
                        }
                    }
                }

                // The log line leaves out the generated-password message by reference, so the
                // plaintext password never reaches the usage log.
                string msg2 = $"Edited User '{email}' ({id}){String.Join("", modifiedFields.Where(a => a != generatedPasswordMessage).Select(a => $"\r\n {a}").ToArray())}";

                UsageLogHelper.AddUsageLogEntry("UserAccount", "Edit", true, 2, User.Identity.GetUserId(), msg2);

                result = new HttpResponseMessage(HttpStatusCode.OK);
                // The response lists every summary line, including the generated password when one
                // was shown. Each line is prefixed with a newline and a space.
                result.Content = new StringContent($"User Edit successful\r\n{String.Join("", modifiedFields.Select(a => $"\r\n {a}").ToArray())}", Encoding.UTF8);
                return result;
            }
        }
    }
}
