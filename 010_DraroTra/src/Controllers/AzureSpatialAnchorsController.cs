/*
 * Web API endpoints that give signed-in clients Azure Spatial Anchors credentials as an XML
 * "Credentials" document. A static constructor checks the web config once, through
 * AzureSpatialAnchorsHelper.DoesWebConfigContainAsaDetails. Both endpoints return 501
 * NotImplemented before doing anything else if that check failed. AsaCredentials returns the
 * account id, key and domain straight from appSettings. AsaAccessToken asks the helper for a token
 * on each call and returns it with the account id and domain. Each success or failure is written
 * to the usage log under "ASA".
 */
using Microsoft.AspNet.Identity;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Xml;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    [RoutePrefix("AzureSpatialAnchors")]
    public class AzureSpatialAnchorsController : ApiController
    {
        private static string _saAccessToken = null;
        private static DateTimeOffset? _saAccessTokenExpiry = null;
        private static object _savedAccessTokenLock = new object();
        /// <summary>
        /// Set only once, by the static constructor, and never recomputed, so both endpoints are
        /// gated on the config as it stood when the type was first used.
        /// </summary>
        private static bool _haveAsaAccountInfo;

        static AzureSpatialAnchorsController()
        {
            // Load in any details from the web config
            string error = null;
            // The error text is discarded. The flag is true when an account id is set and there is
            // either a full AAD app login with the owner-role flag parsing as true, or a non-blank
            // account key.
            _haveAsaAccountInfo = AzureSpatialAnchorsHelper.DoesWebConfigContainAsaDetails(ref error);
        }

        private static void GetOrUpdateAsaAccessToken()
        {
            // Check whether we need to get/refresh an ARR access token
            bool needToGetNewToken = false;
            if (_saAccessToken == null)
            {
                needToGetNewToken = true;
            }
            else
            {
                if (_saAccessTokenExpiry.HasValue)
                {
                    DateTimeOffset tokenRefreshTime = _saAccessTokenExpiry.Value.AddMinutes(-15);
                    if (tokenRefreshTime.CompareTo(DateTimeOffset.Now) <= 0)
                    {
                        needToGetNewToken = true;
                    }
                }
                else
                {
                    needToGetNewToken = true;
                }
            }

            if (needToGetNewToken == true)
            {
                // Get an ARR access token for this user and store it.

                string accessToken = null;
                DateTimeOffset? tokenExpiry = null;
                string error = null;
                lock (_savedAccessTokenLock)
                {
                    bool gotToken = AzureRemoteRendererHelper.GetAccessTokenForAzureRemoteRender(ref accessToken, ref tokenExpiry, ref error);
                    if (gotToken == true)
                    {
                        _saAccessToken = accessToken;
                        _saAccessTokenExpiry = tokenExpiry;
                    }
                }
            }
        }

        [HttpGet]
        [Route("AsaCredentials")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetArrCredentials(HttpRequestMessage request)
        {
            // This runs before the anonymous-user check, so an unconfigured server answers 501 to
            // every caller, signed in or not.
            if (_haveAsaAccountInfo == false)
            {
                // If we didnt get a definitive instruction one way or the other we need to tell the client that we aren't configured for this and to use the other option
                string msg = "Missing ASA account info in web config.";
                string errorMessage = string.Format("Failed to get ASA credentials.\r\n{0}", msg);
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaCredentials", true, 3, User.Identity.GetUserId(), errorMessage);
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            HttpResponseMessage response = null;

            // Redirect anonomous users
            response = WebApiHelper.RedirectAnonymousUsers(User);
            // A non-null result is the response for an anonymous caller and is returned as is;
            // null means the caller may proceed.
            if (response != null)
            {
                return response;
            }

            string userName = User.Identity.GetUserName();
            string userId = User.Identity.GetUserId();

            // Check whether the ASA account info is available. If so return that immediately

            string accountId = ConfigurationManager.AppSettings["SpatialAnchorsAccountId"];
            string accountKey = ConfigurationManager.AppSettings["SpatialAnchorsAccountKey"];
            string accountDomain = ConfigurationManager.AppSettings["SpatialAnchorsAccountDomain"];
            // The config check can pass with AAD credentials alone and no key. Such a server lands
            // in the else branch and tells the client to switch to AsaAccessToken. Only id and key
            // are required here; the domain is passed through whatever its value.
            if (string.IsNullOrWhiteSpace(accountId) == false && string.IsNullOrWhiteSpace(accountKey) == false)
            {
                XmlDocument xmlResponse = new XmlDocument();
                XmlElement rootElement = XmlHelper.CreateElement(xmlResponse, "Credentials");
                xmlResponse.AppendChild(rootElement);
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccountId", accountId);
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccountKey", accountKey);
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccountDomain" ,accountDomain);

                string xmlString = XmlHelper.WriteXmlToString(xmlResponse, Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                // StringContent with only an encoding gives a text/plain; charset=utf-8 content
                // type, even though the body is XML.
                response.Content = new StringContent(xmlString, Encoding.UTF8);
                string successMessage = string.Format("Obtained ASA credentials for user '{0}' ({1}).", userId, userName);
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaCredentials", true, 3, userId, successMessage);
            }
            else
            {
                // The 501 here doubles as the signal that the client should call
                // /AzureSpatialAnchors/AsaAccessToken instead.
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorMessage = string.Format("Failed to get ASA credentials.\r\n{0}", "AsaAccountKey is required. Client should try calling HTTP [GET] /AzureSpatialAnchors/AsaAccessToken instead.");
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaCredentials", true, 3, userId, errorMessage);
            }            

            return response;
        }

        [HttpGet]
        [Route("AsaAccessToken")]
        [System.Web.Http.Cors.EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage GetArrAccessToken(HttpRequestMessage request)
        {
            if (_haveAsaAccountInfo == false)
            {
                // If we didnt get a definitive instruction one way or the other we need to tell the client that we aren't configured for this and to use the other option
                string msg = "Missing ASA account info in web config.";
                string errorMessage = string.Format("Failed to get ASA access token.\r\n{0}", msg);
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaAccessToken", true, 3, User.Identity.GetUserId(), errorMessage);
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            HttpResponseMessage response = null;

            // Redirect anonomous users
            response = WebApiHelper.RedirectAnonymousUsers(User);
            if (response != null)
            {
                return response;
            }

            string userName = User.Identity.GetUserName();
            string userId = User.Identity.GetUserId();

            string accountId = ConfigurationManager.AppSettings["SpatialAnchorsAccountId"];
            string accountDomain = ConfigurationManager.AppSettings["SpatialAnchorsAccountDomain"];

            string accessToken = null;
            DateTimeOffset? tokenExpiry = null;
            string error = null;
            // A new token is requested on every call and nothing is cached here. The helper first
            // tries an AAD client-credential token when the owner-role flag is true. If it gets
            // none, it uses "accountId:accountKey" as the bearer value. It then exchanges that
            // value at the sts endpoint for the account. On success tokenExpiry is the request
            // time plus one hour.
            bool gotToken = AzureSpatialAnchorsHelper.GetAccessTokenForSpatialAnchors(ref accessToken, ref tokenExpiry, ref error);
            if(gotToken == true)
            {
                XmlDocument xmlResponse = new XmlDocument();
                XmlElement rootElement = XmlHelper.CreateElement(xmlResponse, "Credentials");
                xmlResponse.AppendChild(rootElement);
                // Unlike AsaCredentials, the account key is never sent in this response, only the
                // token.
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccountId", accountId);
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccountDomain", accountDomain);
                XmlHelper.CreateAndAddChildElement(xmlResponse, rootElement, "AccessToken", accessToken);

                string xmlString = XmlHelper.WriteXmlToString(xmlResponse, Encoding.UTF8);

                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent(xmlString, Encoding.UTF8);
                // "R" gives the RFC 1123 form, for example "Tue, 10 Jun 2025 14:00:00 GMT". If
                // there is no expiry, the null argument formats as an empty string, so the message
                // ends right after "({1}).".
                string successMessage = string.Format("Obtained ASA access token for user '{0}' ({1}).{2}", userId, userName, tokenExpiry.HasValue ? string.Format(" Expires at {0}.", tokenExpiry.Value.ToString("R")) : null);
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaAccessToken", true, 3, userId, successMessage);
            }            
            else
            {
                // Failure also returns 501. The helper's error text, such as a missing account id
                // or an AAD sign-in failure, goes only to the usage log and not to the client.
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                string errorMessage = string.Format("Failed to get ASA access token.\r\n{0}", error);
                UsageLogHelper.AddUsageLogEntry("ASA", "AsaAccessToken", true, 3, userId, errorMessage);
            }
            
            return response;
        }        
    }
}
