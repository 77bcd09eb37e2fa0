/*
 * Provides a Web API for Azure Remote Rendering (ARR). It manages rendering sessions, lists and
 * deletes blobs in a configured input and output storage container, starts model conversions, and
 * keeps conversion logs and model-to-blob SAS URL mappings in the application database. Three
 * static flags are set once from web.config when the type loads, and actions return 501 Not
 * Implemented when the details they need were missing. Every action that calls the ARR REST
 * helpers first calls GetOrUpdateArrAccessToken, which refreshes a shared static token that all
 * requests read. Converted models flow in a fixed order: RestartConversionOnInput writes a
 * .arrAsset next to the input's folder path in the output container, RecheckConversionStatus
 * records a RemoteRenderableModel with a 7-day SAS URL once ARR reports success, and the
 * RegenerateBlobSas routes later refresh that URL.
 */
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using CredentialManagement;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Jwt;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.Extensions;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Azure;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.Machine;
using DraroTra.EFModels.Messages;
using DraroTra.Logic;
using DraroTra.Providers;
using FB = Common.FileBrowserServices;
using GP = DraroTra.Logic.GraphicsPipelineProcessingHelpers;
using IISAdmin = Microsoft.Web.Administration;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Most actions open with a configuration gate and then an authorization gate; a non-null
    /// response from a WebApiHelper gate is returned unchanged. Management actions require the
    /// Admin or SubAdmin role, while the SAS, mapping and conversion actions only pass the
    /// anonymous-user check. The ConversionLogs and ModelIdSasUrls actions read only the database
    /// and have no configuration gate.
    /// </summary>
    [RoutePrefix("AzureRemoteRendering")]
    public class AzureRemoteRenderingController : ApiController
    {
        /// <summary>
        /// Process-wide ARR access token shared by all requests and threads. It is null until the
        /// first successful fetch, and actions read it directly after calling
        /// GetOrUpdateArrAccessToken.
        /// </summary>
        static string _rrAccessToken = null;
        /// <summary>
        /// Expiry of the cached token. When it is null but a token exists, the token is treated as
        /// valid indefinitely and is never renewed.
        /// </summary>
        static DateTimeOffset? _rrAccessTokenExpiry = null;
        /// <summary>
        /// Held only while a new token is fetched and the token and expiry fields are written, so
        /// concurrent refreshes run one at a time.
        /// </summary>
        static object _savedAccessTokenLock = new object();

        /// <summary>
        /// Set by the static constructor and never changed afterwards. The session, conversion and
        /// ArrConversions actions require it.
        /// </summary>
        static bool _haveArrAccountInfo = false;
        /// <summary>
        /// True when web.config holds the ARR storage details. The blob listing, deletion and
        /// RegenerateBlobSas actions require it.
        /// </summary>
        static bool _haveArrStorageAccountInfo = false;
        /// <summary>
        /// Filled through the ref argument of the storage check. The SAS-producing PATCH and POST
        /// routes require it in addition to an account flag.
        /// </summary>
        static bool _canMakeSasUrls = false;
        /// <summary>
        /// Runs once per application domain, before the first request reaches this controller type,
        /// so the three flags reflect web.config as it was at that moment.
        /// </summary>
        static AzureRemoteRenderingController()
        {
            // Both checks write messages into this variable, but only their boolean results are
            // kept.
            string error = null;
            _haveArrAccountInfo = AzureRemoteRendererHelper.DoesWebConfigContainArrDetails(ref error);
            _haveArrStorageAccountInfo = AzureRemoteRendererHelper.DoesWebConfigContainArrStorageDetails(ref error, ref _canMakeSasUrls);
        }

        /// <summary>
        /// Decides whether the cached token can still be used and otherwise fetches a new one. If
        /// the fetch fails, the fields keep their previous values (possibly null), and the caller
        /// still passes that value to the ARR helper, whose own result then decides the outcome.
        /// </summary>
        private static void GetOrUpdateArrAccessToken()
        {
            bool haveAccessToken = false;
            // With no token cached, a fetch is always needed, whatever the expiry holds.
            if (_rrAccessToken == null)
                haveAccessToken = false;
            else
            {
                // A known expiry is checked against a 15-minute safety margin. An unknown expiry
                // keeps the existing token.
                if (_rrAccessTokenExpiry.HasValue)
                {
                    // Renew the token well before the expiration time, in case the time on one machine is diff from the time on the other
                    var renewalTime = _rrAccessTokenExpiry.Value;
                    // Example: with an expiry at 10:00 the renewal time is 9:45. At 9:50 CompareTo
                    // returns a value ≤ 0, so a new token is fetched. At 9:30 the cached token is
                    // kept.
                    renewalTime = renewalTime.AddMinutes(-15);
                    if (renewalTime.CompareTo(DateTimeOffset.Now) <= 0)
                    {
                        haveAccessToken = false;
                    }
                    else
                    {
                        haveAccessToken = true;
                    }
                }
                else
                    haveAccessToken = true;
            }

            if (!haveAccessToken)
            {
                string accessToken = null;
                DateTimeOffset? accessTokenExpiry = null;
                string error = null;
                // The lock covers the helper call and both assignments, so the token and its
                // expiry are always replaced as a pair.
                lock (_savedAccessTokenLock)
                {
                    // Both fields change only on success. A failed fetch leaves the old token in
                    // place for this and later requests.
                    if (AzureRemoteRendererHelper.GetAccessTokenForAzureRemoteRender(ref accessToken, ref accessTokenExpiry, ref error))
                    {
                        _rrAccessToken = accessToken;
                        _rrAccessTokenExpiry = accessTokenExpiry;
                    }
                }
            }
        }

        /// <summary>
        /// Lists ARR sessions from every ARR-capable region, or from one region named in the query,
        /// and returns them as a table in JSON or XML.
        /// </summary>
        [HttpGet, Route("Sessions"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetActiveRemoteRendererSessions(HttpRequestMessage request)
        {
            // Without ARR account details the endpoint reports 501 rather than attempting any ARR
            // call.
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }
            // Restricted to the Admin and SubAdmin roles. Any response the helper builds, such as
            // a redirect, is returned instead of data.
            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            // -1 means the client gave no limit or offset. Both must be set for the response to be
            // flagged as paged.
            int limit = -1;
            int offset = -1;
            string sortColumn = "ModifiedDate";
            string sortOrder = "desc";
            string search = null;
            Dictionary<string, object> parsedToken = null;
            // Parses Bootstrap Table style query values. In this action, only limit and offset
            // affect the output, and only through the paged flag; the session rows are neither
            // sorted nor sliced.
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortColumn, ref sortOrder, ref search, ref parsedToken);
            // A blank sort column or order from the query is replaced with the defaults again.
            if (string.IsNullOrWhiteSpace(sortColumn))
            {
                sortColumn = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var parameters = request.GetQueryNameValuePairs();
            // The query key is matched case-insensitively, so "Region" and "region" both work. The
            // first match wins.
            var region = parameters.Where(a => string.Compare(a.Key, "region", true) == 0).Select(a => a.Value).FirstOrDefault();

            // The token must be refreshed before _rrAccessToken is read in the region loop below.
            GetOrUpdateArrAccessToken();

            {
                // The column set fixes the shape of the JSON or XML returned. Columns missing from
                // a session stay at their zero or default values, as described below.
                DataTable dt = new DataTable();
                dt.Columns.Add("Id", typeof(string));
                dt.Columns.Add("Region", typeof(string));
                dt.Columns.Add("CreationTime", typeof(DateTime));
                dt.Columns.Add("ArrInspectorPort", typeof(int));
                dt.Columns.Add("HandshakePort", typeof(int));
                dt.Columns.Add("ElapsedTimeMinutes", typeof(int));
                dt.Columns.Add("Hostname", typeof(string));
                dt.Columns.Add("MaxLeaseTimeMinutes", typeof(int));
                dt.Columns.Add("Size", typeof(string));
                dt.Columns.Add("Status", typeof(string));
                dt.Columns.Add("Teraflops", typeof(double));
                dt.Columns.Add("Error", typeof(string));

                // Uses the values of the supported-region dictionary. A region from the query
                // replaces the whole list without being checked against it; for example,
                // ?region=eastus queries only eastus.
                var supportedRegions = AzureRemoteRendererHelper.GetRegionsThatSupportArr().Values.ToArray();
                if (region != null)
                    supportedRegions = new string[] { region };
                foreach (var rgn in supportedRegions)
                {
                    JObject resultObject = null;
                    // One ARR call per region. A region whose call fails adds no rows and no error
                    // row, so a partial outage looks like fewer sessions.
                    if (AzureRemoteRendererHelper.GetCurrentAzureRemoteRenderingSessions_20210101(_rrAccessToken, rgn, ref resultObject))
                    {
                        // Only the top-level "sessions" array is enumerated, and each element
                        // becomes one row.
                        foreach (JObject v in resultObject.Properties().Where(a => a.Name == "sessions")
                            .Select(a => a.Value.Value<JArray>()).FirstOrDefault())
                        {
                            // The Region column comes from the loop variable, not from the session
                            // JSON, so each row records the region it was queried from.
                            DataRow dr = dt.Rows.Add();
                            dr["Region"] = rgn;
                            // Properties are matched by exact, case-sensitive name. If an int
                            // property is missing, FirstOrDefault yields 0, and a missing
                            // creationTime yields DateTime.MinValue.
                            dr["Id"] = v.Properties().Where(a => a.Name == "id").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            dr["CreationTime"] = v.Properties().Where(a => a.Name == "creationTime").Select(a => a.Value.Value<DateTime>()).FirstOrDefault();
                            dr["ArrInspectorPort"] = v.Properties().Where(a => a.Name == "arrInspectorPort").Select(a => a.Value.Value<int>()).FirstOrDefault();
                            dr["HandshakePort"] = v.Properties().Where(a => a.Name == "handshakePort").Select(a => a.Value.Value<int>()).FirstOrDefault();
                            dr["ElapsedTimeMinutes"] = v.Properties().Where(a => a.Name == "elapsedTimeMinutes").Select(a => a.Value.Value<int>()).FirstOrDefault();
                            dr["Hostname"] = v.Properties().Where(a => a.Name == "hostname").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            dr["MaxLeaseTimeMinutes"] = v.Properties().Where(a => a.Name == "maxLeaseTimeMinutes").Select(a => a.Value.Value<int>()).FirstOrDefault();
                            dr["Size"] = v.Properties().Where(a => a.Name == "size").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            dr["Status"] = v.Properties().Where(a => a.Name == "status").Select(a => a.Value.Value<string>()).FirstOrDefault();
                            // Teraflops is read as float and widened into the double column, so it
                            // carries float precision.
                            dr["Teraflops"] = v.Properties().Where(a => a.Name == "teraflops").Select(a => a.Value.Value<float>()).FirstOrDefault();
                            // An error object is stored as indented JSON text. Sessions without an
                            // error leave the column as DBNull.
                            var error = v.Properties().Where(a => a.Name == "error").Select(a => JsonConvert.SerializeObject(a.Value.Value<JObject>(), Newtonsoft.Json.Formatting.Indented)).FirstOrDefault();
                            if (error != null)
                                dr["Error"] = error;
                        }
                    }
                }

                // The total covers all queried regions and is passed to the response helper as the
                // record count.
                int recordCount = dt.Rows.Count;

                if (outputFormat.Contains("application/json"))
                {
                    // The paged flag is true only when both limit and offset were supplied. The
                    // table itself is always returned whole.
                    bool pagedResults = limit != -1 && offset != -1;
                    return WebApiHelper.DataTableToJsonResponse(dt, pagedResults, recordCount, true);
                }
                else
                {
                    bool pagedResults = limit != -1 && offset != -1;
                    return WebApiHelper.DataTableToXmlResponse(dt, "ArrSession", true, pagedResults, recordCount);
                }
            }
        }

        /// <summary>
        /// Creates one ARR session from form or JSON body fields Region, SessionSize and TimeSpan,
        /// falling back to defaults for missing or invalid values.
        /// </summary>
        [HttpPost, Route("Sessions"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage StartNewRemoteRendererSession(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            // A request without a Content-Type header gets an empty media type, so it is parsed
            // only if IsFormData recognizes it.
            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection formDataParams = null;
            // Form-encoded bodies take precedence. Any other content type besides application/json
            // leaves formDataParams null.
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            var region = WebApiHelper.GetValuesFromNvc(formDataParams, "Region").FirstOrDefault();
            var size = WebApiHelper.GetValuesFromNvc(formDataParams, "SessionSize").FirstOrDefault();
            var timeSpanStr = WebApiHelper.GetValuesFromNvc(formDataParams, "TimeSpan").FirstOrDefault();
            var blobNames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobNames").ToArray();

            if (string.IsNullOrWhiteSpace(region))
            {
                // Blank or missing Region falls back to westus2. Other values are passed to ARR
                // unvalidated.
                region = "westus2";
            }

            var leaseTimeSpan = new TimeSpan(0, 5, 0);
            // TimeSpan.TryParse reads "01:30:00" as 90 minutes but reads a bare "90" as 90 days. A
            // missing or unparsable value gives the 5-minute lease.
            if (!TimeSpan.TryParse(timeSpanStr, out leaseTimeSpan))
            {
                leaseTimeSpan = new TimeSpan(0, 5, 0);
            }
            // The check is case-sensitive. "premium" is kept, but "Premium", a typo or a missing
            // value all become "standard".
            if (!(new string[] { "standard", "premium" }).Contains(size))
            {
                size = "standard";
            }

            var supportPathsArray = new string[blobNames.Length];

            // Refreshes the shared token before it is passed to the create call.
            GetOrUpdateArrAccessToken();

            string message = null;
            JObject createSessionResult = new JObject();
            // The helper fills createSessionResult by reference. On failure, that JSON is echoed
            // to the client.
            bool success = AzureRemoteRendererHelper.CreateAzureRemoteRenderingSession_20210101(_rrAccessToken, region, leaseTimeSpan, size, ref message, ref createSessionResult);
            string jsonResult = message;
            // Success returns only a fixed confirmation text. The new session id is not included,
            // so clients find it through GET Sessions.
            if (success)
            {
                jsonResult = "Created remote rendering session.";
                responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
                responseMsg.Content = new StringContent(jsonResult, Encoding.UTF8);
            }
            else
            {
                // Failure becomes a 500 whose body carries ARR's response JSON for diagnosis.
                jsonResult = "Failed to create remote rendering session. " + createSessionResult.ToString();
                responseMsg = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                responseMsg.Content = new StringContent(jsonResult, Encoding.UTF8);
            }
            return responseMsg;
        }

        /// <summary>
        /// Extends the lease of each listed session by one shared TimeSpan and reports how many ARR
        /// accepted.
        /// </summary>
        [HttpPatch, Route("Sessions"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage ExtendMaxLeaseTimeForRemoteRendererSessions(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // Each Id value packs the region and the session id as "region:sessionId", the same
            // pair GET Sessions returns in its Region and Id columns.
            var sessionIdRegionArray = WebApiHelper.GetValuesFromNvc(formDataParams, "Id");
            var timeSpanStr = WebApiHelper.GetValuesFromNvc(formDataParams, "TimeSpan").FirstOrDefault();

            int count = sessionIdRegionArray.Count();

            var extendByTimeSpan = new TimeSpan(0, 5, 0);
            // Same parsing rule as session creation. Missing or unparsable input extends by 5
            // minutes, and "2" would mean 2 days.
            if (!TimeSpan.TryParse(timeSpanStr, out extendByTimeSpan))
            {
                extendByTimeSpan = new TimeSpan(0, 5, 0);
            }

            // Refreshed once before the loop, so every session in the request uses the same token.
            GetOrUpdateArrAccessToken();

            int extendCount = 0;
            foreach (var sessionIdRegion in sessionIdRegionArray)
            {
                string id = null;
                string region = null;
                // Example: "westus2:abc123" gives region westus2 and id abc123. A value with no
                // colon, or with extra colons such as "a:b:c", yields no pair and is skipped
                // silently.
                var parts = sessionIdRegion.Split(':');
                if (parts.Length == 2)
                {
                    region = parts[0];
                    id = parts[1];
                }
                if (id != null && region != null)
                {
                    // One ARR call per session. A failed call is not reported individually; it is
                    // just left out of extendCount.
                    bool status = AzureRemoteRendererHelper.UpdateAzureRemoteRenderingSession_20210101(_rrAccessToken, id, region, extendByTimeSpan);
                    if (status)
                        extendCount++;
                }
            }

            // Always answers 200, even when nothing was extended. The TimeSpan prints in constant
            // format, for example 00:05:00.
            var resultMsg = $"Extended {extendCount} Azure Remote Rendering Sessions by {extendByTimeSpan}";
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }

        /// <summary>
        /// Stops every listed ARR session. The session ids arrive in the DELETE request body, using
        /// the same "region:sessionId" format as the PATCH route.
        /// </summary>
        [HttpDelete, Route("Sessions"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage StopActiveRemoteRendererSessions(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // Reads the packed "region:sessionId" values. No limit is placed on how many are
            // stopped in one request.
            var sessionIdRegionArray = WebApiHelper.GetValuesFromNvc(formDataParams, "Id");

            int count = sessionIdRegionArray.Count();

            GetOrUpdateArrAccessToken();

            int deleteCount = 0;
            foreach (var sessionIdRegion in sessionIdRegionArray)
            {
                string id = null;
                string region = null;
                // Split and validation match the extend action; malformed entries are ignored and
                // not counted.
                var parts = sessionIdRegion.Split(':');
                if (parts.Length == 2)
                {
                    region = parts[0];
                    id = parts[1];
                }
                if (id != null && region != null)
                {
                    // Each stop is a separate ARR call. Only calls that report success add to
                    // deleteCount.
                    bool status = AzureRemoteRendererHelper.StopAnAzureRemoteRenderingSession_20210101(_rrAccessToken, id, region);
                    if (status)
                        deleteCount++;
                }
            }

            // The status is 200 regardless of how many stops succeeded. Clients read the count
            // from the text.
            var resultMsg = $"Stopped {deleteCount} Azure Remote Rendering Sessions";
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }

        /// <summary>
        /// Lists blobs in the configured input container, narrowed to the file types ARR can
        /// convert.
        /// </summary>
        [HttpGet, Route("Input"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetFilesInRemoteRendererInputContainer(HttpRequestMessage request)
        {
            // This route depends on the storage details, not the ARR account details.
            if (!_haveArrStorageAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            int limit = -1;
            int offset = -1;
            string sortColumn = "ModifiedDate";
            string sortOrder = "desc";
            string search = null;
            Dictionary<string, object> parsedToken = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortColumn, ref sortOrder, ref search, ref parsedToken);
            if (string.IsNullOrWhiteSpace(sortColumn))
            {
                sortColumn = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var parameters = request.GetQueryNameValuePairs();

            // The container name comes from RemoteRendererInputBlobContainerName. The listing
            // table must expose a BlobName column, which the filter below reads.
            DataTable dtInputFiles = AzureRemoteRendererHelper.GetContainerBlobListing(
                AzureRemoteRendererHelper.GetContainer(ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"]));

            //
            // Remove any files that are not support as input
            //
            foreach (var drow in (from a in dtInputFiles.Rows.Cast<DataRow>()
                                  let extension =  Path.GetExtension(a["BlobName"] as string)
                                  where string.Compare(extension, ".fbx", true) != 0
                                  && string.Compare(extension, ".gltf", true) != 0
                                  && string.Compare(extension, ".glb", true) != 0
                                  && string.Compare(extension, ".e57", true) != 0
                                  select a).ToList())
            {
                // ToList takes a snapshot first, so rows can be removed without changing the
                // collection being enumerated. The extension test is case-insensitive: "Car.FBX"
                // is kept, while "car.obj" or a name without an extension is removed.
                dtInputFiles.Rows.Remove(drow);
            }


            //
            // ARR only supports FBX, GLTF 2, GLB, and E57 for Inputs
            //

            var fileCount = dtInputFiles.Rows.Count;

            // fileCount is taken after filtering. The sort and paging values parsed above are not
            // applied to the rows, only the paged flag.
            if (outputFormat.Contains("application/json"))
            {
                bool pagedResults = limit != -1 && offset != -1;
                return WebApiHelper.DataTableToJsonResponse(dtInputFiles, pagedResults, fileCount, true);
            }
            else
            {
                bool pagedResults = limit != -1 && offset != -1;
                return WebApiHelper.DataTableToXmlResponse(dtInputFiles, "AzureBlob", true, pagedResults, fileCount);
            }
        }

        /// <summary>
        /// Lists .arrAsset blobs in the configured output container. It optionally sorts them and
        /// attaches a fresh 7-day read-only SAS URL to each row.
        /// </summary>
        [HttpGet, Route("Output"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetFilesInRemoteRendererOutputContainer(HttpRequestMessage request)
        {
            if (!_haveArrStorageAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            // Fixed at true, so every row always gets a SasUrl column.
            bool generateSas = true;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            int limit = -1;
            int offset = -1;
            string sortColumn = "ModifiedDate";
            string sortOrder = "desc";
            string search = null;
            Dictionary<string, object> parsedToken = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortColumn, ref sortOrder, ref search, ref parsedToken);
            if (string.IsNullOrWhiteSpace(sortColumn))
            {
                sortColumn = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var parameters = request.GetQueryNameValuePairs();

            // The name is kept in a variable because the same container is named again when each
            // SAS URL is built.
            string outputContainerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];
            DataTable dtOutputFiles = AzureRemoteRendererHelper.GetContainerBlobListing(
                AzureRemoteRendererHelper.GetContainer(outputContainerName));

            //
            // Remove any files that are not ARR Output Models (.arrAsset)
            //
            foreach (var drow in (from a in dtOutputFiles.Rows.Cast<DataRow>()
                                  where Path.GetExtension(a["BlobName"] as string) != ".arrAsset"
                                  select a).ToList())
            {
                // Unlike the input filter, this comparison is case-sensitive. "model.arrAsset" is
                // kept, but "model.ARRASSET" is removed.
                dtOutputFiles.Rows.Remove(drow);
            }

            // Sorting happens only when both values are in these lists. For example, sortOrder
            // "DESC" or sortColumn "BlobName" leaves the listing in its original order.
            // Whitelisting also keeps request text out of the DataView sort expression.
            string[] allowedColumnSorts = new string[] { "Name", "Size", "ModifiedDate" };
            string[] allowedSortOrders = new string[] { "asc", "desc" };
            if (allowedColumnSorts.Contains(sortColumn) && allowedSortOrders.Contains(sortOrder))
            {
                var view = dtOutputFiles.DefaultView;
                // Builds an expression such as "Size asc". ToTable copies the rows in view order,
                // replacing the table that is returned.
                view.Sort = $"{sortColumn} {sortOrder}";
                dtOutputFiles = view.ToTable();
            }

            if (generateSas)
            {
                // Add a column to request a URL on each file
                dtOutputFiles.Columns.Add("SasUrl", typeof(string));

                //
                // Make a URI and SAS for each blob...
                //
                var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                var accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
                // {obj_uri}?sv={date}&st={date}&se={date}&sr={bsc}&sp={permission}&sip={optional IP range}&spr={optional protocol} & sig = {signature}
                BlobAccountSasPermissions blobPermissions = BlobAccountSasPermissions.Read; // Read only access to files in blob
                int numDaysAccess = 7;  // Calculate expire time 7 days from now
                // One start and expiry pair serves all rows, so every URL in a response expires at
                // the same instant, 7 days after the request.
                var startTime = DateTimeOffset.UtcNow;
                var expireTime = startTime.AddDays(numDaysAccess); // 7 days from now
                foreach (DataRow dr in dtOutputFiles.Rows)
                {
                    // Calculate expiration date = NOW + X days
                    var blobName = dr["BlobName"] as string;
                    // One SAS URL per remaining blob. A large container means many URLs generated
                    // in a single request.
                    var blobUri = AzureRemoteRendererHelper.MakeSasUrlForBlob(outputContainerName, blobName, blobPermissions, startTime, expireTime);
                    dr["SasUrl"] = blobUri;
                }

            }

            // Counted after filtering, so it matches the number of rows returned.
            var fileCount = dtOutputFiles.Rows.Count;

            if (outputFormat.Contains("application/json"))
            {
                bool pagedResults = limit != -1 && offset != -1;
                return WebApiHelper.DataTableToJsonResponse(dtOutputFiles, pagedResults, fileCount, true);
            }
            else
            {
                bool pagedResults = limit != -1 && offset != -1;
                return WebApiHelper.DataTableToXmlResponse(dtOutputFiles, "AzureBlob", true, pagedResults, fileCount);
            }
        }

        //api / AzureRemoteRendering / RegenerateBlobSas/
        [HttpPost, Route("RegenerateBlobSas/{modelId}"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetUpdatedSasUrl(HttpRequestMessage request, string modelId)
        {
            // Returns a read SAS URL for one model's output blob, reusing the stored URL while it
            // is unexpired. Otherwise it builds a new one with an expiry taken from ExpiresIn,
            // ExpiresAtUtc or a 7-day default, and stores it.
            if (!_haveArrStorageAccountInfo || !_canMakeSasUrls)
            {
                return new HttpResponseMessage(HttpStatusCode.NotImplemented);
            }

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            // Any authenticated user may call this route; no role is required.
            var responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);


            // ExpiresIn is a TimeSpan string such as "02:00:00". ExpiresAtUtc is any string
            // DateTimeOffset can parse.
            var reqExpiresIn = WebApiHelper.GetValuesFromNvc(formDataParams, "ExpiresIn").FirstOrDefault();
            var reqExpiresAt = WebApiHelper.GetValuesFromNvc(formDataParams, "ExpiresAtUtc").FirstOrDefault();
            int numDaysAccess = 7;  // Calculate expire time 7 days from now
            var startTime = DateTimeOffset.UtcNow;
            // This is used unless the caller's values below supply another expiry.
            var expireTime = startTime.AddDays(numDaysAccess); // Default to 7 days from now

            // Process max days
            TimeSpan expiresIn = TimeSpan.MinValue;
            // TimeSpan.MinValue acts as the "not given" marker, so a TimeSpan.MinValue sent by a
            // client is treated as absent.
            if (!TimeSpan.TryParse(reqExpiresIn, out expiresIn))
                expiresIn = TimeSpan.MinValue;
            DateTimeOffset expiresAt = DateTimeOffset.MinValue;
            // On failure TryParse sets default(DateTimeOffset), which equals MinValue, so the same
            // "not given" test below covers unparsable input.
            DateTimeOffset.TryParse(reqExpiresAt, out expiresAt);

            // Example: at 12:00 UTC, ExpiresIn "02:00:00" gives 14:00. Adding ExpiresAtUtc 13:00
            // lowers it to 13:00, while an ExpiresAtUtc of 11:00 is ignored and 14:00 stands. No
            // upper bound is applied, so "30.00:00:00" yields 30 days.
            if (expiresIn != TimeSpan.MinValue || expiresAt != DateTimeOffset.MinValue)
            {
                DateTimeOffset maxDesired = DateTimeOffset.MaxValue;
                if (expiresIn != TimeSpan.MinValue)
                    maxDesired = startTime.Add(expiresIn);
                if (expiresAt != DateTimeOffset.MinValue)
                {
                    // The earlier of the two requested times wins. An ExpiresAtUtc already in the
                    // past is ignored.
                    if (expiresAt < maxDesired && startTime <= expiresAt)
                        maxDesired = expiresAt;
                }
                // If only a past ExpiresAtUtc was sent, maxDesired stays MaxValue and the 7-day
                // default remains.
                if (maxDesired != DateTimeOffset.MaxValue)
                    expireTime = maxDesired;
            }

            using (var context = new ApplicationDbContext())
            {
                // Looks the model up by ModelId. If several rows share the id, the first one
                // returned is used.
                RemoteRenderableModel v = context.RemoteRenderableModels.Where(a => a.ModelId == modelId).FirstOrDefault();
                if (v != null)
                {
                    // An unexpired stored URL is returned as is, and any requested expiry is
                    // ignored. The comparison uses local time, which matches how SasUrlExpiryDate
                    // is written below.
                    if (v.SasUrlExpiryDate.HasValue && v.SasUrlExpiryDate.Value > DateTime.Now)
                    {
                        var existingMsg = new HttpResponseMessage(HttpStatusCode.OK);
                        existingMsg.Content = new StringContent(v.SasUrl, Encoding.UTF8);
                        return existingMsg;
                    }
                    var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                    var accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
                    var containerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];
                    var blobName = v.BlobName;
                    // {obj_uri}?sv={date}&st={date}&se={date}&sr={bsc}&sp={permission}&sip={optional IP range}&spr={optional protocol} & sig = {signature}
                    BlobAccountSasPermissions blobPermissions = BlobAccountSasPermissions.Read; // Read only access
                    // A fresh read-only URL for the stored blob name in the currently configured
                    // output container.
                    var blobUri = AzureRemoteRendererHelper.MakeSasUrlForBlob(containerName, blobName, blobPermissions, startTime, expireTime);
                    // The account and container names are rewritten only when they differ
                    // case-insensitively, so the record points at where the new URL was issued.
                    if (string.Compare(v.StorageAccountName, accountName, true) != 0)
                        v.StorageAccountName = accountName;
                    if (string.Compare(v.ContainerName, containerName, true) != 0)
                        v.ContainerName = containerName;
                    v.SasUrl = blobUri;
                    // Stored in server local time, so the DateTime.Now check above compares like
                    // with like. For example, 7 days UTC ahead is stored as the same instant in
                    // local time.
                    v.SasUrlExpiryDate = expireTime.LocalDateTime;
                    context.SaveChanges();

                    var msg = new HttpResponseMessage(HttpStatusCode.OK);
                    msg.Content = new StringContent(blobUri, Encoding.UTF8);
                    return msg;
                }
                else
                {
                    // 404 when no RemoteRenderableModel exists for the id. Records are created by
                    // MapOutputBlobToModel or RecheckConversionStatus.
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
        }

        /// <summary>
        /// Regenerates 7-day read SAS URLs for the RemoteRenderableModel records that match the
        /// given blob names, and reports how many were updated.
        /// </summary>
        [HttpPatch, Route("RegenerateOutputBlobSas"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetUpdatedSasUrl(HttpRequestMessage request)
        {
            // This route checks the ARR account flag rather than the storage flag, plus the SAS
            // capability flag.
            if (!_haveArrAccountInfo || !_canMakeSasUrls)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();
            var responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // Each BlobName value must equal a stored RemoteRenderableModel.BlobName exactly to be
            // updated.
            var blobNames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobName");
            int fileCount = 0;
            var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            var accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            var containerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];
            BlobAccountSasPermissions blobPermissions = BlobAccountSasPermissions.Read; // Read only access
            int numDaysAccess = 7;  // Expire after 7 days from now
            var startTime = DateTimeOffset.UtcNow;
            var expireTime = startTime.AddDays(numDaysAccess);
            using (var context = new ApplicationDbContext())
            {
                {
                    //
                    // Make a URI and SAS for each blob...
                    //
                    foreach (var blobName in blobNames)
                    {
                        // Blob names with no matching record are skipped and not counted. If a
                        // name matches several records, only the first is refreshed.
                        RemoteRenderableModel v = context.RemoteRenderableModels.Where(a => a.BlobName == blobName).FirstOrDefault();
                        if (v != null)
                        {
                            // Unlike the modelId route, the URL is regenerated even if the stored
                            // one has not expired yet.
                            var blobUri = AzureRemoteRendererHelper.MakeSasUrlForBlob(containerName, v.BlobName, blobPermissions, startTime, expireTime);
                            if (string.Compare(v.StorageAccountName, accountName, true) != 0)
                                v.StorageAccountName = accountName;
                            if (string.Compare(v.ContainerName, containerName, true) != 0)
                                v.ContainerName = containerName;
                            v.SasUrl = blobUri;
                            // The stored expiry is local now plus 7 days, the same instant as the
                            // SAS expiry apart from a few milliseconds.
                            v.SasUrlExpiryDate = DateTime.Now.AddDays(numDaysAccess);
                            // Saving per blob means earlier records stay updated even if a later
                            // one fails.
                            context.SaveChanges();
                            fileCount++;
                        }
                    }
                }
            }

            // Reports only the number of updated records, with status 200 even when it is zero.
            var resultMsg = $"Regenerated SAS URLs for {fileCount} files";
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }


        [HttpPatch, Route("MapOutputBlobToModel"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage MapOutputBlobToModel(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo || !_canMakeSasUrls)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();
            var responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            var blobNames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobName");
            int fileCount = 0;
            var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            var accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            var containerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];
            BlobAccountSasPermissions blobPermissions = BlobAccountSasPermissions.Read; // Read only access
            int numDaysAccess = 7;
            var startTime = DateTimeOffset.UtcNow;
            var expireTime = startTime.AddDays(numDaysAccess); // Expire after 7 days from now
            using (var context = new ApplicationDbContext())
            {
                {
                    //
                    // Make a URI and SAS for each blob...
                    //
                    foreach (var blobName in blobNames)
                    {
                        // The match is not anchored, so group 1 is the first path segment. For
                        // example, "<guid>/chair.arrAsset" gives the GUID and "chair", while
                        // "a/b/c.arrAsset" gives "a" and fails the GUID test below.
                        Regex re = new Regex(@"([^\/]+)\/(.+)\.arrAsset");
                        var match = re.Match(blobName);
                        if (match.Success)
                        {
                            var id = match.Groups[1].Value;
                            var filename = match.Groups[2].Value;
                            Guid modelGuid;
                            // Guid.ToString() yields the lowercase hyphenated form, so a braced or
                            // uppercase GUID in the blob name is normalized before it is compared
                            // with ModelFiles.Id and stored.
                            if (Guid.TryParse(id, out modelGuid))
                            {
                                string modelId = modelGuid.ToString();

                                //
                                // Is it a valid ModelId?
                                //
                                if (context.ModelFiles.Where(a => a.Id == modelId).Any())
                                {
                                    //
                                    // This is a valid model... now find out if it's already in RemoteRenderableModels
                                    //
                                    var entry = context.RemoteRenderableModels.Where(a => a.ModelId == modelId).FirstOrDefault();
                                    // Only models without any mapping get one. An existing mapping
                                    // is not updated or replaced, even if it points at another
                                    // blob.
                                    if (entry == null)
                                    {
                                        // The SAS URL uses the full blob name from the request,
                                        // which is also stored as BlobName.
                                        var blobUri = AzureRemoteRendererHelper.MakeSasUrlForBlob(containerName, blobName, blobPermissions, startTime, expireTime);
                                        context.RemoteRenderableModels.Add(new RemoteRenderableModel()
                                        {
                                            ModelId = modelId,
                                            StorageAccountName = accountName,
                                            ContainerName = containerName,
                                            BlobName = blobName,
                                            SasUrl = blobUri,
                                            SasUrlExpiryDate = DateTime.Now.AddDays(numDaysAccess)
                                        });
                                        // Each new mapping is saved at once, so a later failure
                                        // doesn't undo earlier additions.
                                        context.SaveChanges();
                                        fileCount++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The count covers only newly added mappings, not blobs that were already mapped or
            // rejected.
            var resultMsg = $"Added SAS URLs for {fileCount} models";
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }


        /// <summary>
        /// Starts an ARR conversion for each listed input blob. Each output goes to the same folder
        /// path in the output container, named &lt;input name without extension&gt;.arrAsset.
        /// </summary>
        [HttpPatch, Route("RestartConversionOnInput"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage RestartConversion(HttpRequestMessage request)
        {
            // Both ARR account and storage details are needed, because a conversion reads the
            // input container and writes to the output container.
            if (!_haveArrAccountInfo || !_haveArrStorageAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();
            var responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // BlobName values are paths inside the input container. Their count is used as the
            // total in the reply.
            var blobNames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobName");
            int fileCount = 0;
            var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            var inputContainerName = ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"];
            var outputContainerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];

            GetOrUpdateArrAccessToken();
            List<string> errorsEncountered = new List<string>();
            using (var context = new ApplicationDbContext())
            {
                foreach (var filename in blobNames)
                {
                    // Example: "models/car/car.fbx" gives ParentFolder "models/car", displayName
                    // "car.fbx" and outputFilename "car.arrAsset". A root-level "car.fbx" gives an
                    // empty ParentFolder.
                    var ParentFolder = Path.GetDirectoryName(filename)?.Replace('\\', '/');
                    var displayName = Path.GetFileName(filename);
                    var outputFilename = Path.GetFileNameWithoutExtension(displayName) + ".arrAsset";

                    // Read for each blob. A missing or unparsable value leaves hasArrIdentity
                    // false, so the SAS branch is used; "True" and "true" both enable the identity
                    // branch.
                    var hasArrApiIdentitySetting = ConfigurationManager.AppSettings["RemoteRenderingAccountHasStorageBlobDataContributorRoleInAzureStorageAccount"];
                    bool hasArrIdentity = false;
                    bool.TryParse(hasArrApiIdentitySetting, out hasArrIdentity);
                    string arrConversionId = null;
                    JObject responseBodyObject = null;
                    string errorMessage = null;
                    bool success = false;
                    if (hasArrIdentity)
                    {
                        // Passes null for both SAS query strings, so ARR relies on its own
                        // identity's access to the storage account.
                        success = AzureRemoteRendererHelper.StartConversion_20210101(_rrAccessToken, accountName, inputContainerName, ParentFolder, displayName, null,
                        accountName, outputContainerName, ParentFolder, outputFilename, null, ref responseBodyObject, ref arrConversionId, ref errorMessage);
                        // Both outcomes are recorded in the usage log with the conversion id or
                        // error message.
                        if (success)
                        {
                            // Log the use of ARR
                            UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversion", false, 1, null, $"Started conversion on '{filename}'. ConversionId {arrConversionId}");
                        }
                        else
                        {
                            // Log the use of ARR
                            UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversionFail", false, 1, null, $"Failed to start conversion on '{filename}'. {errorMessage}");
                            // Only non-blank error texts are collected. A failure without a
                            // message lowers the submitted count but doesn't by itself make the
                            // reply a 500.
                            if (!string.IsNullOrWhiteSpace(errorMessage))
                                errorsEncountered.Add(errorMessage);
                        }
                    }
                    else
                    {
                        //
                        // This account cannot use the ARR first class identity integration with storage accounts
                        // so we'll need to construct SAS URLs
                        //

                        string sasInputUrl = null; // Read + List
                        string sasOutputUrl = null; // Read + Add + Create + Write + List
                        // Input SAS: read and list on the whole input container, enough for ARR to
                        // read the model and any files beside it.
                        BlobAccountSasPermissions inputContainerSasPermissions = BlobAccountSasPermissions.Read | BlobAccountSasPermissions.List;
                        // Output SAS: read, add, create, write and list, so ARR can create the
                        // .arrAsset in the output container.
                        BlobAccountSasPermissions outputContainerSasPermissions = BlobAccountSasPermissions.Read | BlobAccountSasPermissions.Add | BlobAccountSasPermissions.Create | BlobAccountSasPermissions.Write | BlobAccountSasPermissions.List;
                        // Container SAS URLs are valid for 12 hours from now and are recreated for
                        // each blob in the loop.
                        int numHoursAccess = 12;  // Calculate expire time 12 hours from now
                        var startTime = DateTimeOffset.UtcNow;
                        var expireTime = startTime.AddHours(numHoursAccess); // 12 hours from now
                        sasInputUrl = AzureRemoteRendererHelper.MakeSasUrlForContainer(inputContainerName,
                        inputContainerSasPermissions, startTime, expireTime);
                        sasOutputUrl = AzureRemoteRendererHelper.MakeSasUrlForContainer(outputContainerName,
                        outputContainerSasPermissions, startTime, expireTime);
                        // Only Uri.Query, the "?sv=..." part including its leading question mark,
                        // is passed. The container and account are given separately.
                        success = AzureRemoteRendererHelper.StartConversion_20210101(_rrAccessToken, accountName, inputContainerName, ParentFolder, displayName, new Uri(sasInputUrl).Query,
                        accountName, outputContainerName, ParentFolder, outputFilename, new Uri(sasOutputUrl).Query, ref responseBodyObject, ref arrConversionId, ref errorMessage);
                        if (success)
                        {
                            // Log the use of ARR
                            UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversion", false, 1, null, $"Started conversion (using SAS URLs) on '{filename}'. ConversionId {arrConversionId}");
                        }
                        else
                        {
                            // Log the use of ARR
                            UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversionFail", false, 1, null, $"Failed to start conversion (using SAS URLs) on '{filename}'. {errorMessage}");
                            if (!string.IsNullOrWhiteSpace(errorMessage))
                                errorsEncountered.Add(errorMessage);
                        }
                    }
                    // Counts conversions that ARR accepted in either branch.
                    if (success)
                        fileCount++;
                }
            }
            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            // The total is the number of BlobName values sent, including failed ones, for example
            // "Submitted 2 of 3 conversion requests to ARR.".
            var resultMsg = $"Submitted {fileCount} of {blobNames.Length} conversion requests to ARR.";
            // Any collected error turns the whole reply into a 500, even when some conversions
            // were submitted.
            if (errorsEncountered.Count > 0)
            {
                resultMsg += $"Errors: {string.Join(", ", errorsEncountered)}.";
                responseMsg.StatusCode = HttpStatusCode.InternalServerError;
            }
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }

        /// <summary>
        /// Fetches the current ARR status of each given conversion id, stores it in the matching
        /// RemoteRendererConversionLogs row, and creates a model mapping with a 7-day SAS URL when
        /// a conversion has succeeded.
        /// </summary>
        [HttpPatch, Route("RecheckConversionStatus"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage RecheckConversionStatus(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();
            var responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            // Conversion ids are matched against ArrConversionId values in the conversion log
            // table.
            var arrConversionIds = WebApiHelper.GetValuesFromNvc(formDataParams, "ArrConversionId");
            int fileCount = 0;
            var accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            var inputContainerName = ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"];
            var outputContainerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];

            GetOrUpdateArrAccessToken();

            using (var context = new ApplicationDbContext())
            {
                foreach (var arrConversionId in arrConversionIds)
                {
                    // Null entries are skipped without being counted.
                    if (arrConversionId == null)
                    {
                        continue;
                    }
                    // Ids without a log row are skipped. The log row supplies the ModelId and
                    // input BlobName needed to map the result.
                    var log = context.RemoteRendererConversionLogs.Where(a => a.ArrConversionId == arrConversionId).FirstOrDefault();
                    if (log != null)
                    {
                        var modelId = log.ModelId;
                        var blobName = log.BlobName;
                        string arrStatus = null;
                        string arrError = null;
                        // Example: if ArrConversionRegion is missing or not in the supported list,
                        // westus2 is used.
                        var region = ConfigurationManager.AppSettings["ArrConversionRegion"];
                        var supportedRegions = AzureRemoteRendererHelper.GetRegionsThatSupportArr().Values.ToArray();
                        if (region == null || !supportedRegions.Contains(region))
                            region = "westus2";
                        JObject resultObject = new JObject();
                        // status and error are read even when the call fails. The empty JObject
                        // set here yields a null status and null error in that case.
                        bool status = AzureRemoteRendererHelper.GetConversionProperties_20210101(_rrAccessToken, region, arrConversionId, ref resultObject);
                        arrStatus = resultObject.Properties().Where(a => a.Name == "status")
                            .Select(a => a.Value.Value<string>()).FirstOrDefault();
                        // A plain error value is kept as its string. An object or array error is
                        // stored as its JSON text.
                        arrError = resultObject.Properties().Where(a => a.Name == "error")
                            .Select(a => (a.Value is JValue) ? a.Value.Value<string>() : a.Value.ToString()).FirstOrDefault();

                        UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "CheckConversion", false, 1, null, $"ModelId: {modelId} ConvId: {arrConversionId} BlobName:{blobName} Status: {arrStatus} Error: {arrError}");

                        // Saved before the success handling, so the status is recorded even if
                        // creating the mapping fails.
                        log.ArrStatus = arrStatus;
                        log.ArrError = arrError;
                        context.SaveChanges();

                        //
                        // Success
                        //
                        if (string.Compare(arrStatus, "Success", true) == 0 || string.Compare(arrStatus, "Succeeded", true) == 0)
                        {
                            // Only a successful conversion of a model with no mapping and a known
                            // input blob adds one, so rechecking an already-mapped model leaves
                            // its URL untouched.
                            if (context.RemoteRenderableModels.Where(a => a.ModelId == log.ModelId).FirstOrDefault() == null
                                && blobName != null)
                            {
                                var containerName = outputContainerName;
                                var displayName = Path.GetFileName(blobName);
                                // Mirrors the output name chosen when the conversion started. For
                                // example, "models/car/car.fbx" becomes "models/car/car.arrAsset",
                                // with backslashes from Path.Combine turned into slashes.
                                var outputFilename = Path.Combine(Path.GetDirectoryName(blobName), Path.GetFileNameWithoutExtension(displayName) + ".arrAsset").Replace('\\', '/');

                                //
                                // Make a SAS URL for each new model...
                                //
                                BlobAccountSasPermissions blobPermissions = BlobAccountSasPermissions.Read; // Read only access
                                int numDaysAccess = 7;  // Calculate expire time 7 days from now
                                var startTime = DateTimeOffset.UtcNow;
                                var expireTime = startTime.AddDays(numDaysAccess); // 7 days from now
                                // The SAS URL is built in the configured output container for the
                                // derived .arrAsset path.
                                var blobUri = AzureRemoteRendererHelper.MakeSasUrlForBlob(containerName, outputFilename, blobPermissions, startTime, expireTime);
                                try
                                {
                                    // Entries for the model are queried again right before the
                                    // insert and removed, so this step leaves the model with the
                                    // single new mapping it adds.
                                    var currentEntries = context.RemoteRenderableModels.Where(a => a.ModelId == modelId).ToArray();
                                    if (currentEntries.Length > 0)
                                    {
                                        context.RemoteRenderableModels.RemoveRange(currentEntries);
                                        context.SaveChanges();
                                    }

                                    context.RemoteRenderableModels.Add(new RemoteRenderableModel()
                                    {
                                        ModelId = modelId,
                                        StorageAccountName = accountName,
                                        ContainerName = containerName,
                                        BlobName = outputFilename,
                                        SasUrl = blobUri,
                                        SasUrlExpiryDate = DateTime.Now.AddDays(numDaysAccess)
                                    });
                                    context.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    // Database failures are logged, not rethrown, so the remaining
                                    // conversion ids are still processed.
                                    var exception = ExceptionUtility.WriteExceptionToString(ex);
                                    UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "AddRenderableModelUpdateFail", false, 1, null,
                                        $"Failed to update RemoteRenderableModel info for model {modelId}: {exception}");
                                }
                                // Logged after the try block, so the new URL is logged even when
                                // saving the mapping failed.
                                UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "AddRenderableModel", false, 1, null, blobUri);
                            }
                        }


                        // Counts successful status lookups, not successful conversions.
                        if (status)
                            fileCount++;
                    }
                }
            }

            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            var resultMsg = $"Checked {fileCount} conversion statuses in ARR";
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }

        /// <summary>
        /// Lists all ARR conversions in the configured conversion region as a table of id, time,
        /// status and JSON-text details.
        /// </summary>
        [HttpGet, Route("ArrConversions"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetRemoteRendererConversions(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            GetOrUpdateArrAccessToken();

            DataTable dt = new DataTable("conversions");
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("CreationTime", typeof(DateTime));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Error", typeof(string));
            dt.Columns.Add("Output", typeof(string));
            dt.Columns.Add("Settings", typeof(string));
            // Same region fallback as RecheckConversionStatus: westus2 unless the setting names a
            // supported region.
            var region = ConfigurationManager.AppSettings["ArrConversionRegion"];
            var supportedRegions = AzureRemoteRendererHelper.GetRegionsThatSupportArr().Values.ToArray();
            if (region == null || !supportedRegions.Contains(region))
                region = "westus2";
            JArray responseArray = new JArray();
            // The helper fills responseArray. If the call fails, the table stays empty and a
            // response with no rows is still returned.
            var status = AzureRemoteRendererHelper.GetConversionListings_20210101_all(_rrAccessToken, region, ref responseArray);
            if (status)
            {
                // Each array element is cast to JObject, one row per conversion.
                foreach (JObject v in responseArray)
                {
                    var id = v.Properties().Where(a => a.Name == "id").Select(a => a.Value.Value<string>()).FirstOrDefault();
                    var creationTime = v.Properties().Where(a => a.Name == "creationTime").Select(a => a.Value.Value<DateTime>()).FirstOrDefault();
                    var convStatus = v.Properties().Where(a => a.Name == "status").Select(a => a.Value.Value<string>()).FirstOrDefault();
                    // Nested error, output and settings objects are stored as indented JSON text.
                    // Absent ones stay DBNull.
                    var convError = v.Properties().Where(a => a.Name == "error").Select(a => JsonConvert.SerializeObject(a.Value.Value<JObject>(), Newtonsoft.Json.Formatting.Indented)).FirstOrDefault();
                    var convOutput = v.Properties().Where(a => a.Name == "output").Select(a => JsonConvert.SerializeObject(a.Value.Value<JObject>(), Newtonsoft.Json.Formatting.Indented)).FirstOrDefault();
                    var convSettings = v.Properties().Where(a => a.Name == "settings").Select(a => JsonConvert.SerializeObject(a.Value.Value<JObject>(), Newtonsoft.Json.Formatting.Indented)).FirstOrDefault();

                    DataRow dr = dt.Rows.Add();
                    dr["Id"] = id;
                    dr["CreationTime"] = creationTime;
                    dr["Status"] = convStatus;
                    if (convError != null)
                        dr["Error"] = convError;
                    if (convOutput != null)
                        dr["Output"] = convOutput;
                    if (convSettings != null)
                        dr["Settings"] = convSettings;
                }
            }

            int recordCount = dt.Rows.Count;

            // This listing is never paged. The JSON reply passes the row count, and the XML reply
            // passes no paging and a count of 0.
            if (outputFormat.Contains("application/json"))
            {
                bool pagedResults = false;
                return WebApiHelper.DataTableToJsonResponse(dt, pagedResults, recordCount, true);
            }
            else
            {
                return WebApiHelper.DataTableToXmlResponse(dt, "ArrSession", true, false, 0); // false == no paging
            }
        }

        /// <summary>
        /// Pages through RemoteRendererConversionLogs rows in the database with optional search,
        /// sort, offset and limit.
        /// </summary>
        [HttpGet, Route("ConversionLogs"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetConversionLogs(HttpRequestMessage request)
        {
            HttpResponseMessage responseMsg = null;
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;
            // Both the anonymous check and the role check must pass.
            responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            int limit = -1;
            int offset = -1;
            string sortColumn = "ModifiedDate";
            string sortOrder = "desc";
            string search = null;
            Dictionary<string, object> parsedToken = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortColumn, ref sortOrder, ref search, ref parsedToken);
            if (string.IsNullOrWhiteSpace(sortColumn))
            {
                sortColumn = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var parameters = request.GetQueryNameValuePairs();

            // Filled from the filtered query before paging, so clients see the full match count.
            int recordCount = 0;

            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("ModelId", typeof(string));
            dt.Columns.Add("BlobName", typeof(string));
            dt.Columns.Add("ArrConversionId", typeof(string));
            dt.Columns.Add("ArrSubmitDateTime", typeof(DateTime));
            dt.Columns.Add("ArrCompletedDateTime", typeof(DateTime));
            dt.Columns.Add("ArrStatus", typeof(string));
            dt.Columns.Add("ArrError", typeof(string));
            using (var context = new ApplicationDbContext())
            {
                // A deferred query. Nothing runs against the database until Count or the foreach
                // below.
                var query = from a in context.RemoteRendererConversionLogs
                            select a;

                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // Lowercasing both sides makes the search case-insensitive. For example, "CAR"
                    // matches a BlobName of "models/car.fbx" or a ModelId containing "car".
                    query = query.Where(a => a.BlobName.ToLower().Contains(search) || a.ModelId.ToLower().Contains(search));
                }
                // Count the filtered records before applying limit/offset restrictions
                recordCount = query.Count();

                // Any order not starting with "desc", including "asc" or garbage, sorts ascending.
                if (sortOrder.StartsWith("desc"))
                {
                    // Client column names map to entity fields: ConversionId to ArrConversionId,
                    // SubmitDate to ArrSubmitDateTime, CompletedDate to ArrCompletedDateTime.
                    switch (sortColumn)
                    {
                        case "BlobName":
                            query = query.OrderByDescending(a => a.BlobName);
                            break;
                        case "ConversionId":
                            query = query.OrderByDescending(a => a.ArrConversionId);
                            break;
                        case "SubmitDate":
                            query = query.OrderByDescending(a => a.ArrSubmitDateTime);
                            break;
                        case "CompletedDate":
                            query = query.OrderByDescending(a => a.ArrCompletedDateTime);
                            break;
                        case "Status":
                            query = query.OrderByDescending(a => a.ArrStatus);
                            break;
                        case "Error":
                            query = query.OrderByDescending(a => a.ArrError);
                            break;
                        // Unknown columns, including the "ModifiedDate" default, sort by submit
                        // time.
                        default:
                            query = query.OrderByDescending(a => a.ArrSubmitDateTime);
                            break;
                    }
                }
                else
                {
                    switch (sortColumn)
                    {
                        case "BlobName":
                            query = query.OrderBy(a => a.BlobName);
                            break;
                        case "ConversionId":
                            query = query.OrderBy(a => a.ArrConversionId);
                            break;
                        case "SubmitDate":
                            query = query.OrderBy(a => a.ArrSubmitDateTime);
                            break;
                        case "CompletedDate":
                            query = query.OrderBy(a => a.ArrCompletedDateTime);
                            break;
                        case "Status":
                            query = query.OrderBy(a => a.ArrStatus);
                            break;
                        case "Error":
                            query = query.OrderBy(a => a.ArrError);
                            break;
                        default:
                            query = query.OrderBy(a => a.ArrSubmitDateTime);
                            break;
                    }
                }
                // Skip follows an OrderBy in every branch, which Entity Framework requires before
                // Skip is allowed.
                if (offset != -1)
                {
                    query = query.Skip(offset);
                }
                // limit and offset work independently. For example, limit=10 alone returns the
                // first 10 rows, but the reply isn't flagged as paged.
                if (limit != -1)
                {
                    query = query.Take(limit);
                }

                // The query runs here, returning at most limit rows after skipping offset rows.
                foreach (var log in query)
                {
                    DataRow dr = dt.Rows.Add();
                    dr["Id"] = log.Id;
                    dr["ModelId"] = log.ModelId;
                    dr["BlobName"] = log.BlobName;
                    dr["ArrConversionId"] = log.ArrConversionId;
                    // Missing dates stay DBNull instead of being written as default DateTime
                    // values.
                    if (log.ArrSubmitDateTime.HasValue)
                        dr["ArrSubmitDateTime"] = log.ArrSubmitDateTime;
                    if (log.ArrCompletedDateTime.HasValue)
                        dr["ArrCompletedDateTime"] = log.ArrCompletedDateTime;
                    dr["ArrStatus"] = log.ArrStatus;
                    dr["ArrError"] = log.ArrError;
                }
            }

            if (outputFormat.Contains("application/json"))
            {
                // Paged only when both values came in, matching the other listing actions.
                bool pagedResults = limit != -1 && offset != -1;
                responseMsg = WebApiHelper.DataTableToJsonResponse(dt, pagedResults, recordCount, true);
            }
            else
            {
                bool pagedResults = limit != -1 && offset != -1;
                responseMsg = WebApiHelper.DataTableToXmlResponse(dt, "ArrConversionLog", true, pagedResults, recordCount);
            }
            return responseMsg;
        }



        /// <summary>
        /// Pages through RemoteRenderableModel mappings from the database with the same search,
        /// sort and paging rules as ConversionLogs.
        /// </summary>
        [HttpGet, Route("ModelIdSasUrls"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetModelIdMappings(HttpRequestMessage request)
        {
            HttpResponseMessage responseMsg = null;
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;
            responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            string outputFormat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    outputFormat = "application/json";
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            int limit = -1;
            int offset = -1;
            string sortColumn = "ModifiedDate";
            string sortOrder = "desc";
            string search = null;
            Dictionary<string, object> parsedToken = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sortColumn, ref sortOrder, ref search, ref parsedToken);
            if (string.IsNullOrWhiteSpace(sortColumn))
            {
                sortColumn = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            var parameters = request.GetQueryNameValuePairs();

            int recordCount = 0;

            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("ModelId", typeof(string));
            dt.Columns.Add("StorageAccountName", typeof(string));
            dt.Columns.Add("ContainerName", typeof(string));
            dt.Columns.Add("BlobName", typeof(string));
            dt.Columns.Add("SasUrl", typeof(string));
            dt.Columns.Add("SasUrlExpiryDate", typeof(DateTime));
            using (var context = new ApplicationDbContext())
            {
                var query = from a in context.RemoteRenderableModels
                            select a;

                if (!string.IsNullOrWhiteSpace(search))
                {
                    search = search.ToLower();
                    // Search matches BlobName or ModelId case-insensitively, the same as the
                    // conversion log listing.
                    query = query.Where(a => a.BlobName.ToLower().Contains(search) || a.ModelId.ToLower().Contains(search));
                }
                // Count the filtered records before applying limit/offset restrictions
                recordCount = query.Count();

                // "desc" and anything starting with it sorts descending. Every other order sorts
                // ascending.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortColumn)
                    {
                        case "ModelId":
                            query = query.OrderByDescending(a => a.ModelId);
                            break;
                        case "StorageAccountName":
                            query = query.OrderByDescending(a => a.StorageAccountName);
                            break;
                        case "ContainerName":
                            query = query.OrderByDescending(a => a.ContainerName);
                            break;
                        case "BlobName":
                            query = query.OrderByDescending(a => a.BlobName);
                            break;
                        case "SasUrl":
                            query = query.OrderByDescending(a => a.SasUrl);
                            break;
                        case "SasUrlExpiryDate":
                            query = query.OrderByDescending(a => a.SasUrlExpiryDate);
                            break;
                        // Unknown columns, including the default "ModifiedDate", fall back to the
                        // Id key.
                        default:
                            query = query.OrderByDescending(a => a.Id);
                            break;
                    }
                }
                else
                {
                    switch (sortColumn)
                    {
                        case "ModelId":
                            query = query.OrderBy(a => a.ModelId);
                            break;
                        case "StorageAccountName":
                            query = query.OrderBy(a => a.StorageAccountName);
                            break;
                        case "ContainerName":
                            query = query.OrderBy(a => a.ContainerName);
                            break;
                        case "BlobName":
                            query = query.OrderBy(a => a.BlobName);
                            break;
                        case "SasUrl":
                            query = query.OrderBy(a => a.SasUrl);
                            break;
                        case "SasUrlExpiryDate":
                            query = query.OrderBy(a => a.SasUrlExpiryDate);
                            break;
                        default:
                            query = query.OrderBy(a => a.Id);
                            break;
                    }
                }
                // Offset and limit are applied after ordering, so pages stay stable between
                // requests.
                if (offset != -1)
                {
                    query = query.Skip(offset);
                }
                if (limit != -1)
                {
                    query = query.Take(limit);
                }

                // The database is queried here. Only the requested page is loaded.
                foreach (var model in query)
                {
                    DataRow dr = dt.Rows.Add();
                    dr["Id"] = model.Id;
                    dr["ModelId"] = model.ModelId;
                    dr["StorageAccountName"] = model.StorageAccountName;
                    dr["ContainerName"] = model.ContainerName;
                    dr["BlobName"] = model.BlobName;
                    dr["SasUrl"] = model.SasUrl;
                    // A null expiry stays DBNull in the table.
                    if (model.SasUrlExpiryDate.HasValue)
                        dr["SasUrlExpiryDate"] = model.SasUrlExpiryDate;
                }
            }

            if (outputFormat.Contains("application/json"))
            {
                // Paged only when both limit and offset were supplied.
                bool pagedResults = limit != -1 && offset != -1;
                responseMsg = WebApiHelper.DataTableToJsonResponse(dt, pagedResults, recordCount, true);
            }
            else
            {
                bool pagedResults = limit != -1 && offset != -1;
                responseMsg = WebApiHelper.DataTableToXmlResponse(dt, "ModelSasUrl", true, pagedResults, recordCount);
            }
            return responseMsg;
        }


        /// <summary>
        /// Returns the configured ARR account id, key and domain as XML to any authenticated
        /// caller, logging each success and failure.
        /// </summary>
        [HttpGet, Route("ArrCredentials"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetArrCredentials(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                string msg = "Missing ARR account info in web config.";
                string logMsg = $"Failed to get ARR credentials.\r\n{msg}";
                // Logs the configuration failure with the caller's user id, which may be null for
                // anonymous callers.
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrCredentials", true, 3, User.Identity.GetUserId(), logMsg);
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            // Security:  Let anonymous users call the service so they can tell the user that they need to login.
            HttpResponseMessage responseMsg = null;
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            var userName = User.Identity.GetUserName();
            var userId = User.Identity.GetUserId();

            //
            // Assuming the user is authenticated and had a valid userId
            //
            var accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];
            var accountKey = ConfigurationManager.AppSettings["RemoteRendererAccountKey"];
            var accountDomain = ConfigurationManager.AppSettings["RemoteRendererAccountDomain"];

            // Both the account id and key must be set. A blank domain is still emitted as an
            // element.
            if (!string.IsNullOrWhiteSpace(accountId) && !string.IsNullOrWhiteSpace(accountKey))
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement root = XmlHelper.CreateElement(xmlDoc, "Credentials", null);
                xmlDoc.AppendChild(root);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccountId", accountId);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccountKey", accountKey);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccountDomain", accountDomain);
                var xmlStr = XmlHelper.WriteXmlToString(xmlDoc, Encoding.UTF8);
                responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                // no-cache and no-store keep clients and proxies from storing the credential body.
                responseMsg.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                responseMsg.Content = new StringContent(xmlStr, Encoding.UTF8);
                var logentry = $"Obtained ARR credentials for user '{userId}' ({userName}).";
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrCredentials", true, 3, userId, logentry);
            }
            else
            {
                // A 501 with no body. The hint toward ArrAccessToken is written only to the usage
                // log.
                responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
                responseMsg.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                string msg = "ArrAccountKey is required. Client should try calling HTTP [GET] /AzureRemoteRendering/ArrAccessToken instead.";
                string logMsg = $"Failed to get ARR credentials.\r\n{msg}";
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrCredentials", true, 3, userId, logMsg);
            }

            return responseMsg;
        }

        /// <summary>
        /// Returns a newly fetched ARR access token with the account id and domain as XML, logging
        /// the expiry when it is known.
        /// </summary>
        [HttpGet, Route("ArrAccessToken"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage GetArrAccessToken(HttpRequestMessage request)
        {
            if (!_haveArrAccountInfo)
            {
                string msg = "Missing ARR account info in web config.";
                string logMsg = $"Failed to get ARR access token.\r\n{msg}";
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrAccessToken", true, 3, User.Identity.GetUserId(), logMsg);
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            // Security:  Let anonymous users call the service so they can tell the user that they need to login.
            HttpResponseMessage responseMsg = null;
            responseMsg = WebApiHelper.RedirectAnonymousUsers(User);
            if (responseMsg != null)
                return responseMsg;

            var userName = User.Identity.GetUserName();
            var userId = User.Identity.GetUserId();

            //
            // Assuming the user is authenticated and had a valid userId
            //
            var accountId = ConfigurationManager.AppSettings["RemoteRendererAccountId"];
            var accountDomain = ConfigurationManager.AppSettings["RemoteRendererAccountDomain"];

            string accessToken = null;
            DateTimeOffset? accessTokenExpiryTime = null;
            string error = null;
            // Fetches a fresh token on every call and does not use or update the shared static
            // token.
            if (AzureRemoteRendererHelper.GetAccessTokenForAzureRemoteRender(ref accessToken, ref accessTokenExpiryTime, ref error))
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlElement root = XmlHelper.CreateElement(xmlDoc, "Credentials", null);
                xmlDoc.AppendChild(root);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccountId", accountId);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccountDomain", accountDomain);
                XmlHelper.CreateAndAddChildElement(xmlDoc, root, "AccessToken", accessToken);
                var xmlStr = XmlHelper.WriteXmlToString(xmlDoc, Encoding.UTF8);
                responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                responseMsg.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                responseMsg.Content = new StringContent(xmlStr, Encoding.UTF8);
                // "R" formats the expiry as RFC 1123, for example "Mon, 01 Jan 2024 10:00:00 GMT".
                // With no expiry, the sentence is omitted.
                var logentry = $"Obtained ARR access token for user '{userId}' ({userName}).{(accessTokenExpiryTime.HasValue ? $" Expires at {accessTokenExpiryTime.Value.ToString("R")}." : null)}";
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrAccessToken", true, 3, userId, logentry);
            }
            else
            {
                // On failure the client gets a bare 501, and the helper's error text goes only to
                // the usage log.
                responseMsg = new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
                responseMsg.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                string msg = error;
                string logMsg = $"Failed to get ARR access token.\r\n{msg}";
                UsageLogHelper.AddUsageLogEntry("ARR", "ArrAccessToken", true, 3, userId, logMsg);
            }

            return responseMsg;
        }

        /// <summary>
        /// Deletes the listed blobs, and optionally every blob under each one's folder, from the
        /// input container.
        /// </summary>
        [HttpPost, Route("DeleteInputs"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteFilesInRemoteRendererInputContainer(HttpRequestMessage request)
        {
            if (!_haveArrStorageAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            var filenames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobName");
            bool deleteBlobsInSameFolder = false;
            // A missing DeleteBlobFolder value becomes "false". Unparsable text also leaves the
            // flag false.
            var boolStr = WebApiHelper.GetValuesFromNvc(formDataParams, "DeleteBlobFolder").FirstOrDefault() ?? "false";
            bool.TryParse(boolStr, out deleteBlobsInSameFolder);

            // Container from RemoteRendererInputBlobContainerName. All deletes below go through
            // this one client.
            BlobContainerClient container = AzureRemoteRendererHelper.GetContainer(ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"]);

            int fileDeleteCount = 0;
            int fileItemDeleteCount = 0;
            // Snapshots are deleted together with each blob. Names that don't exist are skipped
            // without error and are not counted.
            foreach (var filename in filenames)
            {
                // Delete blob filename
                if (container.DeleteBlobIfExists(filename, DeleteSnapshotsOption.IncludeSnapshots).Value)
                    fileDeleteCount++;
                // The folder sweep runs after the named blob is deleted, so that blob is not
                // counted again as a supporting file.
                if (deleteBlobsInSameFolder)
                {
                    //
                    // Delete all blobs in the same folder
                    //
                    var itemFolder = Path.GetDirectoryName(filename)?.Replace('\\', '/');
                    // Root-level names have an empty folder, so only the named blob is removed and
                    // no prefix listing runs.
                    if (!string.IsNullOrEmpty(itemFolder) && itemFolder != "/" && itemFolder != "\\")
                    {
                        // The prefix listing is flat. For example, prefix "models/car/" also
                        // returns blobs in deeper paths such as "models/car/tex/a.png", and all of
                        // them are deleted.
                        var blobsInItemFolder = container.GetBlobs(BlobTraits.None, BlobStates.None, itemFolder + "/");
                        foreach (var blobItem in blobsInItemFolder)
                        {
                            // Delete blob filename
                            if (container.DeleteBlobIfExists(blobItem.Name, DeleteSnapshotsOption.IncludeSnapshots).Value)
                            {
                                fileItemDeleteCount++;
                            }
                        }
                    }
                }
            }

            // The supporting file count appears only when the folder option was on. Two names in
            // one folder don't double-count, since the second sweep finds only blobs that still
            // exist.
            var resultMsg = $"Deleted {fileDeleteCount} input files from Azure Storage";
            if (deleteBlobsInSameFolder)
                resultMsg += $" plus {fileItemDeleteCount} supporting files";

            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }

        /// <summary>
        /// Same deletion rules as DeleteInputs, applied to the output container.
        /// </summary>
        [HttpPost, Route("DeleteOutputs"), EnableCorsAttribute("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteFilesInRemoteRendererOutputContainer(HttpRequestMessage request)
        {
            if (!_haveArrStorageAccountInfo)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotImplemented);
            }

            var responseMsg = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            if (responseMsg != null)
                return responseMsg;

            var ctype = request.Content.Headers.ContentType;
            var mediaType = ctype != null && ctype.MediaType != null ? ctype.MediaType : "";

            NameValueCollection formDataParams = null;
            if (request.Content.IsFormData())
                formDataParams = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formDataParams = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            var filenames = WebApiHelper.GetValuesFromNvc(formDataParams, "BlobName");
            bool deleteBlobsInSameFolder = false;
            var boolStr = WebApiHelper.GetValuesFromNvc(formDataParams, "DeleteBlobFolder").FirstOrDefault() ?? "false";
            bool.TryParse(boolStr, out deleteBlobsInSameFolder);

            // Container from RemoteRendererOutputBlobContainerName. Deleted .arrAsset blobs don't
            // touch RemoteRenderableModel records.
            BlobContainerClient container = AzureRemoteRendererHelper.GetContainer(ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"]);

            int fileDeleteCount = 0;
            int fileItemDeleteCount = 0;
            foreach (var filename in filenames)
            {
                // Delete blob filename
                if (container.DeleteBlobIfExists(filename, DeleteSnapshotsOption.IncludeSnapshots).Value)
                    fileDeleteCount++;
                if (deleteBlobsInSameFolder)
                {
                    //
                    // Delete all blobs in the same folder
                    //
                    var itemFolder = Path.GetDirectoryName(filename)?.Replace('\\', '/');
                    // As for inputs, root-level names skip the folder sweep, and a folder name
                    // turns into a "folder/" prefix.
                    if (!string.IsNullOrEmpty(itemFolder) && itemFolder != "/" && itemFolder != "\\")
                    {
                        var blobsInItemFolder = container.GetBlobs(BlobTraits.None, BlobStates.None, itemFolder + "/");
                        foreach (var blobItem in blobsInItemFolder)
                        {
                            // Delete blob filename
                            if (container.DeleteBlobIfExists(blobItem.Name, DeleteSnapshotsOption.IncludeSnapshots).Value)
                            {
                                fileItemDeleteCount++;
                            }
                        }
                    }
                }
            }
            // Reports counts only. The status is 200 even when nothing was deleted.
            var resultMsg = $"Deleted {fileDeleteCount} output files from Azure Storage";
            if (deleteBlobsInSameFolder)
                resultMsg += $" plus {fileItemDeleteCount} supporting files";

            responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            responseMsg.Content = new StringContent(resultMsg, Encoding.UTF8);
            return responseMsg;
        }
    }
}
