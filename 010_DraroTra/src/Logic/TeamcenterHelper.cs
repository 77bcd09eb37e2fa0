/*
 * Reads server definitions and their root-node lists from the application database into
 * DataTables, and wraps an HTTP API whose base address comes from the SelmeNiaApiServerUrl app
 * setting. The API calls come in two parallel families: session-scoped endpoints under
 * /api/Sessions/{sessionId}, and the /api/tc/ptme endpoints that take no session. Each family has
 * the same layers. A stream overload sends the GET and copies the body into a caller's stream. A
 * JSON overload buffers that body in memory and parses it. Item and revision wrappers take one
 * JSON object from the result and copy its fields into ref parameters. Every request goes through
 * WebApiHelper.SendHttpRequestRecordErrorToLog on the shared Global.HttpClient and blocks on the
 * async body read. Outcomes are reported through a bool return or ref flags plus a ref error
 * string, not through exceptions. The last method backfills TeamcenterModels rows from conversion
 * logs that consumed downloaded files.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Teamcenter;

namespace DraroTra.Logic
{
    /// <summary>
    /// Has no fields, so calls share no state. Each method opens its own database context or reads
    /// app settings afresh on every call, which means configuration changes take effect on the next
    /// request.
    /// </summary>
    public static class TeamcenterHelper
    {
        #region Server Management

        /// <summary>
        /// Builds a "Servers" table with one row per TeamcenterServerDefinition. When
        /// includeRootNodes is true, an extra DataTable-typed column holds, for each server, the
        /// nested table from GetTeamcenterServerDefinedRootNodes.
        /// </summary>
        public static DataTable GetTeamcenterServerListings(bool includeRootNodes)
        {
            DataTable tcServers = new DataTable("Servers");
            // Columns added without a type are string columns, so the Id is stored as text; that
            // is what lets the root-node pass read it back with "as string".
            tcServers.Columns.Add("Id");
            tcServers.Columns.Add("Name");
            tcServers.Columns.Add("Description");
            tcServers.Columns.Add("SiteUrl");
            tcServers.Columns.Add("UseFsc", typeof(bool));
            tcServers.Columns.Add("FscUrl");
            if (includeRootNodes)
            {
                tcServers.Columns.Add("RootNodes", typeof(DataTable));
            }

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (TeamcenterServerDefinition tcServerDef in context.TeamcenterServerDefinitions)
                {
                    // Rows.Add() with no arguments appends an empty row at once, and the cells are
                    // then filled in place.
                    DataRow row = tcServers.Rows.Add();
                    row["Id"] = tcServerDef.Id;
                    row["Name"] = tcServerDef.Name;
                    // Null optional values are skipped, so those cells keep their default DBNull
                    // rather than being assigned.
                    if (tcServerDef.Description != null)
                    {
                        row["Description"] = tcServerDef.Description;
                    }
                    row["SiteUrl"] = tcServerDef.SiteUrl;
                    row["UseFsc"] = tcServerDef.UseFsc;
                    if (tcServerDef.FscUrl != null)
                    {
                        row["FscUrl"] = tcServerDef.FscUrl;
                    }
                }

                // Root nodes are filled in a second pass, after every server row exists. Each
                // GetTeamcenterServerDefinedRootNodes call opens its own context and runs its own
                // query, so this costs one extra query per server.
                if (includeRootNodes)
                {
                    foreach (DataRow tcServerRow in tcServers.Rows.Cast<DataRow>())
                    {
                        // The whole nested table is stored as the cell value. A server with no
                        // root-node records gets an empty table with its four columns, not DBNull.
                        tcServerRow["RootNodes"] = GetTeamcenterServerDefinedRootNodes(tcServerRow["Id"] as string);
                    }
                }
            }

            return tcServers;
        }

        /// <summary>
        /// Returns a "RootNodes" table holding the TeamcenterServerRootUids records whose
        /// TeamcenterServerId equals tcServerId. An id with no matches gives an empty table that
        /// still has its Id, Name, Description and Uid columns.
        /// </summary>
        public static DataTable GetTeamcenterServerDefinedRootNodes(string tcServerId)
        {
            DataTable rootNodes = new DataTable("RootNodes");
            rootNodes.Columns.Add("Id");
            rootNodes.Columns.Add("Name");
            rootNodes.Columns.Add("Description");
            rootNodes.Columns.Add("Uid");

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (var definedRoot in context.TeamcenterServerRootUids.Where(item => (item.TeamcenterServerId == tcServerId)))
                {
                    DataRow row = rootNodes.Rows.Add();
                    row["Id"] = definedRoot.Id;
                    row["Name"] = definedRoot.Name;
                    if (definedRoot.Description != null)
                    {
                        row["Description"] = definedRoot.Description;
                    }
                    row["Uid"] = definedRoot.Uid;
                }
            }

            return rootNodes;
        }

        #endregion


        #region Node Data

        /// <summary>
        /// Fetches the object from the session ObjectData endpoint and maps one JSON object onto
        /// the ref outputs. It returns true only when such an object was found. On false the
        /// outputs keep whatever the caller passed in, and error holds the request or parse error,
        /// or is left unchanged when the body held no object.
        /// </summary>
        public static bool GetItemRevisionInfoFromTcApiServer(
            string sessionId,
            string itemRevUid,
            string userCdsid,
            ref string itemRevId,
            ref string itemRevName,
            ref string itemUid,
            ref string itemId,
            ref string itemName,
            ref string fileUid,
            ref string fileName,
            ref long? fileSize,
            ref long? fileLastModified,
            ref string error)
        {
            bool success = false;

            JToken nodeToken = null;
            if (RequestObjectDataFromTcApiServer(sessionId, itemRevUid, userCdsid, ref nodeToken, ref error))
            {
                // the node data REST request can either return an array of objects or a single object
                JObject nodeObj = null;
                // Example: a body of [ {..}, {..} ] uses only the first element, while [] or a
                // bare string leaves nodeObj null, so the method returns false.
                if (nodeToken != null && nodeToken.Type == JTokenType.Array && ((JArray)nodeToken).Count > 0)
                {
                    nodeObj = (JObject)((JArray)nodeToken)[0];
                }
                else if (nodeToken != null && nodeToken.Type == JTokenType.Object)
                {
                    nodeObj = (JObject)nodeToken;
                }
                if (nodeObj != null)
                {
                    // A missing key gives null, and so does a key that is present with a JSON null
                    // value, because the explicit string cast of a null token yields null.
                    // GetValue(string) matches key names exactly, including case.
                    itemUid = (nodeObj.GetValue("itemUid") != null) ? (string)nodeObj.GetValue("itemUid") : null;
                    itemId = (nodeObj.GetValue("itemId") != null) ? (string)nodeObj.GetValue("itemId") : null;
                    itemName = (nodeObj.GetValue("itemName") != null) ? (string)nodeObj.GetValue("itemName") : null;
                    itemRevId = (nodeObj.GetValue("itemRevId") != null) ? (string)nodeObj.GetValue("itemRevId") : null;
                    itemRevName = (nodeObj.GetValue("itemRevName") != null) ? (string)nodeObj.GetValue("itemRevName") : null;
                    fileUid = (nodeObj.GetValue("fileUid") != null) ? (string)nodeObj.GetValue("fileUid") : null;
                    // ReadPropertyAsLong accepts either a JSON integer or a numeric string, so
                    // "2048" and 2048 both give 2048; any other form gives null.
                    fileSize = ReadPropertyAsLong(nodeObj, "fileSize"); // Raw file size reported from Teamcenter in bytes
                    fileName = (nodeObj.GetValue("fileName") != null) ? (string)nodeObj.GetValue("fileName") : null;
                    fileLastModified = ReadPropertyAsLong(nodeObj, "fileLastModified");

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Follows the same request and parsing path as the revision variant, but the uid sent is
        /// an item uid. The response is read for itemRevUid instead of itemUid, which gives the
        /// caller the revision the server reports for that item.
        /// </summary>
        public static bool GetItemLatestRevisionInfoFromTcApiServer(
            string sessionId,
            string itemUid,
            string userCdsid,
            ref string itemId,
            ref string itemName,
            ref string itemRevUid,
            ref string itemRevId,
            ref string itemRevName,
            ref string fileUid,
            ref string fileName,
            ref long? fileSize,
            ref long? fileLastModified,
            ref string error)
        {
            bool success = false;

            JToken nodeToken = null;
            if (RequestObjectDataFromTcApiServer(sessionId, itemUid, userCdsid, ref nodeToken, ref error))
            {
                // the node data REST request can either return an array of objects or a single object
                JObject nodeObj = null;
                if (nodeToken != null && nodeToken.Type == JTokenType.Array && ((JArray)nodeToken).Count > 0)
                {
                    nodeObj = (JObject)((JArray)nodeToken)[0];
                }
                else if (nodeToken != null && nodeToken.Type == JTokenType.Object)
                {
                    nodeObj = (JObject)nodeToken;
                }
                if (nodeObj != null)
                {
                    itemId = (nodeObj.GetValue("itemId") != null) ? (string)nodeObj.GetValue("itemId") : null;
                    itemName = (nodeObj.GetValue("itemName") != null) ? (string)nodeObj.GetValue("itemName") : null;
                    itemRevUid = (nodeObj.GetValue("itemRevUid") != null) ? (string)nodeObj.GetValue("itemRevUid") : null;
                    itemRevId = (nodeObj.GetValue("itemRevId") != null) ? (string)nodeObj.GetValue("itemRevId") : null;
                    itemRevName = (nodeObj.GetValue("itemRevName") != null) ? (string)nodeObj.GetValue("itemRevName") : null;
                    fileUid = (nodeObj.GetValue("fileUid") != null) ? (string)nodeObj.GetValue("fileUid") : null;
                    fileSize = ReadPropertyAsLong(nodeObj, "fileSize"); // Raw file size reported from Teamcenter in bytes
                    fileName = (nodeObj.GetValue("fileName") != null) ? (string)nodeObj.GetValue("fileName") : null;
                    fileLastModified = ReadPropertyAsLong(nodeObj, "fileLastModified");

                    success = true;
                }
            }

            return success;
        }

        #endregion


        #region API Server Requests

        /// <summary>
        /// Validates the inputs and then sends GET
        /// {base}/api/Sessions/{sessionId}/ObjectData/{objectUid}?cdsid={userCdsid}. On a success
        /// status, the raw body is copied into writeTo. The caller owns writeTo, and its position
        /// is left at the end of the copied data. sessionId is not checked before use.
        /// </summary>
        public static bool RequestObjectDataFromTcApiServer(
            string sessionId,
            string objectUid,
            string userCdsid,
            Stream writeTo,
            ref MediaTypeHeaderValue contentType,
            ref HttpStatusCode httpStatusCode,
            ref string error
            )
        {
            bool success = false;

            // The base URL is read on every call. A missing or whitespace value fails before any
            // request is built, and in that case httpStatusCode and contentType are not touched.
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            if (String.IsNullOrEmpty(objectUid))
            {
                error = $"Object UID value is null or empty";
                return false;
            }

            if (String.IsNullOrEmpty(userCdsid))
            {
                error = $"User CDSID value is null or empty";
                return false;
            }

            // The values are placed into the path and query exactly as given. For example,
            // objectUid "abc" and cdsid "u1" produce
            // {base}/api/Sessions/{sessionId}/ObjectData/abc?cdsid=u1.
            string url = $"{baseUrl}/api/Sessions/{sessionId}/ObjectData/{objectUid}?cdsid={userCdsid}";
            string callingMethod = "Teamcenter API";

            // int.TryParse sets the out value to 0 when it fails, which is why the fallback
            // assigns 30 again. So "45" gives 45, while a missing value, "abc", "0" or "-5" all
            // give 30.
            int httpRequestTimeoutSeconds = 30;
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // Create HttpRequestMessage
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            // The returned response is used directly; its status code is copied out before success
            // is checked.
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            // The status is reported for both successful and failed responses, so a caller can
            // tell, for example, a 404 from a 403 even when the method returns false.
            httpStatusCode = responseMessage.StatusCode;
            if (responseMessage.IsSuccessStatusCode)
            {
                // Read the response as a stream
                Task<Stream> readStreamTask = responseMessage.Content.ReadAsStreamAsync();
                // The same timeout is reused as the limit on opening the body stream. If the
                // stream is not ready in time, the method returns false without setting error or
                // contentType.
                if (readStreamTask.Wait(httpRequestTimeoutSeconds * 1000))
                {
                    // CopyTo writes starting at writeTo's current position, so anything already in
                    // the stream is kept ahead of the new data.
                    readStreamTask.Result.CopyTo(writeTo);
                    contentType = responseMessage.Content.Headers.ContentType;

                    success = true;
                }
            }
            else
            {
                // The HTTP reason phrase, such as "Not Found", becomes the error text.
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }

        /// <summary>
        /// Buffers the ObjectData body in a MemoryStream and parses it as a single JSON token of
        /// any kind: object, array or scalar. resultJson is cleared first, so it is null whenever
        /// the method returns false.
        /// </summary>
        public static bool RequestObjectDataFromTcApiServer(
            string sessionId,
            string uid,
            string userCdsid,
            ref JToken resultJson,
            ref string error
            )
        {
            bool success = false;

            resultJson = null;

            MemoryStream responseStream = new MemoryStream();
            MediaTypeHeaderValue contentType = null;
            HttpStatusCode httpStatusCode = HttpStatusCode.OK;

            if (RequestObjectDataFromTcApiServer(sessionId, uid, userCdsid, responseStream, ref contentType, ref httpStatusCode, ref error))
            {
                // The copy leaves the stream positioned at its end. Without this rewind the reader
                // would see no input and JToken.ReadFrom would throw.
                if (responseStream.CanSeek)
                {
                    responseStream.Position = 0;
                }

                // Disposing the reader chain also disposes the MemoryStream, so the buffer does
                // not outlive this block.
                using (StreamReader responseReader = new StreamReader(responseStream))
                using (JsonTextReader reader = new JsonTextReader(responseReader))
                {
                    try
                    {
                        resultJson = JToken.ReadFrom(reader);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        // Parse failures are turned into a full exception string, while HTTP
                        // failures pass through with only the reason phrase set by the stream
                        // overload.
                        string exString = ExceptionUtility.WriteExceptionToString(ex);
                        error = exString;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Single-object read check: sends GET
        /// {base}/api/Sessions/{sessionId}/Privileges/{objectUid}?cdsid=.... Any success status
        /// counts as read access, and the body is never read. Unlike ObjectData, this method does
        /// not check objectUid or userCdsid for empty values.
        /// </summary>
        public static void RequestAccessCheckFromTcApiServer(string sessionId,
            string objectUid,
            string userCdsid,
            ref bool hasReadAccess,
            ref string error)
        {
            // Both outputs are reset first, so every early return reports no access and carries
            // only its own error.
            hasReadAccess = false;
            error = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return;
            }

            string url = $"{baseUrl}/api/Sessions/{sessionId}/Privileges/{objectUid}?cdsid={userCdsid}";
            string callingMethod = "Teamcenter API";

            // This access check reads "SelmeNiaApiHttpTimeoutSeconds" instead of
            // "HttpTimeoutSeconds", with the same fallback to 30.
            int httpRequestTimeoutSeconds = 30;
            // The access checks read "SelmeNiaApiHttpTimeoutSeconds", not "HttpTimeoutSeconds",
            // with the same fallback to 30.
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiHttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // create the request
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);

            // send the request
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                hasReadAccess = true;
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }
        }

        /// <summary>
        /// Batch read check: POSTs all uids in one JSON body and expects a response of the form
        /// {"status":{uid:bool,...}}. hasReadAccess is allocated with the same length as
        /// objectUids, and each position answers the uid at the same index. A null objectUids
        /// throws at .Length before any output is set.
        /// </summary>
        public static bool RequestAccessCheckFromTcApiServer(string sessionId, string[] objectUids,
            string userCdsid,
            ref bool[] hasReadAccess,
            ref string error)
        {
            bool success = false;

            hasReadAccess = new bool[objectUids.Length];
            error = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            string url = $"{baseUrl}/api/Sessions/{sessionId}/Privileges";

            // Builds the body with System.Text.Json nodes, for example
            // {"accessorID":"u1","privilegeType":"READ","objectUIDs":["a","b"]}.
            JsonObject jsonTopObject = new JsonObject();
            jsonTopObject.Add("accessorID", userCdsid);
            jsonTopObject.Add("privilegeType", "READ");
            JsonArray objectUidsArray = new JsonArray();
            foreach (string uid in objectUids)
            {
                objectUidsArray.Add(uid);
            }
            jsonTopObject.Add("objectUIDs", objectUidsArray);
            string requestJson = jsonTopObject.ToJsonString();

            string callingMethod = "Teamcenter API";

            int httpRequestTimeoutSeconds = 30;
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiHttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // Set an adaptive timeout for special batch mode
            httpRequestTimeoutSeconds = Math.Max(httpRequestTimeoutSeconds, 5 * objectUids.Length);

            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                try
                {
                    Task<Stream> response = responseMessage.Content.ReadAsStreamAsync();

                    // The wait uses a fixed 15-second limit and its result is not checked; Result
                    // on the next line then blocks until the stream is available.
                    response.Wait(15 * 1000);
                    using (Stream ticketResponse = response.Result)
                    {
                        JsonObject responseTopLevelJson = JsonNode.Parse(ticketResponse).AsObject();
                        // The "as" cast turns a missing or non-object "status" into null. In that
                        // case every entry stays false, yet the method still returns true.
                        JsonObject statusJsonObject = responseTopLevelJson["status"] as JsonObject;

                        if (statusJsonObject != null)
                        {
                            for (int i = 0; i < objectUids.Length; i++)
                            {
                                string uid = objectUids[i];
                                // Each uid is looked up by its exact key. A missing key or a JSON
                                // null leaves that entry false. A non-boolean value makes
                                // GetValue<bool> throw, which is caught below, so the method
                                // returns false with the message as error. Duplicate uids in the
                                // input each receive the same answer.
                                JsonValue uidStatus = statusJsonObject[uid]?.AsValue();
                                if (uidStatus != null)
                                {
                                    hasReadAccess[i] = uidStatus.GetValue<bool>();
                                }
                                else
                                {
                                    // information not present, must use applicable access default
                                    hasReadAccess[i] = false;
                                }
                            }
                        }

                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept here, unlike the JSON overloads, which
                    // store the full exception string.
                    error = ex.Message;
                }
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }

        /// <summary>
        /// Asks the server to fetch a file by POSTing the form fields User, ImanFileUid and
        /// DownloadId to {base}/api/Sessions/{sessionId}/DownloadFile. The server replies with JSON
        /// whose "location" value is returned as downloadedFilePath. The file itself is never read
        /// here, and downloadedFilePath is null on every failure path.
        /// </summary>
        public static bool RequestFileDownloadFromTcApiServer(
            string sessionId,
            string tcUserId,
            string downloadId,
            string imanFileUid,
            out string downloadedFilePath,
            ref string error)
        {
            bool success = false;

            downloadedFilePath = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            string url = $"{baseUrl}/api/Sessions/{sessionId}/DownloadFile";
            HttpContent sessionIdContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("User", tcUserId),
                    new KeyValuePair<string, string>("ImanFileUid", imanFileUid),
                    new KeyValuePair<string, string>("DownloadId", downloadId)
                });

            string callingMethod = "Teamcenter API";

            // This timeout is fixed and is not read from configuration.
            int httpRequestTimeoutSeconds = 3600; // download could be huge, set a long timeout

            // create the request
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = sessionIdContent;

            // send the request
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                JObject topLevelJsonObject = null;
                try
                {
                    Task<Stream> response = responseMessage.Content.ReadAsStreamAsync();
                    // The wait has no limit, so the call blocks until the body stream is ready.
                    response.Wait();
                    using (StreamReader responseReader = new StreamReader(response.Result))
                    using (JsonTextReader reader = new JsonTextReader(responseReader))
                    {
                        // The cast throws when the top-level JSON is not an object, for example an
                        // array. That exception is handled by the catch below.
                        topLevelJsonObject = (JObject)JToken.ReadFrom(reader);
                    }
                }
                catch (Exception)
                {
                    // Parse failures are swallowed, leaving topLevelJsonObject null. Control then
                    // reaches the else branch, so error becomes "Response lacked 'Location'."
                    // instead of the exception text.
                    success = false;
                }

                JToken locationAttr = null;
                // The key lookup ignores case, so "location", "Location" and "LOCATION" are all
                // accepted.
                if (topLevelJsonObject != null && topLevelJsonObject.TryGetValue("location", StringComparison.InvariantCultureIgnoreCase, out locationAttr))
                {
                    downloadedFilePath = locationAttr.Value<string>();
                    success = true;
                }
                else
                {
                    error = "Response lacked 'Location'.";
                }
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }
        #endregion


        #region Teamcenter PTME Web API

        /// <summary>
        /// Does the same mapping as GetItemRevisionInfoFromTcApiServer, but reads the node through
        /// the ptme data endpoint, which needs no session id.
        /// </summary>
        public static bool GetItemRevisionNodeInfoFromTeamcenter(
            string itemRevUid,
            string userCdsid,
            ref string itemRevId,
            ref string itemRevName,
            ref string itemUid,
            ref string itemId,
            ref string itemName,
            ref string fileUid,
            ref string fileName,
            ref long? fileSize,
            ref long? fileLastModified,
            ref string error)
        {
            bool success = false;

            JToken nodeToken = null;
            if (GetNodeFromTeamcenter(itemRevUid, userCdsid, ref nodeToken, ref error))
            {
                // the node data REST request can either return an array of objects or a single object
                JObject nodeObj = null;
                if (nodeToken != null && nodeToken.Type == JTokenType.Array && ((JArray)nodeToken).Count > 0)
                {
                    nodeObj = (JObject)((JArray)nodeToken)[0];
                }
                else if (nodeToken != null && nodeToken.Type == JTokenType.Object)
                {
                    nodeObj = (JObject)nodeToken;
                }
                if (nodeObj != null)
                {
                    itemUid = (nodeObj.GetValue("itemUid") != null) ? (string)nodeObj.GetValue("itemUid") : null;
                    itemId = (nodeObj.GetValue("itemId") != null) ? (string)nodeObj.GetValue("itemId") : null;
                    itemName = (nodeObj.GetValue("itemName") != null) ? (string)nodeObj.GetValue("itemName") : null;
                    itemRevId = (nodeObj.GetValue("itemRevId") != null) ? (string)nodeObj.GetValue("itemRevId") : null;
                    itemRevName = (nodeObj.GetValue("itemRevName") != null) ? (string)nodeObj.GetValue("itemRevName") : null;
                    fileUid = (nodeObj.GetValue("fileUid") != null) ? (string)nodeObj.GetValue("fileUid") : null;
                    fileSize = ReadPropertyAsLong(nodeObj, "fileSize"); // Raw file size reported from Teamcenter in bytes
                    fileName = (nodeObj.GetValue("fileName") != null) ? (string)nodeObj.GetValue("fileName") : null;
                    fileLastModified = ReadPropertyAsLong(nodeObj, "fileLastModified");

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Does the same mapping as GetItemLatestRevisionInfoFromTcApiServer, using the ptme data
        /// endpoint with an item uid and no session id.
        /// </summary>
        public static bool GetItemLatestRevisionNodeInfoFromTeamcenter(
            string itemUid,
            string userCdsid,
            ref string itemId,
            ref string itemName,
            ref string itemRevUid,
            ref string itemRevId,
            ref string itemRevName,
            ref string fileUid,
            ref string fileName,
            ref long? fileSize,
            ref long? fileLastModified,
            ref string error)
        {
            bool success = false;

            JToken nodeToken = null;
            if (GetNodeFromTeamcenter(itemUid, userCdsid, ref nodeToken, ref error))
            {
                // the node data REST request can either return an array of objects or a single object
                JObject nodeObj = null;
                if (nodeToken != null && nodeToken.Type == JTokenType.Array && ((JArray)nodeToken).Count > 0)
                {
                    nodeObj = (JObject)((JArray)nodeToken)[0];
                }
                else if (nodeToken != null && nodeToken.Type == JTokenType.Object)
                {
                    nodeObj = (JObject)nodeToken;
                }
                if (nodeObj != null)
                {
                    itemId = (nodeObj.GetValue("itemId") != null) ? (string)nodeObj.GetValue("itemId") : null;
                    itemName = (nodeObj.GetValue("itemName") != null) ? (string)nodeObj.GetValue("itemName") : null;
                    itemRevUid = (nodeObj.GetValue("itemRevUid") != null) ? (string)nodeObj.GetValue("itemRevUid") : null;
                    itemRevId = (nodeObj.GetValue("itemRevId") != null) ? (string)nodeObj.GetValue("itemRevId") : null;
                    itemRevName = (nodeObj.GetValue("itemRevName") != null) ? (string)nodeObj.GetValue("itemRevName") : null;
                    fileUid = (nodeObj.GetValue("fileUid") != null) ? (string)nodeObj.GetValue("fileUid") : null;
                    fileSize = ReadPropertyAsLong(nodeObj, "fileSize"); // Raw file size reported from Teamcenter in bytes
                    fileName = (nodeObj.GetValue("fileName") != null) ? (string)nodeObj.GetValue("fileName") : null;
                    fileLastModified = ReadPropertyAsLong(nodeObj, "fileLastModified");

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Sends GET {base}/api/tc/ptme/data, optionally followed by /{uid} and ?cdsid=.... On a
        /// success status it copies the body into writeTo, with the same status, timeout and
        /// content-type handling as the ObjectData stream overload.
        /// </summary>
        public static bool GetNodeFromTeamcenter(string uid, string userCdsid, Stream writeTo, ref MediaTypeHeaderValue contentType, ref HttpStatusCode httpStatusCode, ref string error)
        {
            bool success = false;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            string url = baseUrl + "/api/tc/ptme/data"; // endpoint to fetch information on the given node

            // exclude when getting the "root"
            if (!String.IsNullOrWhiteSpace(uid))
            {
                // For example, uid "" with cdsid "u1" requests {base}/api/tc/ptme/data?cdsid=u1,
                // while uid "x" requests {base}/api/tc/ptme/data/x?cdsid=u1.
                url += "/" + uid;
            }

            // Only null is checked here, so an empty cdsid still appends "?cdsid=" with an empty
            // value.
            if (userCdsid != null)
            {
                url += $@"?cdsid={userCdsid}";
            }

            string callingMethod = "Teamcenter API";

            // Node reads use "HttpTimeoutSeconds", the same setting as the ObjectData request,
            // whereas the access checks use "SelmeNiaApiHttpTimeoutSeconds".
            int httpRequestTimeoutSeconds = 30;
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // create the request
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);

            // send the request
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            httpStatusCode = responseMessage.StatusCode;
            if (responseMessage.IsSuccessStatusCode)
            {
                // Read the response as a stream
                Task<Stream> readStreamTask = responseMessage.Content.ReadAsStreamAsync();
                if (readStreamTask.Wait(httpRequestTimeoutSeconds * 1000))
                {
                    readStreamTask.Result.CopyTo(writeTo);
                    contentType = responseMessage.Content.Headers.ContentType;

                    success = true;
                }
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }

        /// <summary>
        /// Buffers and parses the ptme node body exactly as the ObjectData JSON overload does:
        /// rewind, read one token, and clear resultJson on any failure.
        /// </summary>
        public static bool GetNodeFromTeamcenter(string uid, string userCdsid, ref JToken resultJson, ref string error)
        {
            bool success = false;

            resultJson = null;

            MemoryStream responseStream = new MemoryStream();
            MediaTypeHeaderValue contentType = null;
            HttpStatusCode httpStatusCode = HttpStatusCode.OK;

            if (GetNodeFromTeamcenter(uid, userCdsid, responseStream, ref contentType, ref httpStatusCode, ref error))
            {
                if (responseStream.CanSeek)
                {
                    responseStream.Position = 0;
                }

                using (StreamReader responseReader = new StreamReader(responseStream))
                using (JsonTextReader reader = new JsonTextReader(responseReader))
                {
                    try
                    {
                        resultJson = JToken.ReadFrom(reader);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        string exString = ExceptionUtility.WriteExceptionToString(ex);
                        error = exString;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Single-file read check against {base}/api/tc/ptme/fileaccess. As in the session variant,
        /// any success status means access and the body is ignored. A blank puid leaves the path
        /// without its final segment.
        /// </summary>
        public static void CheckJtFileAccess(string puid, string userCdsid, ref bool hasReadAccess, ref string error)
        {
            hasReadAccess = false;
            error = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return;
            }

            string url = baseUrl + "/api/tc/ptme/fileaccess";

            if (!String.IsNullOrWhiteSpace(puid))
            {
                url += "/" + puid;
            }

            if (userCdsid != null)
            {
                url += $@"?cdsid={userCdsid}";
            }

            string callingMethod = "Teamcenter API";

            int httpRequestTimeoutSeconds = 30;
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiHttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // create the request
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);

            // send the request
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                hasReadAccess = true;
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }
        }

        /// <summary>
        /// Batch file check: POSTs the same body shape as the session batch check, to
        /// {base}/api/tc/ptme/fileaccess. It applies the same five-seconds-per-puid floor and
        /// parses "status" the same way, so index i of hasReadAccess answers puids[i].
        /// </summary>
        public static bool CheckJtFileAccess(string[] puids, string userCdsid, ref bool[] hasReadAccess, ref string error)
        {
            bool success = false;

            hasReadAccess = new bool[puids.Length];
            error = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            string url = baseUrl + "/api/tc/ptme/fileaccess";

            JsonObject jsonTopObject = new JsonObject();
            jsonTopObject.Add("accessorID", userCdsid);
            jsonTopObject.Add("privilegeType", "READ");
            JsonArray objectUidsArray = new JsonArray();
            foreach (string uid in puids)
            {
                objectUidsArray.Add(uid);
            }
            jsonTopObject.Add("objectUIDs", objectUidsArray);
            string requestJson = jsonTopObject.ToJsonString();

            string callingMethod = "Teamcenter API";

            int httpRequestTimeoutSeconds = 30;
            if (!int.TryParse(
                System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiHttpTimeoutSeconds"],
                out httpRequestTimeoutSeconds) || httpRequestTimeoutSeconds <= 0)
            {
                httpRequestTimeoutSeconds = 30;
            }

            // Set an adaptive timeout for special batch mode
            httpRequestTimeoutSeconds = Math.Max(httpRequestTimeoutSeconds, 5 * puids.Length);

            // Unlike the single-file check, the puids travel only in the JSON body and the URL
            // carries no cdsid query.
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                try
                {
                    Task<Stream> response = responseMessage.Content.ReadAsStreamAsync();

                    response.Wait(15 * 1000);
                    using (Stream ticketResponse = response.Result)
                    {
                        JsonObject responseTopLevelJson = JsonNode.Parse(ticketResponse).AsObject();
                        JsonObject statusJsonObject = responseTopLevelJson["status"] as JsonObject;

                        if (statusJsonObject != null)
                        {
                            for (int i = 0; i < puids.Length; i++)
                            {
                                string uid = puids[i];
                                JsonValue uidStatus = statusJsonObject[uid]?.AsValue();
                                if (uidStatus != null)
                                {
                                    hasReadAccess[i] = uidStatus.GetValue<bool>();
                                }
                                else
                                {
                                    // information not present, must use applicable access default
                                    hasReadAccess[i] = false;
                                }
                            }
                        }

                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }

        /// <summary>
        /// Requests a file through the ptme files endpoint by POSTing the form fields UserCdsid, Id
        /// and FileUid. It returns the "location" path from the JSON reply and leaves
        /// downloadedFilePath null on failure.
        /// </summary>
        public static bool DownloadJtFileFromTeamcenter(
            string tcUserId,
            string downloadId,
            string imanfilepuid,
            out string downloadedFilePath,
            ref string error)
        {
            bool success = false;

            downloadedFilePath = null;

            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                error = @"WebConfig ""SelmeNiaApiServerUrl"" value missing";
                return false;
            }

            string url = baseUrl + "/api/tc/ptme/files";
            HttpContent sessionIdContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("UserCdsid", tcUserId),
                    new KeyValuePair<string, string>("Id", downloadId),
                    new KeyValuePair<string, string>("FileUid", imanfilepuid)
                });

            string callingMethod = "Teamcenter API";

            // This timeout is fixed and is not read from configuration.
            int httpRequestTimeoutSeconds = 3600; // download could be huge, set a long timeout

            // create the request
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url);
            requestMessage.Content = sessionIdContent;

            // send the request
            HttpResponseMessage responseMessage = WebApiHelper.SendHttpRequestRecordErrorToLog(
                Global.HttpClient, requestMessage, httpRequestTimeoutSeconds, callingMethod);

            if (responseMessage.IsSuccessStatusCode)
            {
                JObject topLevelJsonObject = null;
                try
                {
                    Task<Stream> response = responseMessage.Content.ReadAsStreamAsync();
                    response.Wait();
                    using (StreamReader responseReader = new StreamReader(response.Result))
                    using (JsonTextReader reader = new JsonTextReader(responseReader))
                    {
                        topLevelJsonObject = (JObject)JToken.ReadFrom(reader);
                    }
                }
                catch (Exception)
                {
                    success = false;
                }

                // The null-conditional covers the case where parsing failed and left the object
                // null. Unlike the session download, GetValue matches "location" exactly, so a
                // reply keyed "Location" would set error instead.
                JToken locationValue = topLevelJsonObject?.GetValue("location");
                if (locationValue != null)
                {
                    string filePath =
                            locationValue.Value<string>();

                    downloadedFilePath = filePath;

                    success = true;
                }
                else
                {
                    error = "Response lacked 'location'.";
                }
            }
            else
            {
                error = responseMessage.ReasonPhrase;
            }

            return success;
        }

        /// <summary>
        /// Reads a property that may arrive as either a number or a string, and returns null for
        /// anything unusable. A missing key, JSON null or undefined gives null; an integer is
        /// returned as is.
        /// </summary>
        private static long? ReadPropertyAsLong(JObject resultJson, string propName)
        {
            if (resultJson == null)
            {
                return null;
            }

            JToken obj = resultJson.GetValue(propName);

            if (obj == null || obj.Type == JTokenType.Null || obj.Type == JTokenType.Undefined)
            {
                return null;
            }
            else if (obj.Type == JTokenType.String)
            {
                long longVal = -1;
                // long.TryParse accepts surrounding whitespace and a leading sign, so " 42 " gives
                // 42, while "1.5" or "abc" give null.
                if (long.TryParse(obj.Value<string>(), out longVal)) // Raw file size reported from Teamcenter in bytes
                {
                    return longVal;
                }
                else
                {
                    return null;
                }
            }
            else if (obj.Type == JTokenType.Integer)
            {
                return obj.Value<long>();
            }

            // Any other token type, such as a float like 12.0 or a boolean, falls through to null.
            return null;
        }
        #endregion

        /// <summary>
        /// Adds the TeamcenterModels rows that are missing for models converted from a Teamcenter
        /// download: a conversion log whose input is a download names the model as its output.
        /// </summary>
        public static void PopulateTeamcenterModelsTableFromConversionLogAndDownloads()
        {
            // The whole backfill runs in one context and is committed by the single SaveChanges at
            // the end.
            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                // Follows each download to the conversion logs that took it as input, then to the
                // model files those logs produced. Models that already have a TeamcenterModels row
                // are excluded. ToList materialises the results before any entity is added to the
                // context.
                var missing = (from d in context.TeamcenterNodeDownloads
                               from cl in context.ConversionLogs.Where(c => c.InputFileId == d.Id)
                               from mf in context.ModelFiles.Where(m => m.Id == cl.OutputFileId)
                               where !context.TeamcenterModels.Any(t => t.ModelId == mf.Id)
                               select new { ModelId = mf.Id, mf.Name, d.ImanFileUID, d.SiteUrl }).ToList();
                // A model can be reached through several downloads or logs, so grouping by ModelId
                // keeps one candidate per model. With no ordering, which download's ImanFileUID
                // and SiteUrl win is not fixed. For example, model 7 reached from two downloads
                // yields a single row.
                foreach (var m in missing.GroupBy(a => a.ModelId).Select(g => g.First()))
                {
                    context.TeamcenterModels.Add(new EFModels.Teamcenter.TeamcenterModel { ModelId = m.ModelId, Name = m.Name, ImanFileUID = m.ImanFileUID, SiteUrl = m.SiteUrl });
                }
                // Running the method again adds nothing, because the where clause skips every
                // model that already has a row.
                context.SaveChanges();
            }
        }
    }
}
