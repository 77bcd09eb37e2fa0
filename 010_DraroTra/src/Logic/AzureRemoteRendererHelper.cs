/*
 * Calls the remote rendering REST service synchronously: it checks app settings, obtains access
 * tokens, manages rendering sessions, starts, tracks and lists model conversions, and writes
 * conversion settings JSON. Most methods read the account id from app settings, create their own
 * HttpClient, add a bearer Authorization header and block on SendAsync, returning a bool with
 * results in ref parameters. Two endpoint styles exist side by side: an older path style with a v1
 * segment and a newer one with an api-version query and client-chosen GUID ids. A caller first
 * gets a token from GetAccessTokenForAzureRemoteRender and passes it to the session and conversion
 * methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Logic;
using DraroTra.EFModels;
using DraroTra.EFModels.Application;
using DraroTra.EFModels.Azure;

namespace DraroTra.Logic
{
    public static partial class AzureRemoteRendererHelper
    {
        /// <summary>
        /// Returns true when settings allow authenticating to the rendering account: either AD app
        /// credentials with the administrator role flag set to true, or a non-blank account key.
        /// message is cleared first and set only when false is returned, and its text depends on
        /// whether AD credentials were supplied.
        /// </summary>
        public static bool DoesWebConfigContainArrDetails(ref string message)
        {
            // Cleared up front so a true result always leaves message null, whatever the caller
            // passed in.
            message = null;

            bool b_arr_access = false;
            bool b_rra_adl = false;
            string rra_accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];
            string rra_domain = ConfigurationManager.AppSettings["RemoteRendererAccountDomain"];
            // The account id is the one setting needed by every route, so its absence fails before
            // any credentials are read.
            if (string.IsNullOrWhiteSpace(rra_accountId))
            {
                //                                            The name of the Remote Rendering Account
                message = string.Format("Azure Remote Rendering account Id was not provided in web config.");
                return false;
            }

            //  For Azure AD App
            // ------------------
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-dotnet-webapi-acquire-token-on-behalf-of
            // https://stackoverflow.com/questions/50099761/c-sharp-webapi-consume-client-access-token
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/v1-group-claims
            // https://developer.microsoft.com/en-us/office/blogs/get-access-token-and-user-information-with-azure-ad-and-office-js/
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-netcore-daemon
            bool b_called_azure_ad = false;

            string aad_tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_called_azure_ad = true;
            }
            if (b_called_azure_ad)
            {
                bool arr_acccess_role = false;
                // A missing or unparsable flag leaves the role false. A parsed value is copied
                // through, so an explicit "false" also turns the AD route off.
                if (bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasRemoteRenderingAdministratorRoleInRemoteRenderingAccount"], out b_rra_adl))
                {
                    arr_acccess_role = b_rra_adl;
                }
                if (b_called_azure_ad && arr_acccess_role)
                {
                    b_arr_access = true;
                }
            }
            // The account key is read only when the AD route is unavailable, so with both
            // configured the key is never checked here.
            if (!b_arr_access)
            {
                //                                                                              The key associated with the account
                string rra_accountKey = ConfigurationManager.AppSettings["RemoteRendererAccountKey"];
                if (!string.IsNullOrWhiteSpace(rra_accountKey))
                {
                    b_arr_access = true;
                }
                else if (!b_called_azure_ad)
                {
                    message = string.Format("Neither the Remote Rendering Account Key or login credentials for Azure AD were provided");
                }
                else
                {
                    message = string.Format("Login credentials for Azure AD were provided but roles are not known to have been asigned");
                }
            }

            return b_arr_access;
        }

        /// <summary>
        /// Exchanges a credential for a remote rendering access token at the account's STS
        /// endpoint. The credential is an AD token from the client-credential flow when the
        /// administrator role flag is set, otherwise the account id and key. On success accessToken
        /// comes from the AccessToken property and tokenExpiry is set one hour ahead. False is
        /// returned when no credential is available or the HTTP status is not a success.
        /// </summary>
        public static bool GetAccessTokenForAzureRemoteRender( ref string accessToken, ref DateTimeOffset? tokenExpiry, ref string error)
        {
            // Get account information from web config
            bool b_res = false;
            bool b_account_access = false;
            bool b_rra_adl = false;
            bool b_accountKey = false;
            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];
            string accountDomain = ConfigurationManager.AppSettings["RemoteRendererAccountDomain"];
            if (string.IsNullOrWhiteSpace(accountId))
            {
                //                                                The name of the Remote Rendering Account
                error = string.Format("Missing value for \"{0}\" in web config", "RemoteRendererAccountId");
                // error names the missing setting key, and no request is made.
                return false;
            }

            //  For Azure AD App
            // ------------------
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-dotnet-webapi-acquire-token-on-behalf-of
            // https://stackoverflow.com/questions/50099761/c-sharp-webapi-consume-client-access-token
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/v1-group-claims
            // https://developer.microsoft.com/en-us/office/blogs/get-access-token-and-user-information-with-azure-ad-and-office-js/
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-netcore-daemon
            bool b_called_azure_ad = false;

            string aad_tenantId     = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId     = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_called_azure_ad = true;
            }

            if (b_called_azure_ad)
            {
                bool arr_acccess_role = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasRemoteRenderingAdministratorRoleInRemoteRenderingAccount"], out b_rra_adl))
                {
                    arr_acccess_role = b_rra_adl;
                }
                if (b_called_azure_ad && arr_acccess_role)
                {
                    b_account_access = true;
                }
            }

            //                                                                    The key associated with the account
            string accountKey = ConfigurationManager.AppSettings["RemoteRendererAccountKey"];
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                b_accountKey = true;
            }

            // Create an access token
            string authorizationToken = null;
            // The AD route is tried first. If sign-in fails, error holds the reason, but the key
            // fallback below can still produce a credential.
            if (b_account_access)
            {
                string expiringToken_senderr = null;
                DateTimeOffset? expiringToken_expiry_senderr = null;
                string accessToken_senderr = null;
                if (GetAzureAdTokenUsingClientCredentialFlow(ref expiringToken_senderr, ref expiringToken_expiry_senderr, ref accessToken_senderr))
                {
                    authorizationToken = string.Format("Bearer {0}", expiringToken_senderr);
                }
                else
                {
                    error = string.Format("Failed to sign into Azure AD: {0}", accessToken_senderr);
                }
            }

            // Fall back to the account key when Azure AD could not be used
            if (authorizationToken == null)
            {
                if (b_accountKey)
                {
                    // Account-key form: for account id A and key K the header value is "Bearer
                    // A:K".
                    authorizationToken = string.Format("Bearer {0}:{1}", accountId, accountKey);
                }
                else if (error == null)
                {
                    // error is set here only when no AD sign-in message is already present, so the
                    // more specific AD failure text is kept.
                    error = "Neither AzureAdApp credentials or AccountKey was provided.";
                }
            }
            // Without any credential no token request is sent.
            if (authorizationToken == null)
            {
                return false;
            }

            // Get an access token
            var httpClient = new HttpClient();
            // The default STS host is used unless a custom account domain is configured; a domain
            // value D gives the host sts.D.
            string stsDomain = "https://sts.mixedreality.azure.com";
            if (accountDomain != null)
            {
                stsDomain = string.Format("https://sts.{0}", accountDomain);
            }
            // The token endpoint is per account, so the account id is part of the path.
            var url = string.Format("{0}/accounts/{1}/token", stsDomain, accountId);

            var tokenRequest = new HttpRequestMessage(HttpMethod.Get, url);

            // This header carries the AD token or the id:key pair chosen above, not the rendering
            // token that the method returns.
            tokenRequest.Headers.Add("Authorization", authorizationToken);

            // Create a timestamp to track when to refresh the token
            DateTimeOffset timestamp = DateTimeOffset.UtcNow;

            // Send the request
            var tokenReqResult = httpClient.SendAsync(tokenRequest, HttpCompletionOption.ResponseHeadersRead).Result;


            // Process the response
            if (tokenReqResult.IsSuccessStatusCode)
            {
                var response = new JObject();
                // The body is read as a stream and parsed as a single JSON object.
                using (var sr = new StreamReader(tokenReqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    response = (JObject)JToken.ReadFrom(reader);
                }
                // Null when the reply lacks the AccessToken property, while the method still goes
                // on to return true.
                accessToken = response.Properties().Where(a => a.Name == "AccessToken").Select(a => a.Value.Value<string>()).FirstOrDefault();


                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = tokenReqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                // Refresh the token 1 hour after the timestamp (tokens have a 24 hour lifetime)
                tokenExpiry = timestamp.AddHours(1);

                b_res = true;
            }

            return b_res;
        }

        // https://www.authenticationworks.com/Services/Office365/OAuth2ClientCredentialFlow.aspx
        public static bool GetAzureAdTokenUsingClientCredentialFlow(ref string azureAdToken, ref DateTimeOffset? tokenExpiry, ref string error)
        {
            bool b_success = false;

            // Get Azure AD information from web config
            string aad_tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];

            // Configure msal with Azure AD credentials of the application
            var options = new Microsoft.Identity.Client.ConfidentialClientApplicationOptions
            {
                ClientId    = aad_clientId,
                ClientName  = "DraroTra",
                ClientSecret = aad_clientSecret,
                TenantId    = aad_tenantId,
            };
            // Built from the same three app settings checked elsewhere; blank values are not
            // checked here, and the token request then fails and is reported through error.
            Microsoft.Identity.Client.IConfidentialClientApplication app = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.CreateWithApplicationOptions(options)
                .Build();

            // Request a Token from Azure AD
            string url = "https://sts.mixedreality.azure.com//.default";
            // A single scope ending in .default asks for the permissions already granted to the
            // app for that resource.
            string[] s_scopes = new string[] { url };

            Microsoft.Identity.Client.AuthenticationResult adResult = null;
            // Blocking on ExecuteAsync wraps failures in AggregateException, which the first catch
            // formats. The general catch covers exceptions thrown before the task exists.
            try
            {
                // Issue the HTTP call to federate and retrieve the token
                adResult = app.AcquireTokenForClient(s_scopes).ExecuteAsync().Result;
            }
            catch (AggregateException ae)
            {
                error = ExceptionUtility.WriteAggregateExceptionsToString(ae);
                return false;
            }
            catch (Exception ex)
            {
                error = ExceptionUtility.WriteExceptionToString(ex);
                return false;
            }

            // Check that we have a valid token back
            if (adResult != null)
            {
                b_success = true;
                azureAdToken = adResult.AccessToken;
                // ExtendedExpiresOn is the later of the two expiry times MSAL reports, and callers
                // receive it as the expiry.
                tokenExpiry = adResult.ExtendedExpiresOn;
            }

            return b_success;
        }


        /// <summary>
        /// Maps display names to region ids, building a new dictionary on each call. Callers check
        /// configured regions against Values, so a setting must be an id such as eastus, not a
        /// display name such as "East US".
        /// </summary>
        public static Dictionary<string, string> GetRegionsThatSupportArr()
        {
            Dictionary<string, string> d_regions = new Dictionary<string, string>()
            {
                { "Australia East", "australiaeast" },
                { "East US", "eastus" },
                { "East US 2", "eastus2" },
                { "Japan East", "japaneast" },
                { "North Europe", "northeurope" },
                { "South Central US", "southcentralus" },
                { "Southeast Asia", "southeastasia" },
                { "UK South", "uksouth" },
                { "West Europe", "westeurope" },
                { "West US 2", "westus2" }
            };
            return d_regions;
        }

        /// <summary>
        /// Older session API: POSTs to a create endpoint, and the service chooses the session id
        /// returned in sessionId. The preload list becomes a JSON array of model SAS URLs. On a
        /// non-success status the reason phrase goes to the console and sessionId is left
        /// unchanged.
        /// </summary>
        public static bool CreateAzureRemoteRenderingSession( string accessToken, string region, TimeSpan maxLeaseTimeSpan, string[] preloadModelSasUrls, string sessionSize, ref string sessionId )
        {
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            // Create a session
            var httpClient = new HttpClient();
            // The service host is per region, so region must be an id such as westus2 for the host
            // name to be valid.
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/v1/accounts/{1}/sessions/create", domain, accountId);

            // Request a rendering session
            JObject requestModel = new JObject
            {
                { "maxLeaseTime", maxLeaseTimeSpan },
                { "models", new JArray( preloadModelSasUrls ) },
                { "size", sessionSize }
            };
            // A TimeSpan value is written as its string form, so a lease of 90 minutes is sent as
            // "01:30:00".
            string jsonRequest = requestModel.ToString();

            var req = new HttpRequestMessage(HttpMethod.Post, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                Console.WriteLine(reqResult.ReasonPhrase);
            }
            else
            {
                var result = new JObject();
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    result = (JObject)JToken.ReadFrom(reader);
                }
                // Null when the reply has no sessionId property, even though the method then
                // returns true.
                sessionId = result.Properties().Where(a => a.Name == "sessionId").Select(a => a.Value.Value<string>()).FirstOrDefault();

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        /// <summary>
        /// Older session API: PATCHes the session with a new maximum lease time, written in the
        /// same hh:mm:ss text form as on creation. Returns true on any success status without
        /// reading the body.
        /// </summary>
        public static bool UpdateAzureRemoteRenderingSession(
                            string accessToken,
                            string region,
                            string sessionId,
                            TimeSpan maxLeaseTime)
        {
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/v1/accounts/{1}/sessions/{2}", domain, accountId, sessionId);

            // https://stackoverflow.com/questions/7570690/httpclient-and-patch-method
            // https://thomaslevesque.com/2016/03/12/patching-with-httpclient/
            JObject requestModel = new JObject
            {
                { "maxLeaseTime", maxLeaseTime }
            };
            string jsonRequest = requestModel.ToString();

            // The PATCH method is made from its verb string, because HttpMethod has no ready-made
            // property for it in every framework version.
            var req = new HttpRequestMessage(new HttpMethod("Patch"), url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                // The error body is parsed when it is a JSON object, and any other body is ignored.
                // The parsed result is discarded.
                var result = new JObject();
                try
                {
                    using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                    using (var reader = new JsonTextReader(sr))
                    {
                        result = (JObject)JToken.ReadFrom(reader);
                    }
                }
                catch { }
            }
            else
            {
                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        /// <summary>
        /// Lists sessions with the older API. On success resultJson holds the whole reply object;
        /// on failure it keeps the caller's value and nothing is logged or printed.
        /// </summary>
        public static bool GetCurrentAzureRemoteRenderingSessions( string accessToken, string region, ref JObject resultJson )
        {
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/v1/accounts/{1}/sessions", domain, accountId);

            var req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == true)
            {
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    resultJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }
        
        /// <summary>
        /// Reads one session's properties with the older API from a /properties sub-resource.
        /// resultJson is replaced only on success, and failures print the reason phrase to the
        /// console.
        /// </summary>
        public static bool GetAzureRemoteRenderingSessionProperties( string accessToken, string region, 
                                                                     string sessionId, ref JObject resultJson )
        {
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/v1/accounts/{1}/sessions/{2}/properties", domain, accountId, sessionId);

            var req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                Console.WriteLine(reqResult.ReasonPhrase);
            }
            else
            {
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    resultJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        /// <summary>
        /// Stops a session with the older API by deleting the session resource. No body is read,
        /// and success is the HTTP status alone.
        /// </summary>
        public static bool StopAnAzureRemoteRenderingSession(string accessToken, string region, string sessionId)
        {
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/v1/accounts/{1}/sessions/{2}", domain, accountId, sessionId);

            var req = new HttpRequestMessage(HttpMethod.Delete, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                Console.WriteLine(reqResult.ReasonPhrase);
            }
            else
            {
                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }



        // For API Version 2021-01-01
        public static bool CreateAzureRemoteRenderingSession_20210101(string accessToken, string region, TimeSpan maxLeaseTimeSpan, string sessionSize, ref string sessionId, ref JObject responseJson)
        {
            // Newer session API: the session id is a fresh GUID put in the URL, and the session is
            // created with PUT, so the caller has the id even when the request fails. The lease is
            // sent as whole minutes rather than as a time string.
            bool b_success = false;

            // The caller chooses the id of the new session
            sessionId = Guid.NewGuid().ToString();

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            // Create a session
            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            // The api-version query selects the newer contract, and its paths have no v1 segment.
            var url = string.Format("{0}/accounts/{1}/sessions/{2}?api-version=2021-01-01", domain, accountId, sessionId);

            // Rounded up, so a lease of 90 seconds (1.5 minutes) is requested as 2 minutes and a
            // partial minute is never cut short; 0 stays 0.
            int maxLeaseTimeMinutes = (int)Math.Ceiling(maxLeaseTimeSpan.TotalMinutes);
            JObject requestModel = new JObject
            {
                { "maxLeaseTimeMinutes", maxLeaseTimeMinutes },
                { "size", sessionSize }
            };
            string jsonRequest = requestModel.ToString();

            var req = new HttpRequestMessage(HttpMethod.Put, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                // On failure the body is read as text for the log. If that read fails the text
                // stays null, and the entry shows only the method, URL and reason.
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                // The log line holds the HTTP method, the full URL, the reason phrase and the
                // body, separated by line breaks.
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }
            else
            {
                // responseJson is replaced by the parsed reply, so on success the caller's object
                // is not reused.
                responseJson = new JObject();
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        // For API Version 2021-01-01
        public static bool GetAzureRemoteRenderingSessionProperties_20210101(string accessToken, string region, string sessionId, ref JObject responseJson)
        {
            // Reads one session with the newer API at the same URL used to create it, with GET
            // instead of PUT. responseJson is set only on success.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/accounts/{1}/sessions/{2}?api-version=2021-01-01", domain, accountId, sessionId);

            var req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }
            else
            {
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        // For API Version 2021-01-01
        public static bool GetCurrentAzureRemoteRenderingSessions_20210101(string accessToken, string region, ref JObject responseJson)
        {
            // Lists sessions with the newer API and returns the single reply page as is; the
            // caller handles any paging information inside it.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/accounts/{1}/sessions?api-version=2021-01-01", domain, accountId);

            var req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == true)
            {
                using (var sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (var reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }
            else
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }

            return b_success;
        }

        // For API Version 2021-01-01
        public static bool UpdateAzureRemoteRenderingSession_20210101(string accessToken, string region, string sessionId, TimeSpan maxLeaseTimeSpan)
        {
            // Changes the lease of an existing session with a PATCH to the same URL used for
            // creation. Minutes are rounded up as on creation, so 61 seconds becomes 2 minutes.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/accounts/{1}/sessions/{2}?api-version=2021-01-01", domain, accountId, sessionId);

            int maxLeaseTimeMinutes = (int)Math.Ceiling(maxLeaseTimeSpan.TotalMinutes);
            JObject requestModel = new JObject
            {
                { "maxLeaseTimeMinutes", maxLeaseTimeMinutes }
            };
            string jsonRequest = requestModel.ToString();

            var req = new HttpRequestMessage(new HttpMethod("Patch"), url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }
            else
            {
                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }

        // For API Version 2021-01-01
        public static bool StopAnAzureRemoteRenderingSession_20210101(string accessToken, string region, string sessionId)
        {
            // Stops a session with the newer API, which posts to the session's :stop action rather
            // than deleting the resource as the older API does; no body is sent.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            var url = string.Format("{0}/accounts/{1}/sessions/{2}/:stop?api-version=2021-01-01", domain, accountId, sessionId);

            var req = new HttpRequestMessage(HttpMethod.Post, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();

            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == false)
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }
            else
            {
                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }



        // For API Version 2020-04-02
        public static bool StartConversion_20200402_IfStorageAccountsLinkedToArrAccount(
                            string accessToken,
                            string inputStorageAccountName,
                            string inputBlobContainerName,
                            string inputFolderPath,       //e.g. @"input"
                            string inputAssetPath,        //e.g. assetFileName @"TheFireFoxCar.fbx"
                            string outputStorageAccountName,
                            string outputBlobContainerName, //e.g. RemoteRendererOutputBlobContainerName
                            string outputFolderPath,      //e.g. assetFileNameAsFolder, @"TheFireFoxCar"
                            string outputAssetFileName,   // e.g. assetFileName @"TheFireFoxCar.arrAsset"
                            ref string conversionId,
                            ref string error)
        {
            // Older conversion API for storage the rendering account can reach itself, so no SAS
            // is sent. The region is fixed to westus2, the service picks the conversion id, and on
            // failure error gets the reason phrase plus any error string from the body.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            // Start conversion
            var httpClient = new HttpClient();
            string remoteRenderingDas_region = "westus2";
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", remoteRenderingDas_region);
            string url = string.Format("{0}/v1/accounts/{1}/conversions/create", domain, accountId);

            // Folder paths get a trailing slash when one is missing: "input" becomes "input/",
            // "input/" is unchanged, and a null or blank path is left as is.
            if (!string.IsNullOrWhiteSpace(inputFolderPath) && (!inputFolderPath.EndsWith("/")))
            {
                inputFolderPath += "/";
            }
            if (!string.IsNullOrWhiteSpace(outputFolderPath) && (!outputFolderPath.EndsWith("/")))
            {
                outputFolderPath += "/";
            }

            JObject JsonInput = new JObject();
            JsonInput.Add("storageAccountName", inputStorageAccountName);
            JsonInput.Add("blobContainerName",  inputBlobContainerName);
            JsonInput.Add("folderPath",         inputFolderPath);
            JsonInput.Add("inputAssetPath", inputAssetPath);

            JObject JsonOutput = new JObject();
            JsonOutput.Add("storageAccountName", outputStorageAccountName);
            JsonOutput.Add("blobContainerName", outputBlobContainerName);
            JsonOutput.Add("folderPath", outputFolderPath);
            JsonOutput.Add("outputAssetFileName", outputAssetFileName);

            // Request a conversion
            JObject requestModel = new JObject
            {
                { "input", JsonInput },
                { "output", JsonOutput }
            };
            string jsonRequest = requestModel.ToString();


            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors(httpClient, req, ref error);

            // Process the response
            if (!reqResult.IsSuccessStatusCode)
            {
                // The body's error value is appended with no separator, e.g. the reason phrase
                // followed directly by the message. If the error is a JSON object, the string cast
                // throws, the empty catch swallows it, and only the reason phrase remains.
                error = reqResult.ReasonPhrase;
                // Try and get a better error message from the body of the response
                try
                {
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    if (task.Result.Length > 0)
                    {
                        JObject responseJson = new JObject();
                        responseJson = (JObject)JToken.Parse(task.Result);

                        string error_from_json = responseJson.Properties().Where(a => a.Name == "error").Select(a => (string)a.Value).FirstOrDefault();
                        if (error_from_json != null)
                            error = error + error_from_json;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                JObject result = new JObject();
                using (StreamReader sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    result = (JObject)JToken.ReadFrom(reader);
                }
                // The id comes from the reply's conversionId property and stays null when the
                // reply lacks it.
                conversionId = result.Properties().Where(a => a.Name == "conversionId").Select(a => (string)a.Value).FirstOrDefault();

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();
                
                b_success = true;
            }

            return b_success;
        }

        // For API Version 2020-04-02
        public static bool StartConversion_20200402_ProvidingSasUrlsForStorageAccounts(
                            string accessToken,
                            string inputStorageAccountName,
                            string inputBlobContainerName,
                            string inputFolderPath,       //e.g. @"input
                            string inputAssetPath,        //e.g. assetFileName @"TheFireFoxCar.fbx" or model id folder plus file name
                            string inputBlobContainerReadSasQueryString,
                            string outputStorageAccountName,
                            string outputBlobContainerName, //e.g. RemoteRendererOutputBlobContainerName
                            string outputFolderPath,      //e.g. assetFileNameAsFolder, @"TheFireFoxCar"
                            string outputAssetFileName,   // e.g. assetFileName @"TheFireFoxCar.arrAsset"
                            string outputBlobContainerWriteSasQueryString,
                            ref string conversionId,
                            ref string error)
        {
            // Same request shape as the linked-storage variant, but it posts to the
            // shared-access-signature endpoint with a read/list SAS for the input container and a
            // write SAS for the output container, both given as query strings.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            // Start conversion
            var httpClient = new HttpClient();
            string remoteRenderingDas_region = "westus2";
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", remoteRenderingDas_region);
            // The endpoint name differs from the linked-storage variant, and the SAS fields added
            // below are what this endpoint reads.
            string url = string.Format("{0}/v1/accounts/{1}/conversions/createwithsharedaccesssignature", domain, accountId);

            if (!string.IsNullOrWhiteSpace(inputFolderPath) && (!inputFolderPath.EndsWith("/")))
            {
                inputFolderPath += "/";
            }
            if (!string.IsNullOrWhiteSpace(outputFolderPath) && (!outputFolderPath.EndsWith("/")))
            {
                outputFolderPath += "/";
            }

            JObject JsonInput = new JObject();
            JsonInput.Add("storageAccountName", inputStorageAccountName);
            JsonInput.Add("blobContainerName",  inputBlobContainerName);
            JsonInput.Add("folderPath", inputFolderPath);
            JsonInput.Add("inputAssetPath",     inputAssetPath);
            JsonInput.Add("containerReadListSas", inputBlobContainerReadSasQueryString);

            JObject JsonOutput = new JObject();
            JsonOutput.Add("storageAccountName", outputStorageAccountName);
            JsonOutput.Add("blobContainerName",  outputBlobContainerName);
            JsonOutput.Add("folderPath", outputFolderPath);
            JsonOutput.Add("outputAssetFileName", outputAssetFileName);
            JsonOutput.Add("containerWriteSas", outputBlobContainerWriteSasQueryString);

            // Request a conversion
            JObject requestModel = new JObject
            {
                { "input", JsonInput },
                { "output", JsonOutput }
            };
            string jsonRequest = requestModel.ToString();


            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors(httpClient, req, ref error);

            // Process the response
            if (!reqResult.IsSuccessStatusCode)
            {
                error = reqResult.ReasonPhrase;
                // Try and get a better error message from the body of the response
                try
                {
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    if (task.Result.Length > 0)
                    {
                        JObject responseJson = new JObject();
                        responseJson = (JObject)JToken.Parse(task.Result);

                        string error_from_json = responseJson.Properties().Where(a => a.Name == "error").Select(a => (string)a.Value).FirstOrDefault();
                        if (error_from_json != null)
                            error = error + error_from_json;
                    }
                }
                catch(Exception ex)
                {
                }
            }
            else
            {
                JObject result = new JObject();
                using (StreamReader sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    result = (JObject)JToken.ReadFrom(reader);
                }
                conversionId = result.Properties().Where(a => a.Name == "conversionId").Select(a => (string)a.Value).FirstOrDefault();

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }


        // For API Version 2020-04-02
        public static bool CheckConversionStatus_20200402(string accessToken, string conversionId, ref string status, ref string error)
        {
            // Reads the reply body whatever the HTTP status, and returns true once any non-empty
            // JSON body is parsed, so true does not imply a success status. status and error are
            // then taken from that body.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string remoteRenderingDas_region = "westus2";
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", remoteRenderingDas_region);
            string url = string.Format("{0}/v1/accounts/{1}/conversions/{2}", domain, accountId, conversionId);

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors( httpClient, req, ref error );

            // Process the response
            // https://docs.microsoft.com/en-us/rest/api/mixedreality/remoterendering/conversions/get
                try
                {
                    // If sending failed, reqResult is null and the exception raised here is caught
                    // below, so error holds both the send failure and this exception text.
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    if (task.Result.Length > 0)
                    {
                        JObject responseJson = new JObject();
                        responseJson = (JObject)JToken.Parse(task.Result);

                        status = responseJson.Properties().Where(a => a.Name == "status").Select(a => (string)a.Value).FirstOrDefault();
                        // A non-object error value makes this cast throw; the catch then appends
                        // the exception text to error, and b_success stays false.
                        JObject responseError = responseJson.Properties().Where(a => a.Name == "error").Select(a => (JObject)a.Value).FirstOrDefault();


                        if (responseError != null)
                        {
                            // The error object is stored as indented JSON text so every field the
                            // service returned is kept.
                            error = JsonConvert.SerializeObject(responseError, Formatting.Indented);
                        }

                        // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                        var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                        b_success = true;
                    }
                }
                catch (Exception ex)
                {
                    string s_recordError = ExceptionUtility.WriteExceptionToString(ex);
                    error = error + s_recordError;
                }

            return b_success;
        }


        // For API Version 2020-04-02
        public static bool CheckAllConversionStatus_20210205(string accessToken, ref DataTable table, ref string error)
        {
            // Pages through the older list endpoint and collects Id, Status and serialized Error
            // for each conversion into a table. It uses the shared Global.HttpClient instead of a
            // new client. b_success turns true once any page parses, and table is assigned even
            // when later pages fail.
            bool b_success = false;

            HttpClient httpClient = Global.HttpClient;
            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];


            // Create a table to store all the conversion information.
            DataTable dt_conversionInfo = new DataTable("conversions");
            dt_conversionInfo.Columns.Add("Id", typeof(string));
            dt_conversionInfo.Columns.Add("Status", typeof(string));
            dt_conversionInfo.Columns.Add("Error", typeof(string));


            bool continueLoop = true;
            string nextLink = null;
            while (continueLoop)
            {
                string remoteRenderingDas_region = "westus2";
                string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", remoteRenderingDas_region);

                string url = string.Format("{0}/v1/accounts/{1}/conversions", domain, accountId);
                if (nextLink != null)
                {
                    // The next link from the previous page is passed as the skiptoken query value.
                    url = string.Format("{0}?skiptoken={1}", url, nextLink);
                }

                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);

                string authToken = string.Format("Bearer {0}", accessToken);
                req.Headers.Add("Authorization", authToken);

                // Send the request
                HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors(httpClient, req, ref error);

                // Only continue when the page names a next link
                continueLoop = false;

                // Process the response
                // https://docs.microsoft.com/en-us/rest/api/mixedreality/remoterendering/conversions/list
                try
                {
                    // continueLoop was cleared just before, so an exception raised before the
                    // nextLink check ends paging. An exception after that check leaves the loop as
                    // the nextLink value set it.
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    if (task.Result.Length > 0)
                    {
                        JObject responseJson = new JObject();
                        responseJson = (JObject)JToken.Parse(task.Result);

                        // Check if there are more conversions than this page holds
                        string s_nextLink = responseJson.Properties().Where(a => a.Name == "nextLink").Select(a => (string)a.Value).FirstOrDefault();
                        if (s_nextLink != null)
                        {
                            nextLink = s_nextLink;
                            continueLoop = true;
                        }
                        else
                        {
                            nextLink = null;
                            continueLoop = false;
                        }

                        // Iterate all the nodes in the page
                        JArray conversions = responseJson.Properties().Where(a => a.Name == "conversions").Select(a => (JArray)a.Value).FirstOrDefault();
                        foreach (JObject conversionInfo in conversions)
                        {
                            string id = conversionInfo.Properties().Where(a => a.Name == "conversionId").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            if (id == null)
                            {
                                // Falls back to the id property when a listing entry has no
                                // conversionId.
                                id = conversionInfo.Properties().Where(a => a.Name == "id").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            }
                            string status = conversionInfo.Properties().Where(a => a.Name == "status").Select(a => (string)a.Value).FirstOrDefault();
                            string s_error = null;
                            JObject responseError = conversionInfo.Properties().Where(a => a.Name == "error").Select(a => (JObject)a.Value).FirstOrDefault();
                            if (responseError != null)
                            {
                                s_error = JsonConvert.SerializeObject(responseError, Formatting.Indented);
                            }

                            // Add it to the table
                            DataRow row = dt_conversionInfo.Rows.Add();
                            row["Id"] = id;
                            row["Status"] = status;
                            row["Error"] = s_error;
                        }

                        // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                        string trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                        b_success = true;
                    }
                }
                catch (Exception ex)
                {
                    string s_recordError = ExceptionUtility.WriteExceptionToString(ex);
                    error = error + s_recordError;
                }
            }


            // The table is handed back whatever b_success is; it can be empty or hold only the
            // pages read before a failure.
            table = dt_conversionInfo;
            return b_success;
        }






        // For API Version 2021-01-01
        public static bool StartConversion_20210101(
                            string accessToken,
                            string inputStorageAccountName,
                            string inputBlobContainerName,
                            string inputFolderPath,       //e.g. @"input"
                            string inputAssetPath,        //e.g. assetFileName @"TheFireFoxCar.fbx"
                            string inputBlobContainerReadSasQueryString,
                            string outputStorageAccountName,
                            string outputBlobContainerName, //e.g. RemoteRendererOutputBlobContainerName
                            string outputFolderPath,      //e.g. assetFileNameAsFolder, @"TheFireFoxCar"
                            string outputAssetFileName,   // e.g. assetFileName @"TheFireFoxCar.arrAsset"
                            string outputBlobContainerWriteSasQueryString,
                            ref JObject responseJson,
                            ref string conversionId,
                            ref string error)
        {
            // Newer conversion API, used by the upload flow. It PUTs to a GUID-named conversion
            // whose settings hold inputLocation and outputLocation, each with the container URI,
            // an optional SAS, the blob prefix and the asset name. For prefix m1, input car.fbx
            // and output car.arrAsset, the service reads m1/car.fbx and writes m1/car.arrAsset.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            string remoteRenderingDas_region = ConfigurationManager.AppSettings["ArrConversionRegion"];
            string[] regions = GetRegionsThatSupportArr().Values.ToArray();
            // The same configured-region check as the upload flow's polling, so an unset or
            // unsupported region falls back to westus2 in both places.
            if ((remoteRenderingDas_region == null) || (!regions.Contains(remoteRenderingDas_region)))
            {
                // Fall back to West US 2 when no supported region was configured
                remoteRenderingDas_region = "westus2";
            }

            // Start conversion
            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", remoteRenderingDas_region);
            conversionId = Guid.NewGuid().ToString();   // Always create a new id. Can't try to reuse ids for the same model since ARR requires all ids to be unique
            string url = string.Format("{0}/accounts/{1}/conversions/{2}?api-version=2021-01-01", domain, accountId, conversionId);

            // A prefix such as m1 becomes m1/, so the prefix names that folder and does not also
            // cover blobs under m10/.
            if (!string.IsNullOrWhiteSpace(inputFolderPath) && (!inputFolderPath.EndsWith("/")))
            {
                inputFolderPath += "/";
            }
            if (!string.IsNullOrWhiteSpace(outputFolderPath) && (!outputFolderPath.EndsWith("/")))
            {
                outputFolderPath += "/";
            }

            JObject JsonInput = new JObject();
            string inputBlobContainerUrl = string.Format("https://{0}.blob.core.windows.net/{1}", inputStorageAccountName, inputBlobContainerName);
            JsonInput.Add("storageContainerUri", inputBlobContainerUrl);
            // A null SAS omits the key entirely; the linked-storage path relies on this, and the
            // service then uses the account's own storage access.
            if (inputBlobContainerReadSasQueryString != null)
                JsonInput.Add("storageContainerReadListSas", inputBlobContainerReadSasQueryString);
            JsonInput.Add("blobPrefix", inputFolderPath);
            JsonInput.Add("relativeInputAssetPath", inputAssetPath);

            JObject JsonOutput = new JObject();
            string outputBlobContainerUrl = string.Format("https://{0}.blob.core.windows.net/{1}", outputStorageAccountName, outputBlobContainerName);
            JsonOutput.Add("storageContainerUri", outputBlobContainerUrl);
            // The output SAS is omitted in the same way when null.
            if (outputBlobContainerWriteSasQueryString != null)
                JsonOutput.Add("storageContainerWriteSas", outputBlobContainerWriteSasQueryString);
            JsonOutput.Add("blobPrefix", outputFolderPath);
            // The key is outputAssetFilename with a lower-case n, unlike outputAssetFileName in
            // the older API.
            JsonOutput.Add("outputAssetFilename", outputAssetFileName);

            // Request a conversion
            JObject JsonSettings = new JObject();
            JsonSettings.Add("inputLocation", JsonInput);
            JsonSettings.Add("outputLocation", JsonOutput);

            JObject JsonRequest = new JObject();
            JsonRequest.Add("settings", JsonSettings);

            string jsonRequest = JsonRequest.ToString();


            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Write json into the request
            req.Content = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json");

            // Send the request
            HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors(httpClient, req, ref error);

            // Process the response
            if (!reqResult.IsSuccessStatusCode)
            {
                // error starts as the reason phrase, and responseJson receives the parsed error
                // body so the caller can inspect it too.
                error = reqResult.ReasonPhrase;
                // Try and get a better error message from the body of the response
                try
                {
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    if (task.Result.Length > 0)
                    {
                        responseJson = new JObject();
                        responseJson = (JObject)JToken.Parse(task.Result);

                        string error_from_json = responseJson.Properties().Where(a => a.Name == "error").Select(a => (string)a.Value).FirstOrDefault();
                        if (error_from_json != null)
                            error = error + error_from_json;
                    }
                }
                catch (Exception ex)
                {
                }

                // The body is read again as raw text for the log entry, separately from the parse
                // above.
                string msg_response = null;
                try
                {
                    Task<string> task = reqResult.Content.ReadAsStringAsync();
                    task.Wait();
                    msg_response = task.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" + 
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }
            else
            {
                responseJson = new JObject();
                using (StreamReader sr = new StreamReader(reqResult.Content.ReadAsStreamAsync().Result))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }
                // The generated id is replaced by the one in the reply. When the reply has neither
                // id nor conversionId, conversionId ends as null even though true is returned.
                conversionId = responseJson.Properties().Where(a => a.Name == "id").Select(a => (string)a.Value).FirstOrDefault();
                if(conversionId == null)
                {
                    // Some responses name the property conversionId instead of id
                    conversionId = responseJson.Properties().Where(a => a.Name == "conversionId").Select(a => (string)a.Value).FirstOrDefault();
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }

            return b_success;
        }


        public static bool GetConversionListings_20210101(string accessToken, string region, ref JObject responseJson)
        {
            // Fetches one page of the newer conversion listing. The caller gets the reply object,
            // including any next-link field, and handles paging itself.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            string url = string.Format("{0}/accounts/{1}/conversions?api-version=2021-01-01", domain, accountId);

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();
            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode == true)
            {
                // The stream task is awaited with Wait before its Result is read, so the reader
                // gets the whole content stream.
                var task2 = reqResult.Content.ReadAsStreamAsync();
                task2.Wait();
                using (var sr = new StreamReader(task2.Result))
                using (var reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }
            else
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }

            return b_success;
        }


        public static bool GetConversionProperties_20210101(string accessToken, string region, string conversionId, ref JObject responseJson)
        {
            // Reads one conversion by id with the newer API; the upload flow calls it on each
            // poll. responseJson is replaced only on success, and a failure is logged with the URL
            // and body.
            bool b_success = false;

            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            var httpClient = new HttpClient();
            string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);
            string url = string.Format("{0}/accounts/{1}/conversions/{2}?api-version=2021-01-01", domain, accountId, conversionId);

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);

            string authToken = string.Format("Bearer {0}", accessToken);
            req.Headers.Add("Authorization", authToken);

            // Send the request
            var task = httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            task.Wait();
            var reqResult = task.Result;

            // Process the response
            if (reqResult.IsSuccessStatusCode)
            {
                var task2 = reqResult.Content.ReadAsStreamAsync();
                task2.Wait();
                using (var sr = new StreamReader(task2.Result))
                using (var reader = new JsonTextReader(sr))
                {
                    responseJson = (JObject)JToken.ReadFrom(reader);
                }

                // Always reference track IDs by the variable provided in the HTTP response's `MS-CV` header
                var trackId = reqResult.Headers.GetValues("MS-CV").FirstOrDefault();

                b_success = true;
            }
            else
            {
                string msg_response = null;
                try
                {
                    Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                    task3.Wait();
                    msg_response = task3.Result;
                }
                catch { }

                string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                reqResult.ReasonPhrase + "\r\n" +
                (msg_response != null ? " " + msg_response : "")
                ;
                UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
            }

            return b_success;
        }


        public static bool GetConversionListings_20210101_all(string accessToken, string region, ref JArray conversions)
        {
            // Collects every conversion across pages into conversions, which is first replaced by
            // a new array. Paging follows the @nextLink property verbatim and stops on a missing
            // link, an empty body, a parse error or a non-success status. A parse error or a
            // non-success status sets the result false even when earlier pages were already added.
            bool b_success = false;
            conversions = new JArray();

            HttpClient httpClient = Global.HttpClient;
            string accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];

            bool continueLoop = true;
            bool firstLoop = true;      // The very first request uses the plain listing url, later requests use the next link
            string nextLink = null;
            while (continueLoop)
            {
                string domain = string.Format("https://remoterendering.{0}.mixedreality.azure.com", region);

                string url = string.Format("{0}/accounts/{1}/conversions?api-version=2021-01-01", domain, accountId);

                // After the first pass the base URL is replaced by the link the service returned,
                // which already carries any paging query.
                if ( (! firstLoop) && (nextLink != null))
                {
                    // The next link given by ARR is used verbatim as the url
                    url = nextLink;
                }

                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);

                string authToken = string.Format("Bearer {0}", accessToken);
                req.Headers.Add("Authorization", authToken);
                // Cleared after the first request, so every later pass can switch to the next
                // link.
                firstLoop = false;

                // Send the request
                string error = null;
                // The error text here is local to each pass and is never returned to the caller.
                HttpResponseMessage reqResult = SendHttpRequestReadResponseAndCatchErrors(httpClient, req, ref error);

                // Process the response
                if (reqResult.IsSuccessStatusCode == true)
                {
                    // Only continue when the page names a next link
                    continueLoop = false;
                    // https://docs.microsoft.com/en-us/rest/api/mixedreality/remoterendering/conversions/list
                    try
                    {
                        Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                        task3.Wait();
                        // An empty success body ends paging.
                        if (task3.Result.Length > 0)
                        {
                            JObject responseJson = new JObject();
                            responseJson = (JObject)JToken.Parse(task3.Result);

                            // Check if there are more conversions than this page holds
                            string s_nextLink = responseJson.Properties().Where(a => a.Name == "@nextLink").Select(a => (string)a.Value).FirstOrDefault();
                            if (s_nextLink != null)
                            {
                                nextLink = s_nextLink;
                                continueLoop = true;
                            }
                            else
                            {
                                nextLink = null;
                                continueLoop = false;
                            }

                            // Iterate all the nodes in the page
                            JArray conversionsInPage = responseJson.Properties().Where(a => a.Name == "conversions").Select(a => (JArray)a.Value).FirstOrDefault();
                            // Entries are appended in page order, so the array matches the order
                            // the service returned them across pages.
                            foreach (JObject conversionInfo_in_page in conversionsInPage)
                            {
                                conversions.Add(conversionInfo_in_page);
                            }

                            b_success = true;
                        }

                    }
                    catch (Exception ex)
                    {
                        string s_recordError = ExceptionUtility.WriteExceptionToString(ex);
                        error = error + s_recordError;
                        // A parse failure on any page marks the whole listing as failed and ends
                        // paging.
                        b_success = false;
                    }
                }
                else
                {
                    continueLoop = false;
                    b_success = false;

                    string msg_response = null;
                    try
                    {
                        Task<string> task3 = reqResult.Content.ReadAsStringAsync();
                        task3.Wait();
                        msg_response = task3.Result;
                    }
                    catch { }

                    string msg = "[" + req.Method.ToString() + "] " + url + "\r\n" +
                    reqResult.ReasonPhrase + "\r\n" +
                    (msg_response != null ? " " + msg_response : "")
                    ;
                    UsageLogHelper.AddUsageLogEntry("ARR", "ErrorResponse", true, (int)LogSeverity.Error, null, msg);
                }
            }

            return b_success;
        }

        /// <summary>
        /// Validates sceneGraphMode and axis, then writes only the non-null settings as indented
        /// JSON to outputStream. It returns false without writing anything when validation fails.
        /// singleSided true maps to SingleSided and false to DoubleSided in
        /// opaqueMaterialDefaultSidedness.
        /// </summary>
        public static bool CreateModelConversionSettingsJson20210419(
                    Stream outputStream,
                    float? scaling,
                    bool? recenterToOrigin,
                    bool? singleSided,
                    bool? gammaToLinearMaterial,
                    bool? gammaToLinearVertex,
                    string sceneGraphMode,
                    bool? generateCollisionMesh,
                    bool? unlitMaterials,
                    bool? fbxAssumeMetallic,
                    bool? deduplicateMaterials,
                    string[] axis,
                    string[] metadataKeys
                    )
        {

            bool inputValid = true;
            string[] sceneGraphModes = { "none", "static", "dynamic" };
            if (sceneGraphMode != null)
            {
                // Matching is case-sensitive, so "Dynamic" fails validation while null skips the
                // check and leaves the setting out.
                if (!sceneGraphModes.Contains(sceneGraphMode))
                    inputValid = false;
            }

            if (axis != null)
            {
                // Each entry must hold a sign followed by x, y or z, and together the entries must
                // mention all three axes. {"+x","-y","+z"} passes, {"+x","+x","+z"} fails for lack
                // of y, and "default" fails because it has no sign-letter pair.
                Regex regex_each = new Regex(@"[\+-][xyz]");
                if ((axis.Length != 3) ||
                    (axis.Select<string, bool>((string a) => { return regex_each.IsMatch(a); }).Any<bool>(a => a == false)) ||  // if any of the results are false from above then Compairing with == false to make it more clear mathmatically
                    (axis.Where<string>((string a) => { return a.Contains('x'); }).Any<string>() == false) ||
                    (axis.Where<string>((string a) => { return a.Contains('y'); }).Any<string>() == false) ||
                    (axis.Where<string>((string a) => { return a.Contains('z'); }).Any<string>() == false)
                    )
                {
                    inputValid = false;
                }
            }

            // Returning before any output means a false result leaves outputStream untouched.
            if (!inputValid)
                return false;

            JObject JsonSettings = new JObject();
            if (scaling != null)
                JsonSettings.Add("scaling", scaling);
            if (recenterToOrigin != null)
                JsonSettings.Add("recenterToOrigin", recenterToOrigin);
            if (singleSided != null)
                JsonSettings.Add("opaqueMaterialDefaultSidedness", singleSided.Value ? "SingleSided" : "DoubleSided");
            if (gammaToLinearMaterial != null)
                JsonSettings.Add("gammaToLinearMaterial", gammaToLinearMaterial);
            if (gammaToLinearVertex != null)
                JsonSettings.Add("gammaToLinearVertex", gammaToLinearVertex);
            if (sceneGraphMode != null)
                JsonSettings.Add("sceneGraphMode", sceneGraphMode);
            if (generateCollisionMesh != null)
                JsonSettings.Add("generateCollisionMesh", generateCollisionMesh);
            if (unlitMaterials != null)
                JsonSettings.Add("unlitMaterials", unlitMaterials);
            if (fbxAssumeMetallic != null)
                JsonSettings.Add("fbxAssumeMetallic", fbxAssumeMetallic);
            if (deduplicateMaterials != null)
                JsonSettings.Add("deduplicateMaterials", deduplicateMaterials);
            // A non-null axis has already passed the length check above, so it is written as a
            // three-item array.
            if ((axis != null) && (axis.Length == 3))
                JsonSettings.Add("axis", new JArray(axis));
            // An empty metadataKeys array is left out just like null.
            if ((metadataKeys != null) && (metadataKeys.Length > 0))
                JsonSettings.Add("metadataKeys", new JArray(metadataKeys));

            string jsonText = JsonConvert.SerializeObject(JsonSettings, Formatting.Indented);

            // leaveOpen true keeps outputStream usable after the writer is disposed, and disposing
            // flushes the text. With Encoding.UTF8 the writer also emits a byte order mark when
            // the stream starts at position 0.
            using (StreamWriter textWriter = new StreamWriter(outputStream, System.Text.Encoding.UTF8, 1024, true))
            {
                textWriter.Write(jsonText);
            }

            return true;
        }
    }
}
