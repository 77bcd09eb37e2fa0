/*
 * Handles an admin-only POST that creates an account from form or JSON fields, reporting every
 * validation problem at once and writing nothing unless all checks pass. Checkbox-style flags are
 * parsed, the email is normalised and used as the user name, and the password is either checked
 * against the confirm field or generated to satisfy the user manager's password validator. After
 * the account is created, the code sets up the profile, logs the registration, sets the country,
 * adds roles and optionally blocks Teamcenter access through a second database context. It then
 * emails the new user and replies with plain text.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.IO;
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
using System.Web.Security;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using DraroTra.Models;
using DraroTra.EFModels;
using DraroTra.EFModels.Teamcenter;

namespace DraroTra.Controllers
{
    public partial class UserDataController : ApiController
    {
        [HttpPost]
        [Route("NewUser")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewUser(HttpRequestMessage request)
        {
            HttpResponseMessage oResult = null;
            StringBuilder oMessageBuilder = new StringBuilder();

            // The role check comes before any body parsing, so a non-admin gets the helper's
            // response without the request content being read.
            oResult = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (oResult != null) { return(oResult); }
            oResult = WebApiHelper.RedirectNullContent(request);
            if (oResult != null) { return(oResult); }

            // A missing header or media type becomes an empty string, so the JSON comparison below
            // fails instead of dereferencing null.
            MediaTypeHeaderValue oContentTypeHeader = request.Content.Headers.ContentType;
            string sContentType = (oContentTypeHeader != null) && (oContentTypeHeader.MediaType != null) ? oContentTypeHeader.MediaType : "";

            System.Collections.Specialized.NameValueCollection oVariables = null;
            // Only form data or application/json bodies are parsed; any other content type leaves
            // oVariables null for the lookups that follow.
            if (request.Content.IsFormData()) {
                oVariables = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (sContentType == "application/json") {
                oVariables = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            bool bAllIsWell = true;
            string sContactName = WebApiHelper.GetValuesFromNvc(oVariables, "ContactName").FirstOrDefault();
            string sCompanyName = WebApiHelper.GetValuesFromNvc(oVariables, "CompanyName").FirstOrDefault();
            string sCountry = WebApiHelper.GetValuesFromNvc(oVariables, "Country").FirstOrDefault();
            string sEmail = WebApiHelper.GetValuesFromNvc(oVariables, "Email").FirstOrDefault();
            if (sEmail != null) {
                // The email is lowercased so that case variants map to the same user name. The
                // second Trim removes byte-order-mark and zero-width-space characters, which the
                // plain Trim call does not treat as whitespace.
                sEmail = sEmail.ToLower().Trim().Trim('\uFEFF', '\u200B');
            }
            string sLockoutEnabled = WebApiHelper.GetValuesFromNvc(oVariables, "LockoutEnabled").FirstOrDefault();
            bool bLockoutEnabled = true;
            // bool.TryParse writes false when it fails, so "true" or "True" gives true, "on" in
            // any case (an HTML checkbox) gives true, and any other text or an absent value gives
            // false. The same pattern is repeated for each flag below.
            if ( !(bool.TryParse(sLockoutEnabled, out bLockoutEnabled)) && !String.IsNullOrEmpty(sLockoutEnabled) ) {
                // does not throw exception on failure
                bLockoutEnabled = (sLockoutEnabled.ToLower() == "on");  // checkbox
            }
            string sPassword = WebApiHelper.GetValuesFromNvc(oVariables, "Password").FirstOrDefault();
            string sConfirmPassword = WebApiHelper.GetValuesFromNvc(oVariables, "ConfirmPassword").FirstOrDefault();
            string sGenerateRandomPassword = WebApiHelper.GetValuesFromNvc(oVariables, "GenerateRandomPassword").FirstOrDefault();
            bool bGenerateRandomPassword = false;
            if ( !(bool.TryParse(sGenerateRandomPassword, out bGenerateRandomPassword)) && !String.IsNullOrEmpty(sGenerateRandomPassword) ) {
                // does not throw exception on failure
                bGenerateRandomPassword = (sGenerateRandomPassword.ToLower() == "on");  // checkbox
            }
            string sPasswordExpired = WebApiHelper.GetValuesFromNvc(oVariables, "PasswordExpired").FirstOrDefault();
            bool bPasswordExpired = false;
            if ( !(bool.TryParse(sPasswordExpired, out bPasswordExpired)) && !String.IsNullOrEmpty(sPasswordExpired) ) {
                // does not throw exception on failure
                bPasswordExpired = (sPasswordExpired.ToLower() == "on");  // checkbox
            }
            string sTcAccess = WebApiHelper.GetValuesFromNvc(oVariables, "TcAccess").FirstOrDefault();
            bool bTcAccess = false;
            if ( !(bool.TryParse(sTcAccess, out bTcAccess)) && !String.IsNullOrEmpty(sTcAccess) ) {
                // does not throw exception on failure
                bTcAccess = (sTcAccess.ToLower() == "on");  // checkbox
            }

            // initialize default user at time of registration
            //  - new registered user is active as if it was manually confirmed via email and magic link 
            //
            bool bEmailActive = true;
            string sEmailConfirmed = WebApiHelper.GetValuesFromNvc(oVariables, "EmailConfirmed").FirstOrDefault();
            bool bEmailConfirmed = false;
            if ( !(bool.TryParse(sEmailConfirmed, out bEmailConfirmed)) && !String.IsNullOrEmpty(sEmailConfirmed) ) {
                // does not throw exception on failure
                bEmailConfirmed = (sEmailConfirmed.ToLower() == "on");  // checkbox
            }

            // Every value posted under Roles is kept, not just the first, so several roles can be
            // requested in one call.
            string[] sReqRoles = WebApiHelper.GetValuesFromNvc(oVariables, "Roles");

            // Email  == "UserName"
            if (String.IsNullOrEmpty(sEmail))
            {
                bAllIsWell = false;
                oMessageBuilder.AppendLine("Email must be supplied.");
            }
            else if (!Regex.IsMatch(sEmail, @".+@.+\..+"))
            {
                bAllIsWell = false;
                oMessageBuilder.AppendLine("Invalid email address.");
            }

            // This same manager validates the password, creates the user, assigns roles and is
            // passed to the email helper.
            var oUserManager = request.GetOwinContext().GetUserManager<ApplicationUserManager>();

            IdentityResult oPasswordResult;

            if (!bGenerateRandomPassword)
            {
                // Both password checks run independently and append their messages, so one request
                // can report several problems. Two null values add only the first message, because
                // null equals null at the match check.
                if (String.IsNullOrWhiteSpace(sPassword) || String.IsNullOrWhiteSpace(sConfirmPassword))
                {
                    bAllIsWell = false;
                    oMessageBuilder.AppendLine("Password and Confirm Password must be provided and non whitespace.");
                }
                if (sPassword != sConfirmPassword)
                {
                    bAllIsWell = false;
                    oMessageBuilder.AppendLine("Password and Confirm Password must match.");
                }
            }
            else
            {
                // generate a password, then append any character classes the validator requires
                // that the generated password happens to lack
                //
                var oPasswordValidator = (PasswordValidator)oUserManager.PasswordValidator;
                var oRandomNonceGenerator = new RNGCryptoServiceProvider();

                // the password is at least 12 characters, and the number of special characters
                // is chosen at random up to a tenth of the required length
                //
                int iPasswordLength = Math.Max(oPasswordValidator.RequiredLength, 12);
                // The length is the validator's minimum but never below 12. Four non-zero random
                // bytes become an int that picks how many non-alphanumeric characters to request.
                byte[] abtBufferNonce = new byte[4];
                oRandomNonceGenerator.GetNonZeroBytes(abtBufferNonce);
                int iPow = Math.Abs(BitConverter.ToInt32(abtBufferNonce, 0));
                
                // For example, with RequiredLength 8 the maximum is ceil(0.8) = 1, so the modulo
                // gives 0 or 1. It is raised to at least 1 when the validator demands a
                // non-letter-or-digit. With RequiredLength 25 the maximum is 3 and the modulo
                // gives 0 to 3.
                int iMaxSpecialChars = Convert.ToInt32(Math.Ceiling((decimal)oPasswordValidator.RequiredLength / 10));
                int iNumSpecialChars = iPow % (iMaxSpecialChars + 1);
                iNumSpecialChars = Math.Max(oPasswordValidator.RequireNonLetterOrDigit ? 1 : 0, iNumSpecialChars);
                string sGeneratedPassword = System.Web.Security.Membership.GeneratePassword(iPasswordLength, iNumSpecialChars);

                // Each regex needs only one matching character. A missing class is fixed by
                // appending one random character, so the final password can be up to three
                // characters longer than iPasswordLength.
                Regex regexNumber = new Regex(@"\d+");
                Regex regexLower = new Regex(@"[a-z]+");
                Regex regexUpper = new Regex(@"[A-Z]+");
                if (oPasswordValidator.RequireDigit && !regexNumber.IsMatch(sGeneratedPassword))
                {
                    oRandomNonceGenerator.GetBytes(abtBufferNonce);
                    // The modulo yields 0 to 9, and that number is appended as the digit itself.
                    int iAppendedDigitListIndex = Math.Abs(BitConverter.ToInt32(abtBufferNonce, 0)) % 10;
                    sGeneratedPassword += iAppendedDigitListIndex.ToString();
                }
                if (oPasswordValidator.RequireLowercase && !regexLower.IsMatch(sGeneratedPassword))
                {
                    string sAppendedLowercaseCharList = "abcdefghijklmnopqrstuvwxyz";
                    oRandomNonceGenerator.GetBytes(abtBufferNonce);
                    int iAppendedLowercaseListIndex = Math.Abs(BitConverter.ToInt32(abtBufferNonce, 0)) % sAppendedLowercaseCharList.Length;
                    sGeneratedPassword += sAppendedLowercaseCharList[iAppendedLowercaseListIndex];
                }
                if (oPasswordValidator.RequireUppercase && !regexUpper.IsMatch(sGeneratedPassword))
                {
                    string sAppendedUppercaseCharList = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    oRandomNonceGenerator.GetBytes(abtBufferNonce);
                    int iAppendedUppercaseListIndex = Math.Abs(BitConverter.ToInt32(abtBufferNonce, 0)) % sAppendedUppercaseCharList.Length;
                    sGeneratedPassword += sAppendedUppercaseCharList[iAppendedUppercaseListIndex];
                }
                // From here on sPassword holds the generated value, so both branches go through
                // the same validator call and the same account creation.
                sPassword = sGeneratedPassword;
            }
            // Generated passwords are validated too, so any validator rule that the append steps
            // above do not cover is still reported. The async call is blocked on with Result.
            oPasswordResult = oUserManager.PasswordValidator.ValidateAsync(sPassword).Result;

            if (!oPasswordResult.Succeeded)
            {
                bAllIsWell = false;
                oMessageBuilder.AppendLine("Password does not meet complexity requirements:");
                foreach ( string sError in oPasswordResult.Errors) {
                    oMessageBuilder.AppendLine("  " + sError);
                }
            }

            // Account creation is reached only if no earlier check failed, so a rejected request
            // leaves the database unchanged.
            if (bAllIsWell)
            {
                // Enabled takes bEmailActive, which is fixed to true, so every account created
                // here is active immediately and the email step further down always runs.
                var oUser = new ApplicationUser
                {
                    UserName = sEmail,  // User Name Must Be Email
                    Email = sEmail,
                    CreatedOnUtc = DateTime.UtcNow,
                    Enabled = bEmailActive,
                    LockoutEnabled = bLockoutEnabled,
                    EmailConfirmed = bEmailConfirmed,
                    PasswordExpired = bPasswordExpired,
                    PasswordChangedUtc = null
                };
                // Because UserName is the lowercased email, a second registration with the same
                // address in any letter case fails here and goes to the CreateFail branch.
                IdentityResult oUserCreateResult = oUserManager.Create(oUser, sPassword);
                if (oUserCreateResult.Succeeded)
                {
                    // sets user profiles information
                    UserProfileHelper.SetupNewUser(oUser, sContactName, sCompanyName);

                    string sLogEventDescription = string.Format("Id={0}, ContactName={1}, CompanyName={2}, Email={3}, Login=Password"
                        ,oUser.Id
                        ,sContactName
                        ,sCompanyName
                        ,oUser.Email
                        );

                    // The log entry records the acting admin's Id, while the new user's Id goes in
                    // the description.
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "RegistrationByAdmin", true, 
                        (int)LogSeverity.Info, 
                        User.Identity.GetUserId(), 
                        sLogEventDescription);

                    List<string> oRolesAddedTo = new List<string>();

                    // A separate context is used for the profile, role lookup and blocklist
                    // writes. Role assignment itself goes through the user manager.
                    using (var oInlineDbContext = new ApplicationDbContext())
                    {
                        if (!string.IsNullOrEmpty(sCountry))
                        {
                            var oUserProfile = oInlineDbContext.UserProfiles.Where(a => a.Id.Equals(oUser.Id)).FirstOrDefault();
                            // The outer check passes any non-empty string, so this check separates
                            // real values from whitespace-only ones. For example, "DE" is stored,
                            // while "   " clears CountryCode to null.
                            if (!string.IsNullOrWhiteSpace(sCountry))
                            {
                                oUserProfile.CountryCode = sCountry;
                            }
                            else
                            {
                                oUserProfile.CountryCode = null;
                            }
                            oInlineDbContext.SaveChanges();
                        }

                        foreach (string sRid in sReqRoles)
                        {
                            // Each requested value may be a role Id or a role Name. Values that
                            // match no role are skipped without any message.
                            var oRole = oInlineDbContext.Roles.Where(a => (a.Id == sRid) || (a.Name == sRid)).FirstOrDefault();
                            if (oRole != null) 
                            {
                                // Regardless of actively enabled flag, a user can be placed in a role
                                //
                                if (!oUserManager.IsInRole(oUser.Id, oRole.Name))
                                {
                                    // The IsInRole check skips roles the user already has, so
                                    // duplicate entries in Roles are harmless. A failed add is not
                                    // reported.
                                    var oUserRoleAddResult = oUserManager.AddToRole(oUser.Id, oRole.Name);
                                    if (oUserRoleAddResult.Succeeded)
                                    {
                                        oRolesAddedTo.Add(oRole.Name);
                                    }
                                }
                            }
                        }

                        // A blocklist row is written only when the Teamcenter API is available and
                        // the request did not grant access. When the API is unavailable, no row is
                        // written whatever TcAccess says.
                        if (Global.TeamcenterApiAvailable && (!bTcAccess)) {

                            // user access to Teamcenter API routes is by default enabled, the presence of the user in this database table means they are DISABLED (not allowed to use the API)
                            var oBlocklistEntry = new TeamcenterUserBlocklist() {
                                UserId = oUser.Id
                            };
                            oInlineDbContext.TeamcenterUserBlocklist.Add(oBlocklistEntry);
                            oInlineDbContext.SaveChanges();
                        }
                    }

                    // Send email to new registered user - this user is immediately approved
                    //   Email contains a temporary login, just as if their confirmation email was actually emailed to them
                    if (bEmailActive) {
                        // This flag is constant true, so the password, typed or generated, is
                        // always passed to the email helper.
                        bool bAdminMayNotChangePassword = true;

                        string sAppRootUrl = request.RequestUri.GetLeftPart(UriPartial.Authority) + System.Web.VirtualPathUtility.ToAbsolute("~");
                        using (var oDbContext = new ApplicationDbContext()) {
                            EmailHelper.SendEmail_OnUserRegistrationByAdmin(oDbContext, oUserManager, 
                                sAppRootUrl, oUser, 
                                (bAdminMayNotChangePassword ? sPassword : null) );
                        }
                    }

                    string sMessageResponse = string.Format("User \"{0}\" created successfully.", oUser.Email);
                    bool bEmailServerAvailable = false;
                    // If the setting is missing or unparsable, TryParse leaves false, so the
                    // server is treated as unavailable.
                    bool.TryParse(ConfigurationManager.AppSettings["SmtpServerAvailable"], out bEmailServerAvailable);
                    // The success text is replaced, not appended to, so in this case the response
                    // contains only the generated password. Without it, an admin would have no way
                    // to learn a password that could not be emailed.
                    if (bGenerateRandomPassword && (!bEmailServerAvailable)) {

                        // If Email Server is down, any attempts to email random generated password will fail
                        // so we will include it within the HTTP Response
                        //
                        sMessageResponse = string.Format("\r\nThe user's randomly generated password is:\r\n{0}", sPassword);
                    }

                    oResult = new HttpResponseMessage(HttpStatusCode.OK) {
                        Content = new StringContent(sMessageResponse, System.Text.Encoding.UTF8)
                    };
                }
                else
                {
                    // Identity errors are joined with ", " into one line, and the same text goes
                    // to the usage log and to the 400 response.
                    string sErrorMessage = "Errors: " + String.Join(", ", oUserCreateResult.Errors);
                    string sLogEventDescription = string.Format("Email={0}. {1}", sEmail, sErrorMessage);
                    UsageLogHelper.AddUsageLogEntry("UserAccount", "CreateFail", true, (int)LogSeverity.Info, User.Identity.GetUserId(), sLogEventDescription);
                    string sMessageResponse = "Failed To create user. " + sErrorMessage;

                    oResult = new HttpResponseMessage(HttpStatusCode.BadRequest) {
                        Content = new StringContent(sMessageResponse)
                    };
                }
            }
            else
            {
                // Validation failures return every collected line in a single 400 response, and no
                // usage log entry is written for them.
                oResult = new HttpResponseMessage(HttpStatusCode.BadRequest) {
                    Content = new StringContent(oMessageBuilder.ToString())
                };
            }
            // All paths assign oResult before this point, so a null is never returned.
            return(oResult);
        }
    }
}
