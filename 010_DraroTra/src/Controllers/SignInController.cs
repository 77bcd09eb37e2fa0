using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using DraroTra.DataAccess;
using DraroTra.Logic;
using DraroTra.Models;
using System.Web.Http;
using System.Web.Http.Cors;


namespace DraroTra.Controllers
{
    [RoutePrefix("")]
    public class SignInController : ApiController
    {
        [HttpPost]
        [Route("SignIn")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetLoginCookie(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Extract the form data into a NameValueCollection
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                formData = ParseHttpContentAsJsonFormData(request.Content);
            }

            // Retrieve the relevant parameters
            string email = GetValuesFromNvc(formData, "Email").FirstOrDefault();
            string password = GetValuesFromNvc(formData, "Password").FirstOrDefault();
            string deviceType = GetValuesFromNvc(formData, "DeviceType").FirstOrDefault();

            // A space in the parsed password triggers a second read of the raw body. Form decoding
            // turns a literal plus sign into a space, so the raw text may still hold the
            // characters the client sent.
            if (password != null && password.Contains(' '))
            {
                string rawRequestContent = null;

                // If the password contains a space then it is likely the + signs in in the request content string have been turned into spaces by an Apache proxy
                // This can be worked around by searching the raw string content if using HTML form parameters, rather than JSON
                { // Attempt to read the raw message content as text, as we are unable to access the raw message content after the parsing
                    Stream tmpStream = request.Content.ReadAsStreamAsync().Result;
                    // Rewinding to the start is needed because the form or JSON parse above has
                    // already read the stream to its end.
                    tmpStream.Position = 0;
                    rawRequestContent = new StreamReader(tmpStream).ReadToEnd();
                }

                // The raw body is scanned only when it contains a literal plus sign, so form posts
                // that encoded the plus as %2B keep the parsed value.
                if (rawRequestContent.Contains('+')) // Instantiate a regular expression which searches the rawRequestContent string to extract the password, even if it contains things like a + sign
                {
                    // The group captures everything after "Password=" up to the next "&" or the end
                    // of the line, so fields posted after the password are not captured.
                    Regex r = new Regex(@"Password=([^&\r\n]*)");
                    var matches = r.Matches(rawRequestContent);

                    // The override applies only when exactly one match is found. With zero or
                    // several matches the parsed password, spaces included, is kept.
                    if (matches.Count == 1)
                    {
                        password = matches[0].Groups[1].Value;
                    }
                }
            }

            // Validate the input
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) || email.Length <= 1 || password.Length <= 1)
            {
                // Bad input still returns 200 OK. Callers must read the body text, not the status
                // code, to tell success from failure.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Invalid input", Encoding.UTF8);

                return response;
            }

            var owinContext = System.Web.HttpContext.Current.GetOwinContext();
            ApplicationUserManager userManager = owinContext.GetUserManager<ApplicationUserManager>();
            ApplicationSignInManager signinManager = owinContext.GetUserManager<ApplicationSignInManager>();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate"); // Note: Despite the lack of caching headers, AWS CloudFront seems to cache out requests, possibly if the same HTTP Referer address is used, causing, in turn, errors.

            var user = userManager.FindByEmail(email);
            // An account with no password hash can only sign in through an external login such as
            // OpenID Connect. It gets the same text as a wrong password so the response does not
            // reveal that the account exists.
            if (user != null && user.PasswordHash == null)
            {
                response.Content = new StringContent("Invalid user/password", Encoding.UTF8);

                {
                    UsageLogHelper.RecordLoginFailureEvent(user.Id, user.Email, true, false, "Invalid user/password", deviceType);
                }

                return response;
            }

            // This check runs before PasswordSignIn, so a disabled account never reaches the
            // lockout counter and receives this message whatever password was sent.
            if (user != null && !user.Enabled)
            {
                response.Content = new StringContent("Your user account is currently disabled. All user accounts are disabled by default until they have been reviewed by the administrator.", Encoding.UTF8);

                {
                    UsageLogHelper.RecordLoginFailureEvent(user.Id, user.Email, true, false, "Account is disabled", deviceType);
                }

                return response;
            }

            // The last argument turns lockout on, so each failed password counts toward the
            // lockout limit and later attempts return LockedOut instead of Failure even when the
            // password is right.
            var result = signinManager.PasswordSignIn(email, password, /*staySignedIn*/ false, /*shouldLockout*/ true);

            switch (result)
            {
                case SignInStatus.Success:
                    {
                        // PasswordSignIn looks the user up again by its own rules, so user can be
                        // null here. In that case no timestamps are written and no usage log entry
                        // is made.
                        if (user != null)
                        {
                            // DateTime.Now.ToUniversalTime() gives the same instant as
                            // DateTime.UtcNow. Both login timestamps get this one value so they
                            // always match.
                            DateTime dtNow = DateTime.Now.ToUniversalTime();
                            user.LastLoginUtc = dtNow;
                            user.LastDrAppLoginUtc = dtNow;
                            userManager.Update(user);

                            {
                                UsageLogHelper.RecordLoginEvent(user.Id, email, true, false, deviceType);
                            }
                        }

                        response.Content = new StringContent("Login successful", Encoding.UTF8);
                        break;
                    }
                case SignInStatus.LockedOut:
                    response.Content = new StringContent("User is locked out. Please contact an administrator.", Encoding.UTF8);

                    {
                        // Here user can be null, for example for an e-mail the first lookup did
                        // not find, so the Id is passed null-safely and the e-mail from the
                        // request is logged instead of the stored one.
                        UsageLogHelper.RecordLoginFailureEvent(user?.Id, email, true, false, "Account is locked", deviceType);
                    }

                    break;
                case SignInStatus.RequiresVerification:
                    response.Content = new StringContent("User requires additional verification. Please contact an administrator.", Encoding.UTF8);

                    {
                        UsageLogHelper.RecordLoginFailureEvent(user?.Id, email, true, false, "Account requires email validation", deviceType);
                    }

                    break;
                case SignInStatus.Failure:
                default:
                    response.Content = new StringContent("Invalid user/password", Encoding.UTF8);

                    {
                        UsageLogHelper.RecordLoginFailureEvent(user?.Id, email, true, false, "Invalid user/password", deviceType);
                    }

                    break;
            }

            return response;
        }

        [HttpGet, HttpPost]
        [Route("SignOut")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage SignOut()
        {
            var authManager = System.Web.HttpContext.Current.GetOwinContext().Authentication;
            authManager.SignOut(DefaultAuthenticationTypes.ApplicationCookie);

            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Logout successful", Encoding.UTF8) };

            return response;
        }

        [HttpHead, HttpPost]
        [Route("OidcSignIn")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetLoginCookieFromTokens(HttpRequestMessage request)
        {
            if (Global.OidcAuthOptions == null)
            {
                // Return an error if OIDC authentication is disabled
                HttpResponseMessage responseOidcDisabled = new HttpResponseMessage(HttpStatusCode.NotImplemented) { Content = new StringContent("OpenID Connect logins are not enabled", Encoding.UTF8) };

                return responseOidcDisabled;
            }
            // The HEAD check comes after the disabled check so a probe also gets 501 when OIDC is
            // off.
            if (request.Method == HttpMethod.Head)
            {
                HttpResponseMessage responseHead = new HttpResponseMessage(HttpStatusCode.OK);

                return responseHead;
            }

            string access_token_str = null;
            string deviceType = null;
            JwtSecurityToken access_token_notvalidated = null;
            JwtSecurityToken access_token = null;
            string token_id_str = null;
            JwtSecurityToken id_token = null;

            if (request.Headers.Authorization != null && request.Headers.Authorization.Scheme == "Bearer" && !string.IsNullOrWhiteSpace(request.Headers.Authorization.Parameter)) // Attempt to retrieve the access token from the bearer authentication header
            {
                access_token_str = request.Headers.Authorization.Parameter;
            }

            // Extract the form data or JSON into a NameValueCollection
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            string mediaType = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

            NameValueCollection formData = null;
            if (request.Content.IsFormData())
            {
                formData = ParseHttpContentAsFormData(request.Content);
            }
            else if (mediaType == "application/json")
            {
                formData = ParseHttpContentAsJsonFormData(request.Content);
            }

            // Retrieve the relevant parameters
            token_id_str = GetValuesFromNvc(formData, "id_token").FirstOrDefault();
            // A bearer header takes priority over an access_token field in the body. The body
            // value is read only when the header gave nothing.
            if(string.IsNullOrWhiteSpace(access_token_str))
            {
                access_token_str = GetValuesFromNvc(formData, "access_token").FirstOrDefault();
            }
            deviceType = GetValuesFromNvc(formData, "DeviceType").FirstOrDefault();

            // Validate the input
            if (string.IsNullOrWhiteSpace(token_id_str) && string.IsNullOrWhiteSpace(access_token_str))
            {
                List<string> validationErrors = new List<string>();
                validationErrors.Add("Required value \"id_token\" was not provided in request body.");
                validationErrors.Add("Required value \"access_token\" was not provided in request body or Authorization header.");

                return WebApiHelper.RedirectBadRequestInvalidInput(request, validationErrors);
            }
            // After the check above, only the access token is required at this point. An id_token
            // by itself is rejected.
            if (string.IsNullOrWhiteSpace(access_token_str))
            {
                List<string> validationErrors = new List<string>();
                validationErrors.Add("Required value \"access_token\" was not provided in request body or Authorization header.");

                return WebApiHelper.RedirectBadRequestInvalidInput(request, validationErrors);
            }

            var owinContext = System.Web.HttpContext.Current.GetOwinContext();
            ApplicationUserManager userManager = owinContext.GetUserManager<ApplicationUserManager>();
            ApplicationSignInManager signinManager = owinContext.GetUserManager<ApplicationSignInManager>();

            // Extract the received access token data without validating it
            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token and checks no signature. Its audiences are used
            // just to choose which provider settings to validate against, and the real checks
            // happen in ValidateToken below.
            access_token_notvalidated = tokenHandler.ReadJwtToken(access_token_str);

            // Determine the authentication settings for the audience
            OpenIdConnectAuthenticationOptions oidcAppAuthSettings = Global.OidcAuthOptions
                .Where(a => access_token_notvalidated.Audiences.Where(b => string.Compare(b, a.Resource, true) == 0
                                                                            || string.Compare(b, a.ClientId, true) == 0
                                                                            || string.Compare(b, "microsoft:identityserver:" + a.ClientId, true) == 0).Any())
                .FirstOrDefault();
            if (oidcAppAuthSettings == null)
            {
                List<string> tvpAudiences = new List<string>();
                foreach (var authSetting in Global.OidcAuthOptions)
                {
                    tvpAudiences.Add(authSetting.ClientId);
                    tvpAudiences.Add("microsoft:identityserver:" + authSetting.ClientId);
                    if (!string.IsNullOrWhiteSpace(authSetting.Resource))
                    {
                        tvpAudiences.Add(authSetting.Resource);
                    }
                }

                // The error lists the token audiences next to every accepted audience, one per
                // line, so a mismatch can be seen directly in the response.
                string inputAudienceVsTvpAudience = string.Format("Token audiences:\r\n  {0}\r\nTVP audiences:\r\n  {1}", string.Join("\r\n  ", access_token_notvalidated.Audiences), string.Join("\r\n  ", tvpAudiences));

                return WebApiHelper.RedirectBadRequestInvalidInput(request, "The access token provided is for an audience other than this web application.\r\n" + inputAudienceVsTvpAudience);
            }

            // Download the OpenID Connect configuration data, which provides the signing keys and endpoints for trusted authorities
            OpenIdConnectConfiguration oidcMetaData = null;
            try
            {
                // The configuration manager caches the metadata. Blocking on Wait() here makes any
                // failure surface as an AggregateException, which the catch below reports.
                Task<OpenIdConnectConfiguration> t = oidcAppAuthSettings.ConfigurationManager.GetConfigurationAsync(new System.Threading.CancellationToken());
                t.Wait();
                oidcMetaData = t.Result;
            }
            catch (Exception ex)
            {
                string exceptionAsString = ExceptionUtility.WriteExceptionToString(ex);
                string errorMsg = string.Format("Failed to obtain OpenID Connect metadata document: {0}", exceptionAsString);

                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMsg);
            }

            // Determine if the access token issuer is in fact a trusted authority for the audience. Any substitute URLs which the endpoint provides will be checked during token validation
            string oidcMetadataAuthoritativeIssuer = null;
            // Some providers publish a separate issuer for access tokens under
            // "access_token_issuer". When it is present it is accepted alongside the main Issuer
            // as a valid issuer.
            if (oidcMetaData.AdditionalData.Keys.Where(a => a == "access_token_issuer").Any())
            {
                oidcMetadataAuthoritativeIssuer = oidcMetaData.AdditionalData["access_token_issuer"] as string;
            }
            // The token issuer must equal either the metadata Issuer or the access_token_issuer
            // entry, ignoring case. Otherwise the request is rejected before any signature check.
            if (string.Compare(oidcMetaData.Issuer, access_token_notvalidated.Issuer, true) != 0)
            {
                // The issuer has not been declared in the OpenID Connect metadata document. Check if there is an implied alternative issuer
                if (oidcMetadataAuthoritativeIssuer == null || string.Compare(oidcMetadataAuthoritativeIssuer, access_token_notvalidated.Issuer, true) != 0)
                {
                    string errorMsg = string.Format("Mismatch between issuer of the received access token ({0}) and that from OpenID Connect metadata document ({1})", access_token_notvalidated.Issuer, oidcMetaData.Issuer);

                    return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMsg);
                }
            }

            // These are the same three audience forms used to pick the provider, limited now to
            // the chosen provider. Resource is added only when it is set.
            List<string> acceptableAudiences = new List<string>() { oidcAppAuthSettings.ClientId, "microsoft:identityserver:" + oidcAppAuthSettings.ClientId };
            if (!string.IsNullOrWhiteSpace(oidcAppAuthSettings.Resource))
            {
                acceptableAudiences.Add(oidcAppAuthSettings.Resource);
            }

            // Verify the signature of the incoming access token and extract its data
            try
            {
                SecurityToken securityToken = null;
                tokenHandler.ValidateToken(access_token_str,
                    new TokenValidationParameters
                    {
                        IssuerSigningKeys = oidcMetaData.SigningKeys, // Note: we can't use any key stores which require the key identifier because the id_token could be signed using another key or encryption type
                        ValidateIssuer = true,
                        ValidIssuer = oidcMetaData.Issuer,
                        ValidIssuers = oidcMetadataAuthoritativeIssuer != null ? new[] { oidcMetadataAuthoritativeIssuer } : null,
                        ValidateAudience = true,
                        ValidAudiences = acceptableAudiences
                    },
                    out securityToken);
                // ValidateToken throws on a bad signature, issuer, audience or lifetime, so when
                // this line is reached the token has passed all of them.
                access_token = securityToken as JwtSecurityToken;
            }
            catch (Exception ex)
            {
                string exceptionAsString = ExceptionUtility.WriteExceptionToString(ex);
                string errorMsg = string.Format("Failed to validate OpenID Connect access token: {0}", exceptionAsString);

                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMsg);
            }

            // Attempt to validate against the access token first
            if (access_token != null && access_token.Issuer != null && access_token.Subject != null)
            {
                // Identify the user using the token issuer and ProviderKey:
                // Issuer     - Authority (oidcMetaData.Issuer / access_token.Issuer)        Note: Userinfo/disco endpoint URLs returned in oidcMetaData may have a different hostname
                // ProviderKey- "sub" claim of the JWT/Security context provided by OpenID Connect metadata (access_token.Subject)
                {
                    // Users are keyed by the (issuer, sub) external login pair. The same sub from
                    // another issuer is a different login.
                    ApplicationUser userFoundWithAccessToken = userManager.Find(new UserLoginInfo(access_token.Issuer, access_token.Subject));
                    if (userFoundWithAccessToken != null)
                    {
                        if (!userFoundWithAccessToken.Enabled)
                        {
                            HttpResponseMessage accountDisabledResponse = new HttpResponseMessage(HttpStatusCode.Forbidden);
                            accountDisabledResponse.Content = new StringContent("Your user account is currently disabled. All user accounts are disabled by default until they have been reviewed by the administrator.", Encoding.UTF8);

                            {
                                UsageLogHelper.RecordLoginFailureEvent(userFoundWithAccessToken.Id, userFoundWithAccessToken.Email, true, true, "Account is disabled", deviceType);
                            }

                            return accountDisabledResponse;
                        }

                        // No password check or lockout applies here. The validated token is the
                        // proof, and only the Enabled flag can block the sign-in.
                        signinManager.SignIn(userFoundWithAccessToken, /*staySignedIn*/ false, /*rememberBrowser*/ false);
                        var response = new HttpResponseMessage(HttpStatusCode.OK);

                        {
                            UsageLogHelper.RecordLoginEvent(userFoundWithAccessToken.Id, userFoundWithAccessToken.Email, true, true, deviceType);
                        }

                        return response;
                    }
                    else
                    {
                        string msg = string.Format("Received access token\r\n  Issuer: {0}\r\n  ProviderKey: {1}\r\n No corresponding user found.\r\n DeviceType: {2}", access_token.Issuer, access_token.Subject, UsageLogHelper.SanitiseDeviceType(deviceType));
                        // The issuer, sub and cleaned device type go to the usage log so an
                        // administrator can register the missing external login.
                        UsageLogHelper.AddUsageLogEntry("OidcSignIn", "NotFound", false, (int) LogSeverity.Warning, null, msg);

                        HttpResponseMessage noAccessTokenMatchResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                        noAccessTokenMatchResponse.Content = new StringContent("No user registered against this OpenID Connect login", Encoding.UTF8);

                        {
                            UsageLogHelper.RecordLoginFailureEvent(null, null, true, true, "No user found for OpenId Connect login", deviceType);
                        }

                        return noAccessTokenMatchResponse;
                    }
                }
            }

            // Attempt to validate using the id_token, followed by reverting to the access_token if not
            // You shouldn't use elements of the access token in the client unless you control the API being called with the access token and the API validates the access token. 
            if (token_id_str == null)
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, "Access token lacks \"sub\" claim. Provide \"id_token\" in request body.");
            }
            try
            {
                SecurityToken securityToken = null;
                tokenHandler.ValidateToken(token_id_str,
                    new TokenValidationParameters
                    {
                        IssuerSigningKeys = oidcMetaData.SigningKeys, // Note: we can't use any key stores which require the key identifier because the id_token could be signed using another key or encryption type
                        ValidateIssuer = true,
                        ValidIssuer = oidcMetaData.Issuer,
                        ValidateAudience = true,
                        ValidAudiences = acceptableAudiences
                    },
                    out securityToken);
                id_token = securityToken as JwtSecurityToken;
            }
            catch (Exception ex)
            {
                string exceptionAsString = ExceptionUtility.WriteExceptionToString(ex);
                string errorMsg = string.Format("Failed to validate OpenID Connect id token: {0}", exceptionAsString);
                
                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMsg);
            }
            if (id_token != null && id_token.Issuer != null && id_token.Subject != null)
            {
                // Identify the user using the token issuer and ProviderKey:
                // Issuer     - Authority (oidcMetaData.Issuer / id_token.Issuer)        Note: Userinfo/disco endpoint URLs returned in oidcMetaData may have a different hostname
                // ProviderKey- "sub" claim of the JWT/Security context provided by OpenID Connect metadata (id_token.Subject)
                {
                    ApplicationUser userFoundWithIdToken = userManager.Find(new UserLoginInfo(id_token.Issuer, id_token.Subject));
                    if (userFoundWithIdToken != null)
                    {
                        if (!userFoundWithIdToken.Enabled)
                        {
                            HttpResponseMessage accountDisabledResponse = new HttpResponseMessage(HttpStatusCode.Forbidden);
                            accountDisabledResponse.Content = new StringContent("Your user account is currently disabled. All user accounts are disabled by default until they have been reviewed by the administrator.", Encoding.UTF8);

                            {
                                UsageLogHelper.RecordLoginFailureEvent(userFoundWithIdToken.Id, userFoundWithIdToken.Email, true, true, "Account is disabled", deviceType);
                            }

                            return accountDisabledResponse;
                        }

                        signinManager.SignIn(userFoundWithIdToken, /*staySignedIn*/ false, /*rememberBrowser*/ false);
                        HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

                        {
                            UsageLogHelper.RecordLoginEvent(userFoundWithIdToken.Id, userFoundWithIdToken.Email, true, true, deviceType);
                        }

                        return response;
                    }
                    else
                    {
                        string msg = string.Format("Received id token\r\n  Issuer: {0}\r\n  ProviderKey: {1}\r\n No correponding user found.\r\n DeviceType: {2}", id_token.Issuer, id_token.Subject, UsageLogHelper.SanitiseDeviceType(deviceType));
                        UsageLogHelper.AddUsageLogEntry("OidcSignIn", "NotFound", false, (int)LogSeverity.Warning, null, msg);

                        HttpResponseMessage noIdTokenMatchResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                        noIdTokenMatchResponse.Content = new StringContent("No user registered against this OpenID Connect login", Encoding.UTF8);

                        {
                            UsageLogHelper.RecordLoginFailureEvent(null, null, true, true, "No user found for OpenId Connect login", deviceType);
                        }

                        return noIdTokenMatchResponse;
                    }
                }
            }
            else
            {
                // This branch runs when the validated id_token has no issuer or sub. It returns
                // the same 404 as an unknown user.
                HttpResponseMessage noIdTokenProvidedResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                noIdTokenProvidedResponse.Content = new StringContent("No user registered against this OpenID Connect login", Encoding.UTF8);

                {
                    UsageLogHelper.RecordLoginFailureEvent(null, null, true, true, "No user found for OpenId Connect login", deviceType);
                }

                return noIdTokenProvidedResponse;
            }
        }

        private NameValueCollection ParseHttpContentAsFormData(HttpContent content)
        {
            // Blocks on the async read. Web API buffers the body here, which lets the raw-content
            // reread in GetLoginCookie see it again.
            return content.ReadAsFormDataAsync().Result;
        }

        /// <summary>
        /// Turns a top-level JSON object into name/value pairs. A body that is not valid JSON, or
        /// not an object, gives an empty collection instead of an error, so the caller then reports
        /// missing fields.
        /// </summary>
        private NameValueCollection ParseHttpContentAsJsonFormData(HttpContent content)
        {
            NameValueCollection nvcReturn = new NameValueCollection();

            // Extract the JSON from the request
            JObject jsonData = null;
            try
            {
                Task<Stream> t = content.ReadAsStreamAsync();
                t.Wait();

                using (Stream stream = t.Result)
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        using (JsonTextReader reader = new JsonTextReader(sr))
                        {
                            jsonData = JObject.Load(reader);
                        }
                    }
                }
            }
            catch
            {
                // Ignore parsing errors
            }

            if (jsonData != null && jsonData.Type != JTokenType.Null)
            {
                // Converting the JSON to NameValueCollection
                foreach (JProperty prop in jsonData.Properties())
                {
                    if (prop.Value.Type == JTokenType.String)
                    {
                        nvcReturn.Add(prop.Name, prop.Value.Value<string>());
                    }
                    else
                    {
                        // Convert the JSON value to a string in an attempt to get a string representation of the stored value.
                        // If the stored value is a JSON object or array then we probably won't be using that information
                        nvcReturn.Add(prop.Name, prop.Value + "");
                    }
                }
            }

            return nvcReturn;
        }

        /// <summary>
        /// Never returns null. A null collection, a blank key or a missing key gives an empty
        /// array, so FirstOrDefault() then yields null.
        /// </summary>
        public string[] GetValuesFromNvc(NameValueCollection nvc, string key)
        {
            string[] strReturn = new string[0];

            if (nvc != null && !string.IsNullOrWhiteSpace(key))
            {
                // GetValues returns every value posted under the key, so a field sent twice keeps
                // both. Callers take only the first one.
                strReturn = nvc.GetValues(key);

                if (strReturn == null)
                {
                    strReturn = new string[0];
                }
            }

            return strReturn;
        }
    }
}
