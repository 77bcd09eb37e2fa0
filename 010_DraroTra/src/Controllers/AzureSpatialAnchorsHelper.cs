using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using Microsoft.Identity.Client;
using DraroTra.Logic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace DraroTra.Controllers
{
    public static class AzureSpatialAnchorsHelper
    {
        /// <summary>
        /// Determines whether there is sufficient information in the web config for Theorem to be able to provision ASA accounts.
        /// That is the main web config contains the Azure AD Tenant Id, Application Client Id, and Application Client Secret
        /// and
        /// either the AzureAdAppHasSpatialAnchorsAccountOwnerRoleInSpatialAnchorsAccountAccount flag is true
        /// or
        /// an ASA account key has been provided by the end user
        /// </summary>
        public static bool DoesWebConfigContainAsaDetails(ref string message)
        {
            // Returns true only if the account id is set and either the AAD trio plus an owner
            // flag of true, or a non-blank account key, is present. message is null on success and
            // set on every false path.
            bool asaCredsAvailable = false;

            // Initialize the return error message as null by default
            message = null;

            // This flag indicates whether the AAD app has access to the ASA account or not
            bool appHasAccessToAsaAccount = false;

            // Get the AAD application credentials
            string accountId = ConfigurationManager.AppSettings["SpatialAnchorsAccountId"];
            string accountDomain = ConfigurationManager.AppSettings["SpatialAnchorsAccountDomain"];
            if ( string.IsNullOrWhiteSpace(accountId) )
            {
                message = "Azure Spatial Anchors account Id was not provided in web config.";
                return false;
            }

            bool haveAadCredentials = false;
            string tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ( string.IsNullOrWhiteSpace(tenantId) == false && string.IsNullOrWhiteSpace(clientId) == false && string.IsNullOrWhiteSpace(clientSecret) == false )
            {
                haveAadCredentials = true;
            }

            if (haveAadCredentials == true)
            {
                // If we have AAD credentials, we check the setting for the roll flag
                bool parsed = false;
                // bool.TryParse is case-insensitive and ignores surrounding whitespace. A missing
                // or unparseable value leaves the flag false.
                if (bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasSpatialAnchorsAccountOwnerRoleInSpatialAnchorsAccountAccount"], out parsed) == true)
                {
                    appHasAccessToAsaAccount = parsed;
                }

                // If we didnt get true, then the AAD credentials alone aren't enough
                if (haveAadCredentials == true && appHasAccessToAsaAccount == true)
                {
                    asaCredsAvailable = true;
                }
            }

            // The account key is a fallback, checked only when the AAD route is not usable.
            if (asaCredsAvailable == false)
            {
                // We still havent found any credentials, check for an ASA account key
                string accountKey = ConfigurationManager.AppSettings["SpatialAnchorsAccountKey"];
                if (string.IsNullOrWhiteSpace(accountKey) == false)
                {
                    asaCredsAvailable = true;
                }
                else
                {
                    if(haveAadCredentials == false)
                    {
                        message = "Neither the Spatial Anchors Account Key or login credentials for Azure AD were provided";
                    }
                    else
                    {
                        message = "Login credentials for Azure AD were provided but roles are not known to have been asigned";
                    }
                }
            }

            return asaCredsAvailable;
        }

        /// <summary>
        /// Gets an access token for ASA, using whichever credentials are available.
        /// Will try and use the AAD credentials to log into ASA, if those are not available it will use the ASA account key
        /// </summary>
        /// <returns>True if an access token was obtained, false otherwise</returns>
        public static bool GetAccessTokenForSpatialAnchors(ref string accessToken, ref DateTimeOffset? tokenExpiry, ref string error)
        {
            // Initialize the return vars
            bool gotToken = false;
            // accessToken and tokenExpiry are assigned only when the STS call succeeds. A false
            // result can leave error null, if the STS answered with a non-success status.
            bool haveAadCredentials = false;
            bool haveAsaAccountKey = false;
            bool appHasAccessToAsaAccount = false;

            // Get the AAD application credentials
            string accountId = ConfigurationManager.AppSettings["SpatialAnchorsAccountId"];
            string accountDomain = ConfigurationManager.AppSettings["SpatialAnchorsAccountDomain"];
            if ( String.IsNullOrWhiteSpace(accountId) == true )
            {
                error = string.Format("Missing value for \"{0}\" in web config", "SpatialAnchorsAccountId");
                return false;
            }

            bool useAzureAdCreds = false;
            string tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if (string.IsNullOrWhiteSpace(tenantId) == false && string.IsNullOrWhiteSpace(clientId) == false && string.IsNullOrWhiteSpace(clientSecret) == false)
            {
                useAzureAdCreds = true;
            }

            // So if we have have AAD credentials...see if they are enough
            if (useAzureAdCreds == true)
            {
                // Determine if this app is a ASA account owner. If so we should be able to use AAD creds to obtain an auth token
                bool parsed = false;
                // This flag logic must match DoesWebConfigContainAsaDetails, or the controller's
                // static check and this method disagree about which credentials apply.
                if (bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasSpatialAnchorsAccountOwnerRoleInSpatialAnchorsAccountAccount"], out parsed) == true)
                {
                    appHasAccessToAsaAccount = parsed;
                }

                if(useAzureAdCreds == true && appHasAccessToAsaAccount == true)
                {
                    // Use AAD credentials to get an auth token for ASA
                    haveAadCredentials = true;
                }
            }

            // Check for an account key - we don't normally want to use this
            // Only use this option if you haven't granted this app the owner role inside the ASA account
            string accountKey = ConfigurationManager.AppSettings["SpatialAnchorsAccountKey"];
            if (string.IsNullOrWhiteSpace(accountKey) == false)
            {
                haveAsaAccountKey = true;
            }
            
            string authHeaderValue = null;
            // AAD is tried first. If sign-in fails, error keeps that text even when the
            // account-key fallback below later succeeds and the method returns true.
            if(haveAadCredentials == true)
            {
                // Get an auth token for AAD
                string aadAuthToken = null;
                DateTimeOffset? aadTokenExpiry = null;
                string aadError = null;
                bool gotAadToken = AzureSpatialAnchorsHelper.GetAzureAdTokenUsingClientCredentialFlow(ref aadAuthToken, ref aadTokenExpiry, ref aadError);
                if (gotAadToken)
                {
                    authHeaderValue = string.Format("Bearer {0}", aadAuthToken);
                }
                else
                {
                    error = string.Format("Failed to sign into Azure AD: {0}", aadError);
                }
            }

            if (authHeaderValue == null)
            {
                // If we didnt get an AAD token, try using the ASA account key instead
                if (haveAsaAccountKey == true)
                {
                    // Account-key form is "Bearer {accountId}:{accountKey}", sent to the same STS
                    // token endpoint as an AAD token.
                    authHeaderValue = string.Format("Bearer {0}:{1}", accountId, accountKey);
                }
                else
                {
                    // We may have more of an error message from the above AAD failure, if so don't overwrite it
                    if (error == null)
                    {
                        error = "Neither AzureAdApp credentials or AccountKey was provided.";
                    }
                }
            }

            if (authHeaderValue == null)
            {
                // We couldn't find an AAD token (app lacks roles etc), and we don't have an ASA account key
                return false;
            }

            // Otherwise we can get an authentication token from ASA
            HttpClient httpClient = new HttpClient();

            // Construct a URI to locate the MCV Account Info Service
            // Default is: https://sts.mixedreality.azure.com/accounts/{accountId}/token
            string serviceUrl = "https://sts.mixedreality.azure.com";
            // Only a missing setting falls back to the default host. A domain of
            // "mixedreality.azure.com" yields the same URL as the default.
            if (accountDomain != null)
            {
                serviceUrl = string.Format("https://sts.{0}", accountDomain);
            }

            string uri = string.Format("{0}/accounts/{1}/token", serviceUrl, accountId);
            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, uri);
            httpRequest.Headers.Add("Authorization", authHeaderValue);

            // Save down the current time
            DateTimeOffset currentUtcTime = DateTimeOffset.UtcNow;

            // Make the request
            Task<HttpResponseMessage> httpTask = httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
            // Blocks the request thread. A network failure surfaces as an AggregateException that
            // is not caught here and reaches the caller.
            httpTask.Wait();
            HttpResponseMessage httpResponse = httpTask.Result;

            if (httpResponse.IsSuccessStatusCode)
            {
                // Parse the account info out of the JSON doc
                JObject jsonResponse = new JObject();
                Task<System.IO.Stream> responseStreamTask = httpResponse.Content.ReadAsStreamAsync();
                responseStreamTask.Wait();
                using (var streamReader = new System.IO.StreamReader(responseStreamTask.Result))
                {
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        // The cast throws if the body is JSON but not an object.
                        jsonResponse = (JObject)JToken.ReadFrom(jsonReader);
                    }
                }

                // If the body has no "AccessToken" property, accessToken is null while the method
                // still returns true.
                accessToken = jsonResponse.Properties().Where(a => a.Name == "AccessToken").Select(a => a.Value.Value<string>()).FirstOrDefault();

                // We could also get this from the header
                string msCvHeaderValue = httpResponse.Headers.GetValues("MS-CV").FirstOrDefault();

                // The expiry is fixed at one hour after the request started, not read from the
                // response. A request sent at 10:00Z gives 11:00Z.
                tokenExpiry = currentUtcTime.AddHours(1);

                gotToken = true;
            }

            return gotToken;
        }

        /// <summary>
        /// Gets an Azure AD access token using the AAD app id. See the BriveVel web config for propery names that are used.
        /// </summary>
        public static bool GetAzureAdTokenUsingClientCredentialFlow(ref string azureAdToken, ref DateTimeOffset? tokenExpiry, ref string error)
        {
            bool gotToken = false;

            // With client credentials, ".default" requests the permissions already granted to the
            // app rather than listing individual scopes.
            const string ARR_SCOPE = "https://sts.mixedreality.azure.com//.default";

            var AAD_TENANT_ID = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            var CLIENT_ID = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            var CLIENT_SECRET = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];

            ConfidentialClientApplicationOptions confidentialClientApplicationOptions = new ConfidentialClientApplicationOptions()
            {
                ClientId = CLIENT_ID,
                ClientName = "DraroTra",
                ClientSecret = CLIENT_SECRET,
                TenantId = AAD_TENANT_ID
            };

            // A new client is built per call, so MSAL's in-memory token cache is not reused
            // between calls.
            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder.CreateWithApplicationOptions(confidentialClientApplicationOptions)
                .Build();
            string[] scopes = new string[] { ARR_SCOPE };

            AuthenticationResult result = null;

            try
            {
                // Wait wraps failures in AggregateException, which is caught first. Anything
                // thrown outside the task falls to the general catch.
                Task<AuthenticationResult> authenticationResultTask = app.AcquireTokenForClient(scopes).ExecuteAsync();
                authenticationResultTask.Wait();
                result = authenticationResultTask.Result;
            }
            catch (AggregateException ex)
            {
                error = ExceptionUtility.WriteAggregateExceptionsToString(ex);
            }
            catch (Exception ex)
            {
                error = ExceptionUtility.WriteExceptionToString(ex);
            }

            // result stays null after either catch, so outputs are assigned only on success. error
            // is set only when an exception occurred.
            if (result != null)
            {
                gotToken = true;
                azureAdToken = result.AccessToken;
                tokenExpiry = result.ExpiresOn;
            }

            return gotToken;
        }        
    }
}
