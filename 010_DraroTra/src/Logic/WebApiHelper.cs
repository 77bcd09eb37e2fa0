using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;
using DraroTra.EFContext.Application;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DraroTra.Logic;
using Newtonsoft.Json.Linq;

namespace DraroTra.Logic
{
    /// <summary>
    /// Helper methods for Web API methods. Static methods only.
    /// </summary>
    public static partial class WebApiHelper
    {
        //These character typically appear in front of concat strings in code and are invisible, strip them off
        private static char[] charsToRemoveFromStart = new char[] { (char)0xFEFF, (char)0xFFFE };

        /// <summary>
        /// Parses HttpContent as HTML Form Data.
        /// </summary>
        /// <param name="content">HttpContent with Form Data.</param>
        /// <returns>NameValueCollection.</returns>
        public static NameValueCollection ParseHttpContentAsFormData(HttpContent content)
        {
            // Blocking on .Result can deadlock under a request synchronization context. It also
            // turns failures into an AggregateException.
            var task = content.ReadAsFormDataAsync();
            NameValueCollection result = task.Result;

            return result;
        }

        /// <summary>
        /// Parses HttpContent as Json Data into form NameValueCollection.
        /// </summary>
        /// <param name="content">HttpContent as Json Data into form NameValueCollection.</param>
        /// <returns>NameValueCollection.</returns>
        public static NameValueCollection ParseHttpContentAsJsonFormData(HttpContent content)
        {
            System.IO.Stream stream = null;
            NameValueCollection result = new NameValueCollection();
            
            Newtonsoft.Json.Linq.JObject jObject = null;
            try
            {
                // Any failure to read or parse leaves jObject null, so bad or empty JSON returns
                // an empty collection and no error is raised.
                stream = content.ReadAsStreamAsync().Result;

                using (var sr = new StreamReader(stream))
                using (var reader = new Newtonsoft.Json.JsonTextReader(sr))
                {
                    jObject = Newtonsoft.Json.Linq.JObject.Load(reader);
                }
            }
            catch { }
            finally
            {
                // The reader is disposed inside the using block, which usually closes the stream
                // already. Disposing again here covers the case where StreamReader creation itself
                // throws.
                if (stream != null) { stream.Dispose(); }
            }

            if (jObject != null)
            {
                foreach (Newtonsoft.Json.Linq.JProperty property in jObject.Properties())
                {
                    string key = property.Name;
                    // JToken.ToString formats nested objects and arrays as indented JSON, and
                    // strings come back without quotes.
                    string value = property.Value.ToString();
                    result.Add(key, value);
                }
            }
            return result;
        }

        /// <summary>
        /// Parses HttpContent as Multipart Data into form NameValueCollection.
        /// </summary>
        /// <param name="content">HttpContent with Multipart Data.</param>
        /// <returns>Returns NameValueCollection.</returns>
        public static NameValueCollection ParseHttpMultipartContentAsFormData(HttpContent content)
        {
            NameValueCollection result = new NameValueCollection();

            // Every part is buffered by ReadAsMultipartAsync, and each is then read as a string,
            // including file parts.
            var provider = content.ReadAsMultipartAsync().Result;
            foreach (HttpContent httpContent in provider.Contents)
            {
                // Disposition types other than form-data, such as attachment, are skipped. A part
                // with no Content-Disposition header throws.
                if (httpContent.Headers.ContentDisposition.DispositionType == "form-data")
                {
                    // Quotes are trimmed because the multipart provider returns names as they
                    // appear quoted in the header.
                    string key = httpContent.Headers.ContentDisposition.Name.Trim('\"', '\'');
                    string val = httpContent.ReadAsStringAsync().Result;
                    result.Add(key, val);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets string[] from a NameValueCollection with one matching key. Returns empty array if NameValueCollection is null, key isn't found, there are no matching keys or key has empty value.
        /// </summary>
        /// <param name="nvc">NameValueCollection of values from, for example, request.Content.ReadAsMultipartAsync().Result.</param>
        /// <param name="key">Key to search for.</param>
        /// <returns>string[].</returns>
        public static string[] GetValuesFromNvc (this NameValueCollection nvc, string key)
        {
            string[] result = new string[0];

            if (nvc != null)
            {
                result = nvc.GetValues(key);
                if (result == null)
                {
                    result = new string[0];
                }
                else
                {
                    // Byte order marks left at the start of joined strings are removed before the
                    // normal trim. The marks are stripped first, because Trim does not treat them
                    // as whitespace.
                    result = result.Select(a => a.TrimStart(charsToRemoveFromStart).Trim()).ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the indices i of the numbered keys prefix + i (e.g. Tag_Name_0, Tag_Name_7) present in a NameValueCollection, in ascending order. Gaps and indices above the key count are kept.
        /// </summary>
        public static SortedSet<int> GetIndicesFromNvc(this NameValueCollection nvc, string prefix)
        {
            SortedSet<int> result = new SortedSet<int>();
            foreach (string key in nvc.AllKeys)
            {
                int index;
                if (key != null && key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(prefix.Length), out index) && index >= 0)
                {
                    result.Add(index);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets Guid strings from a NameValueCollection with one matching key that can be parsed as Guids. Returns empty array if NameValueCollection is null, key isn't found, there are no matching keys or key has empty value, and doesn't add strings not parsed as Guids.
        /// </summary>
        /// <param name="nvc">NameValueCollection of values from, for example, request.Content.ReadAsMultipartAsync().Result.</param>
        /// <param name="key">Key to search for.</param>
        /// <returns>string[] of Guids.</returns>
        public static string[] GetGuidValuesFromNvc(this NameValueCollection nvc, string key)
        {
            List<string> result = new List<string>();
            Guid guid;

            foreach (string value in GetValuesFromNvc(nvc, key))
            {
                if (Guid.TryParse(value, out guid))
                {
                    // Guids are rebuilt in the standard lowercase "D" format, so braces and
                    // uppercase in the input are normalized. Duplicates are kept.
                    result.Add(guid.ToString());
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Helper method that checks if user has the passed role.
        /// </summary>
        /// <param name="User">Reference to the User property of a controller.</param>
        /// <param name="role">Role that must be in user.IsInRole check</param>
        /// <returns>If user role check passes.</returns>
        public static HttpResponseMessage RedirectUnlessInRole(IPrincipal User, string role)
        {
            // null means the check passed. Callers return the response only when it is not null.
            HttpResponseMessage result = null;

            if (!User.IsInRole(role))
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                string content = String.Format(@"Please login with an account that has the following role: ""{0}"".", role);
                result.Content = new StringContent(content, Encoding.UTF8);
            }

            return result;
        }

        /// <summary>
        /// Helper method that checks if user has any of the passed roles.
        /// </summary>
        /// <param name="User">Reference to the User property of a controller.</param>
        /// <param name="roles">Roles that must be in user.IsInRole check</param>
        /// <returns>If user role check passes.</returns>
        public static HttpResponseMessage RedirectUnlessInAnyListedRole(IPrincipal User, params string[] roles)
        {
            HttpResponseMessage result = null;

            // An empty roles array fails Any, so every user is refused.
            if (!roles.Any(r => User.IsInRole(r)))
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                string content = String.Format(@"Please login with an account that has any of the following roles: {0}.", String.Join(", ", roles.Select(a => String.Format(@"""{0}""", a))));
                result.Content = new StringContent(content, Encoding.UTF8);
            }

            return result;
        }

        /// <summary>
        /// Helper method that checks if user has all the passed roles.
        /// </summary>
        /// <param name="User">Reference to the User property of a controller.</param>
        /// <param name="roles">Roles that must all be in user.IsInRole check</param>
        /// <returns>If user role check passes.</returns>
        public static HttpResponseMessage RedirectUnlessInAllListedRole(IPrincipal User, string[] roles)
        {
            HttpResponseMessage result = null;

            // An empty roles array passes All, so every user passes, including anonymous ones.
            if (!roles.All(r => User.IsInRole(r)))
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                string content = String.Format(@"Please login with an account that has all of the following roles: {0}.", String.Join(", ", roles.Select(a => String.Format(@"""{0}""", a))));
                result.Content = new StringContent(content, Encoding.UTF8);
            }

            return result;
        }

        /// <summary>
        /// Helper method throws redirect if User is anonymous.
        /// </summary>
        /// <param name="User">Reference to the User property of a controller.</param>
        public static HttpResponseMessage RedirectAnonymousUsers(IPrincipal User)
        {
            HttpResponseMessage result = null;

            if (!User.Identity.IsAuthenticated)
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                result.Content = new StringContent("Please login with an account.", Encoding.UTF8);
            }

            return result;
        }

        /// <summary>
        /// Helper method to throw redirect if HttpRequestMessage has null content.
        /// </summary>
        /// <param name="request">HttpRequestMessage to check.</param>
        public static HttpResponseMessage RedirectNullContent(HttpRequestMessage request)
        {
            HttpResponseMessage result = null;

            if (request.Content == null)
            {
                HttpStatusCode statusCode = HttpStatusCode.BadRequest;
                result = new HttpResponseMessage(statusCode);
                result.Content = new StringContent("Null content received", Encoding.UTF8);

                //Add usage log entry
                string useMsg = string.Format("HTTP [{0}] request to \"{1}\" resulted in code {2} due to null content.", request.Method, request.RequestUri.AbsoluteUri, statusCode);

                UsageLogHelper.AddUsageLogEntry("Backend API", "Bad Request", false, 1, null, useMsg);
            }

            return result;
        }

        /// <summary>
        /// Helper method to throw redirect if the user lacks permission to edit the contents of the model's folder.
        /// </summary>
        /// <param name="context">Application Db Context to check against.</param>
        /// <param name="userId">Id of the user to check.</param>
        /// <param name="modelId">Model Id for the model to check.</param>
        public static HttpResponseMessage RedirectIfMissingWritePermissionOnModel(ApplicationDbContext context, string userId, string modelId)
        {
            HttpResponseMessage result = null;
            //Make sure the permission to change the model is appropriate

            string itemFolderPath = FolderHelper.GetItemFolderId(context, modelId);
            // The folder permission must be at least ReadWrite in the FolderPermissionLevel order.
            // The comparison depends on that enum being ordered by strength.
            if (FolderHelper.GetFolderUserPermission(context, itemFolderPath, userId, false) < FolderHelper.FolderPermissionLevel.ReadWrite)
            {
                result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                result.Content = new StringContent("Please log in with an account with sufficient privileges", Encoding.UTF8);
            }

            return result;
        }

        /// <summary>
        /// Helper method to throw redirect if HttpRequestMessage has invalid input.
        /// </summary>
        /// <param name="request">HttpRequestMessage to check.</param>
        /// <param name="issue">Description of the issue found. Will appear in HttpResponseMessage content if not null and any issues are found.</param>
        public static HttpResponseMessage RedirectBadRequestInvalidInput(HttpRequestMessage request, string issue)
        {
            return RedirectBadRequestInvalidInput(request, new List<string>() { issue });
        }

        /// <summary>
        /// Helper method to throw redirect if HttpRequestMessage has invalid input.
        /// </summary>
        /// <param name="request">HttpRequestMessage to check.</param>
        /// <param name="issues">Description of the issues found. Will appear in the HttpResponseMessage content if not null and any issues are found.</param>
        public static HttpResponseMessage RedirectBadRequestInvalidInput(HttpRequestMessage request, List<string> issues)
        {
            HttpResponseMessage result = null;

            // A null request returns null, which callers take as "no error".
            if (request != null)
            {
                HttpStatusCode statusCode = HttpStatusCode.BadRequest;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                if (issues != null)
                {
                    foreach (string issue in issues)
                    {
                        // Each issue goes on its own line as " -issue.", with a full stop added
                        // only when it is missing. A null entry in issues throws here.
                        sb.AppendFormat("\r\n -{0}{1}", issue, issue.EndsWith(".") ? "" : ".");
                    }
                }

                //Add usage log entry
                string useMsg = string.Format("HTTP [{0}] request to \"{1}\" resulted in code {2} due to invalid input.", request.Method, request.RequestUri.AbsoluteUri, statusCode);
                UsageLogHelper.AddUsageLogEntry("Backend API", "Invalid input", false, 1, null, useMsg + sb.ToString());

                result = new HttpResponseMessage(statusCode);

                // With no issues the response is a bare 400 with no content, but the log entry is
                // still written.
                if (sb.Length > 0)
                {
                    string msg = "Invalid input.";

                    result.Content = new StringContent(msg + sb.ToString(), Encoding.UTF8);
                }
            }

            return result;
        }

        /// <summary>
        /// Helper method that takes DataTable and returns JSON formatted HttpResponseMessage.
        ///    Example JSON serialization of DataTable with 2 columns and 2 rows:
        ///        [
        ///          {
        ///            "Col1Header": 1,
        ///            "Col2Header": "string1"
        ///          },
        ///          {
        ///            "Col1Header": 2,
        ///            "Col2Header": "string2"
        ///          }
        ///        ]
        ///   
        /// If Exception during serialization a built-in HttpResponseException(HttpStatusCode.InternalServerError) will be thrown.
        /// If DataTable is empty an exception won't be thrown. Empty JSON array will be returned.
        /// </summary>
        /// <param name="dt">DataTable to convert into JSON formatted HttpResponseMessage.</param>
        /// <param name="serverPaginate">True if DataTable has already been paginated on the server.</param>
        /// <param name="totalRows">Total results for the passed DataTable in case the data was already paginated, will be only the paginated result set in this case.</param>
        /// <param name="htmlEncodeStrings">DataTable values that are string values will be HTML encoded if true.</param>
        public static HttpResponseMessage DataTableToJsonResponse(DataTable dt, bool serverPaginate = false, int totalRows = 0, bool htmlEncodeStrings = true)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The ETag is a hash of the values, taken before serialization. The same data with
            // different settings, such as htmlEncodeStrings, shares one ETag.
            response.Headers.ETag = new EntityTagHeaderValue(string.Format("\"{0}\"", DataTableToSha1String(dt)));

            string json = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, htmlEncodeStrings);

            if (serverPaginate)
            {
                // Wraps the rows array as {"total":n,"rows":[...]}. totalRows is the count before
                // paging, not the length of rows.
                json = @"{""total"": " + totalRows.ToString() + @",""rows"":" + json + @"}";
            }

            response.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return response;
        }

        /// <summary>
        /// Helper method that takes DataTable and returns XML (not XmlDocument) formatted HttpResponseMessage.
        ///     
        ///    Examples:
        ///       XmlHelper.XmlValues enum chooses between attribute and node values.
        ///    With dt having values ["1","2","3","4"] for columns ["Primary","Secondary","ExtraField1","ExtraField2"]
        ///    Attribute values will output like this:
        ///         &lt;root value="/"&gt;
        ///           &lt;child Primary="1" Secondary="2" ExtraField1="3" ExtraField2="4" /&gt;
        ///         &lt;/root&gt;
        ///    Node values will output like this:
        ///         &lt;root value="/"&gt;
        ///           &lt;item&gt;
        ///             &lt;Primary&gt;1&lt;/Primary&gt;
        ///             &lt;Secondary&gt;2&lt;/Secondary&gt;
        ///             &lt;ExtraField1&gt;3&lt;/ExtraField1&gt;
        ///             &lt;ExtraField2&gt;4&lt;/ExtraField2&gt;    
        ///           &lt;/item&gt;
        ///         &lt;/root&gt;
        ///        
        /// If Exception during serialization a built-in HttpResponseException(HttpStatusCode.InternalServerError) will be thrown.
        /// If DataTable is empty an exception won't be thrown. XML will only represent root element ("Results") no child elements ("child" or "item").
        /// </summary>
        /// <param name="dt">DataTable to convert into XML formatted HttpResponseMessage.</param>
        /// <param name="xmlRowElement">Element Name to use, for example, with an xmlRowElement value of "model": <model IsActive="True" IsAnonymousUploadsEnabled="True" /></param>
        /// <param name="tableValuesToAttributes">If True, DataTable column values will be added as Attributes of each xml element, otherwise they'll be added as xml node values.</param>
        /// <param name="serverPaginate">True if DataTable has already been paginated on the server.</param>
        /// <param name="totalRows">Total results for the passed DataTable in case the data was already paginated, will be only the paginated result set in this case.</param>
        public static HttpResponseMessage DataTableToXmlResponse(DataTable dt, string xmlRowElement, bool tableValuesToAttributes = true, bool serverPaginate = false, int totalRows = 0)
        {
            XmlDocument xmlDoc = XmlHelper.SerializeDataTableAsXmlDocument(dt, xmlRowElement, tableValuesToAttributes);
            if (xmlDoc == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            if (serverPaginate)
            {
                // The "total" attribute goes on the document's first child. That is taken to be
                // the root element, which holds only if no XML declaration comes first.
                XmlHelper.CreateAndAddAttribute(xmlDoc, xmlDoc.FirstChild as XmlElement, "total", totalRows.ToString());
            }

            string xmlString = XmlHelper.WriteXmlToString(xmlDoc, Encoding.UTF8);

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers = { ETag = new EntityTagHeaderValue(string.Format("\"{0}\"", DataTableToSha1String(dt))) },
                Content = new StringContent(xmlString, Encoding.UTF8, "application/xml"),
            };
        }

        /// <summary>
        /// Same as DataTableToXmlResponse, but converts it to only returning a single row (first row) jn the DataTable,
        /// and removes the outer "Trainings" tag by overwriting it here with the first child element.
        /// </summary>
        /// <param name="dt">DataTable to convert into XML formatted HttpResponseMessage.</param>
        /// <param name="xmlRowElement">Element Name to use, for example, with an xmlRowElement value of "model": <model IsActive="True" IsAnonymousUploadsEnabled="True" /></param>
        /// <param name="tableValuesToAttributes">If True, DataTable column values will be added as Attributes of each xml element, otherwise they'll be added as xml node values.</param>        
        public static HttpResponseMessage DataTableSingleRowToXmlResponse(DataTable dt, string xmlRowElement, bool tableValuesToAttributes)
        {
            XmlDocument xmlDoc = XmlHelper.SerializeDataTableAsXmlDocument(dt, xmlRowElement, tableValuesToAttributes);
            if (xmlDoc == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            //Replace first childnode (results) with its first child (data row)
            XmlNode firstChild = xmlDoc.FirstChild;
            // An empty table leaves the root with no children and keeps the root. Otherwise the
            // root is swapped for its first row, so any other rows are dropped.
            if (firstChild.HasChildNodes)
            {
                XmlNode firstChildChild = firstChild.FirstChild;
                // The row becomes the document element. This must happen before serialization,
                // because an XmlDocument allows only one root.
                xmlDoc.ReplaceChild(firstChildChild, firstChild);
            }

            string xmlString = XmlHelper.WriteXmlToString(xmlDoc, Encoding.UTF8);

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers = { ETag = new EntityTagHeaderValue(string.Format("\"{0}\"", DataTableToSha1String(dt))) },
                Content = new StringContent(xmlString, Encoding.UTF8, "application/xml"),
            };
        }

        /// <summary>
        /// Converts a DataTable to a ByteArrayContent HttpResponseMessage containing 
        /// an Excel (.xlsx) file.
        /// </summary>
        /// <param name="dt">DataTable to convert.</param>
        /// <returns>HttpResponseMessage containing DataTable data as an Excel file.</returns>
        public static HttpResponseMessage DataTableToMsExcelResponse(DataTable dt)
        {
            
            byte[] excelData = MsExcelHelper.CreateExcelFileFromDataTable(dt);

            HttpResponseMessage r = new HttpResponseMessage(HttpStatusCode.OK);
            r.Headers.ETag = new EntityTagHeaderValue(string.Format("\"{0}\"", DataTableToSha1String(dt)));

            r.Content = new ByteArrayContent(excelData);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The date in the filename is the server's local date, for example
            // "Models_2024-01-31.xlsx" when TableName is "Models".
            r.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = string.Format("{0}_{1}.xlsx", dt.TableName, DateTime.Now.ToString("yyyy-MM-dd")) };

            return r;
        }

        /// <summary>
        /// Converts a DataTable to a ByteArrayContent HttpResponseMessage containing 
        /// a CSV file.
        /// </summary>
        /// <param name="dt">DataTable to convert.</param>
        /// <returns>HttpResponseMessage containing DataTable data as a CSV file.</returns>
        public static HttpResponseMessage DataTableToCsvResponse(DataTable dt)
        {
            byte[] csvData = CsvFileHelper.DataTableToCsvBytes(dt, true);

            HttpResponseMessage r = new HttpResponseMessage(HttpStatusCode.OK);
            r.Headers.ETag = new EntityTagHeaderValue(string.Format("\"{0}\"", DataTableToSha1String(dt)));

            r.Content = new ByteArrayContent(csvData);
            r.Content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
            r.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = string.Format("{0}_{1}.csv", dt.TableName, DateTime.Now.ToString("yyyy-MM-dd")) };

            return r;
        }
        
        public static HttpResponseMessage DataTableToDownloadResponse(DataTable dt, string dataType, string xmlRowElement)
        {
            // Matching is case-insensitive. A null or unknown type returns null, and the caller
            // must turn that into an error response.
            switch (dataType != null ? dataType.ToLower() : "")
            {
                case "xlsx":
                    return WebApiHelper.DataTableToMsExcelResponse(dt);
                case "csv":
                    return WebApiHelper.DataTableToCsvResponse(dt);
                case "xml":
                    // Download exports always use attributes and no paging, and XML strings are
                    // not HTML-encoded.
                    return WebApiHelper.DataTableToXmlResponse(dt, xmlRowElement, true, false, 0);
                case "json":
                    // Downloads leave strings unencoded, unlike the default of
                    // DataTableToJsonResponse.
                    return WebApiHelper.DataTableToJsonResponse(dt, false, 0, false);
                default:
                    return null;   
            }
        }

        #region Parsing and Filtering DataTable Responses

        /// <summary>
        /// Parses the value of the 'columns' query string parameter into a List of requested column names.
        /// Values are split by commas and trimmed. Empty entries are removed.
        /// </summary>
        /// <param name="request">HttpRequestMessage to read the 'columns' parameter from</param>
        /// <returns>List of requested column names, or null if 'columns' wasn't specified</returns>
        public static List<string> ParseRequestedColumnsQueryValue(HttpRequestMessage request)
        {
            // Only the first "columns" key counts. The key is matched case-insensitively.
            string columnsRaw = request.GetQueryNameValuePairs()
                .Where(a => a.Key.ToLower() == "columns")
                .Select(a => a.Value)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(columnsRaw))
            {
                return null;
            }

            return columnsRaw.Split(',')
                .Select(c => c.Trim())
                .Where(c => !string.IsNullOrEmpty(c))
                .ToList();
        }

        /// <summary>
        /// Reduces a DataTable to only the requested columns, using DataView.ToTable for a clean copy.
        /// Requested columns that don't exist are silently skipped.
        /// If no requested columns exist in the DataTable, the original DataTable is returned unchanged.
        /// </summary>
        /// <param name="dt">Source DataTable to filter</param>
        /// <param name="requestedColumns">List of column names to include (case-sensitive, must match DataTable column names exactly)</param>
        /// <returns>New DataTable containing only the requested columns that exist, or the original dt if no valid columns were requested</returns>
        public static DataTable ReduceToRequestedColumns(DataTable dt, List<string> requestedColumns)
        {
            if (requestedColumns == null || requestedColumns.Count == 0)
            {
                return dt;
            }

            // Filter requestedColumns to only those present in the DataTable.
            // This handles expression columns (e.g. COUNTMODELSPERFSESSION) and
            // non-computed fields that don't actually exist on the source table.
            string[] validColumns = requestedColumns
                .Where(c => dt.Columns.Contains(c))
                .ToArray();

            if (validColumns.Length == 0)
            {
                return dt;
            }

            // The first argument is false, so duplicate rows are kept. Columns appear in the order
            // they were requested, not in the table's order. DefaultView applies any sort or
            // filter set on the view.
            DataTable result = dt.DefaultView.ToTable(false, validColumns);
            // ToTable gives the new table a default name. Restoring it keeps the export filenames
            // that are built from TableName.
            result.TableName = dt.TableName;
            return result;
        }

        /// <summary>
        /// Parses the value of the 'columnFilters' query string parameter into a Dictionary
        /// mapping column names to lists of allowed values. Expects a JSON dictionary with
        /// array values, e.g. {"Status":["Manufactured"],"Type":["ExFS-AL-SPAN3-X80-BSL-A1"]}.
        /// HTML-decodes each value to handle URLencoded characters (e.g. &amp;amp; -&gt; &amp;).
        /// </summary>
        /// <param name="request">HttpRequestMessage to read the 'columnFilters' parameter from</param>
        /// <param name="columnFilters">Dictionary mapping column names to allowed values, or null if parameter is missing/empty</param>
        /// <param name="error">Error message if parsing failed, otherwise null</param>
        /// <returns>True if parsing succeeded (including empty/missing parameter), false if JSON is malformed</returns>
        public static bool ParseColumnFiltersQueryValue(HttpRequestMessage request, out Dictionary<string, List<string>> columnFilters, out string error)
        {
            columnFilters = null;
            error = null;

            string json = request.GetQueryNameValuePairs()
                .Where(a => a.Key.ToLower() == "columnfilters")
                .Select(a => a.Value)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            try
            {
                // A null or empty JSON document can deserialize to null, so columnFilters may
                // still be null after a successful parse.
                columnFilters = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                error = string.Format("Failed to parse \"columnFilters\" as JSON: {0}", ex.Message);
                return false;
            }

            // HTML-decode each allowed value so it can be matched against DataTable values
            // (e.g. value is URLencoded "SPAN3&amp;BSL", DB value is "SPAN3&amp;BSL").
            if (columnFilters != null)
            {
                // Null lists are skipped here and are reported later by ValidateColumnFilters.
                foreach (var kvp in columnFilters.Where(a => a.Value != null))
                {
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        // HtmlDecode turns entities such as &amp; back into their characters, so
                        // the values can be matched against the raw DataTable text.
                        kvp.Value[i] = System.Web.HttpUtility.HtmlDecode(kvp.Value[i]);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Validates that all column names in a columnFilters dictionary exist in the DataTable.
        /// Returns a list of error messages for any invalid column names.
        /// </summary>
        /// <param name="dt">DataTable to validate columns against</param>
        /// <param name="columnFilters">Dictionary mapping column names to allowed values</param>
        /// <returns>List of error messages for invalid column names, or empty list if all are valid</returns>
        public static List<string> ValidateColumnFilters(DataTable dt, Dictionary<string, List<string>> columnFilters)
        {
            List<string> errors = new List<string>();
            if (columnFilters == null)
            {
                return errors;
            }

            foreach (var kvp in columnFilters)
            {
                // Contains is case-insensitive, while the row lookup and value matching use the
                // column's own rules.
                if (!dt.Columns.Contains(kvp.Key))
                {
                    errors.Add(string.Format("Unknown column \"{0}\" in \"columnFilters\"", kvp.Key));
                }
                else if (kvp.Value == null || kvp.Value.Count == 0)
                {
                    errors.Add(string.Format("No values for column \"{0}\" in \"columnFilters\"", kvp.Key));
                }
            }

            return errors;
        }

        /// <summary>
        /// Removes rows from a DataTable where any of the columnFilters conditions is not met.
        /// Each column's value must be contained in the provided value list for the row to be kept.
        /// Performed server-side before ToTable so excluded rows don't bloat memory.
        /// Operates in-place on the DataTable by removing non-matching DataRow objects.
        /// </summary>
        /// <param name="dt">DataTable to filter rows from</param>
        /// <param name="columnFilters">Dictionary mapping column names to allowed values (all filters are ANDed together)</param>
        public static void RemoveRowsNotMatchingColumnFilters(DataTable dt, Dictionary<string, List<string>> columnFilters)
        {
            // With no filters the table is left untouched.
            if (columnFilters == null || columnFilters.Count == 0)
            {
                return;
            }

            // Iterate over a ToList() snapshot so we can remove rows from the live DataTable
            // while iterating, which is not allowed on IEnumerable<DataRow> directly.
            foreach (DataRow dr in dt.Rows.Cast<DataRow>().ToList())
            {
                if (!RowMatchesColumnFilters(dr, columnFilters))
                {
                    dt.Rows.Remove(dr);
                }
            }
        }

        /// <summary>
        /// Checks whether a DataRow matches all column filter conditions.
        /// All filter values must match (AND), and multiple values per filter match any one of them (OR).
        /// Handles two special sentinel values:
        ///   - "!!!NullOrEmpty!!!" matches cells that are DBNull or empty string
        ///   - "!!!NullOrEmptyArray!!!" matches cells that are null or empty string arrays
        /// Both sentinel values are returned by DataTablesQueryGetProjectedUnion in place of null or missing
        /// values from JSON_ARRAY(), To the user of the JSON column filter API, they can be provided in lists of
        /// filter values to match on null or empty values in those columns.
        /// </summary>
        private static bool RowMatchesColumnFilters(DataRow dr, Dictionary<string, List<string>> columnFilters)
        {
            foreach (var filter in columnFilters)
            {
                // Every filter key must be a column of dr, or the indexer throws.
                // ValidateColumnFilters is the check for this.
                object cell = dr[filter.Key];
                // A null value list here throws, and an empty list always fails the row. Both
                // cases are reported by ValidateColumnFilters.
                bool match = filter.Value.Any(v =>
                {
                    // Expected null/empty/empty array values must be sentinel values
                    // to distingush null/empty from missing
                    if (v == "!!!NullOrEmptyArray!!!")
                    {
                        // A cell matches when it is DBNull or an empty string array. This is the
                        // only sentinel checked before the array comparison, so it works on array
                        // cells.
                        return cell == System.DBNull.Value || (cell as string[] != null && (cell as string[]).Length == 0);
                    }

                    // Compare string arrays
                    string[] cellStringA = cell as string[];
                    if (cellStringA != null)
                    {
                        // Array cells match when any element equals the filter value exactly. The
                        // bool and NullOrEmpty sentinels after this point are never tested against
                        // arrays.
                        return cellStringA.Contains(v, StringComparer.Ordinal);
                    }

                    // Make sure boolean true isn't equal to string "True",
                    //     and vice versa for "False".
                    //     Since Convert.ToString(cell) would convert boolean to string 
                    //     before comparison 
                    if (v == "!!!True!!!")
                    {
                        // Only a real bool matches here. A text cell that holds "True" does not
                        // match this sentinel, and the plain comparison below cannot tell the two
                        // apart.
                        return cell is bool && (bool)cell == true;
                    }
                    if (v == "!!!False!!!")
                    {
                        return cell is bool && (bool)cell == false;
                    }

                    if (v == "!!!NullOrEmpty!!!")
                    {
                        // Convert.ToString of a null cell gives "", so a null cell also matches.
                        return cell == System.DBNull.Value || Convert.ToString(cell) == "";
                    }

                    // DBNull never matches a literal value, even "". The comparison is ordinal, so
                    // case must match.
                    return cell != System.DBNull.Value && string.Equals(Convert.ToString(cell), v, StringComparison.Ordinal);
                });
                if (!match)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a DetailsRow into a brief summary text for when the user doesn't
        /// want the columns to be expanded into their own output columns.
        /// </summary>
        /// <param name="dt">A DetailsRow DataTable</param>
        public static string FlattenNestedDataTable(System.Data.DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return string.Empty;
            }

            var rowParts = new List<string>();
            foreach (System.Data.DataRow row in dt.Rows)
            {
                var colParts = new List<string>();
                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    object val = row[col];
                    if (val != null && val != System.DBNull.Value)
                    {
                        colParts.Add(string.Format("{0}={1}", col.ColumnName, val));
                    }
                }
                if (colParts.Count > 0)
                {
                    rowParts.Add(string.Join(", ", colParts));
                }
            }
            return string.Join("; ", rowParts);
        }
        /// <summary>
        /// Helper method that appends the values of a DataTable, including nested DataTables, to a StringBuilder
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="dt"></param>
        private static void AddDataTableValuesToStringBuilder(StringBuilder sb, DataTable dt)
        {
            if (dt == null) { return; }

            foreach (DataRow row in dt.Rows)
            {
                foreach (DataColumn column in dt.Columns)
                {

                    // Nested tables are walked recursively, so values inside them change the hash.
                    // The nested table's own rows each end with a newline, like the outer ones.
                    if (column.DataType == typeof(DataTable))
                    {
                        DataTable nestedTable = row[column] as DataTable;
                        AddDataTableValuesToStringBuilder(sb, nestedTable);
                    }
                    else
                    {
                        // DBNull and an empty string both become "", so the hashes below do not
                        // tell them apart.
                        string value = row[column].ToString();

                        // Enclose the value in double quotes if it contains a comma
                        if (value.Contains(","))
                            value = "\"" + value + "\"";

                        // Append the value to the StringBuilder
                        sb.Append(value + ",");
                    }
                }

                // Add a new line after each row to separate the rows
                sb.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Helper method that converts a DataTable to a string and hashes it as SHA256
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static HttpResponseMessage DataTableToSha256StringResponse(DataTable dt)
        {
            StringBuilder dtSb = new StringBuilder();
            AddDataTableValuesToStringBuilder(dtSb, dt);
            string text = dtSb.ToString();

            // Compute the hash of the byte array
            using (HashAlgorithm algorithm = SHA256.Create())
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(text);

                byte[] sha1HashBytes = algorithm.ComputeHash(byteArray);

                //// Convert the byte array to a hexadecimal string representation
                StringBuilder hashString = new StringBuilder();
                foreach (byte b in sha1HashBytes)
                {
                    // "x2" already gives lowercase hex, so each byte becomes two characters. A
                    // SHA-256 hash gives 64 characters.
                    hashString.Append(b.ToString("x2").ToLower());
                }
                string sha1Hash = hashString.ToString();

                // Return the hash value as a string result
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(sha1Hash, Encoding.UTF8, "text/html") };
            }
        }

        /// <summary>
        /// Helper method that converts a DataTable to a string and hashes it as SHA1 to give back HttpResponseMessage
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static HttpResponseMessage DataTableToSha1StringResponse(DataTable dt)
        {
            StringBuilder dtSb = new StringBuilder();
            AddDataTableValuesToStringBuilder(dtSb, dt);
            string text = dtSb.ToString();

            // Compute the hash of the byte array
            using (HashAlgorithm algorithm = SHA1.Create())
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(text);

                byte[] sha1HashBytes = algorithm.ComputeHash(byteArray);

                //// Convert the byte array to a hexadecimal string representation
                StringBuilder hashString = new StringBuilder();
                foreach (byte b in sha1HashBytes)
                {
                    // A SHA-1 hash is 20 bytes, so this gives 40 hex characters.
                    hashString.Append(b.ToString("x2").ToLower());
                }
                string sha1Hash = hashString.ToString();

                // Return the hash value as a string result
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(sha1Hash, Encoding.UTF8, "text/html") };
            }
        }

        /// <summary>
        /// Converts a DataTable to SHA1 hash. Returns the hex string of the hash of the DataTable with all how all the
        /// values are concatenated in the strings.
        /// </summary>
        /// <param name="dt">DataTable to compare to the stored one.</param>
        /// <returns></returns>
        public static string DataTableToSha1String(DataTable dt)
        {
            StringBuilder dtSb = new StringBuilder();
            AddDataTableValuesToStringBuilder(dtSb, dt);

            string rawText = dtSb.ToString();

            // Compute the hash of the byte array
            using (HashAlgorithm algorithm = SHA1.Create())
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(rawText);

                byte[] sha1HashBytes = algorithm.ComputeHash(byteArray);

                //// Convert the byte array to a hexadecimal string representation
                StringBuilder hashString = new StringBuilder();
                foreach (byte b in sha1HashBytes)
                {
                    hashString.Append(b.ToString("x2").ToLower());
                }
                return hashString.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Helper method for parsing Offset, Limit, Sort, Order, and Search from an HttpRequestMessage with query values instead of application/json formatted Request Body.
        /// </summary>
        /// <param name="request">HttpRequestMessage with query string.</param>
        /// <param name="offset">Zero based DataTable row index.</param>
        /// <param name="limit">Maximum rows to return.</param>
        /// <param name="sortField">Field to sort by.</param>
        /// <param name="sortOrder">Sort Order.</param>
        /// <param name="search">Search expression contained in any (at least one) of the fields found by SearchField().</param>
        /// <param name="filter">Filter using equality on a list of fields provided in Json format.</param>
        public static bool ParseBootstrapTableQueryValues(HttpRequestMessage request, ref int offset, ref int limit, ref string sortField, ref string sortOrder, ref string search, ref Dictionary<string, object> filter)
        {
            bool success = false;
            List<KeyValuePair<string, string>> logParameters = request.GetQueryNameValuePairs().ToList();

            // Each parameter counts as found when its key is present, whether or not its value is
            // valid.
            if (logParameters.Where(a => a.Key.ToLower() == "offset").Count() > 0)
            {
                // A value that cannot be parsed sets offset to 0, since TryParse always writes its
                // out value. success still becomes true.
                Int32.TryParse(logParameters.Where(a => a.Key.ToLower() == "offset").FirstOrDefault().Value, out offset);
                success = true;
            }
            if (logParameters.Where(a => a.Key.ToLower() == "limit").Count() > 0)
            {
                Int32.TryParse(logParameters.Where(a => a.Key.ToLower() == "limit").FirstOrDefault().Value, out limit);
                success = true;
            }
            if (logParameters.Where(a => a.Key.ToLower() == "sort").Count() > 0)
            {
                sortField = logParameters.Where(a => a.Key.ToLower() == "sort").FirstOrDefault().Value;
                success = true;
            }
            if (logParameters.Where(a => a.Key.ToLower() == "order").Count() > 0)
            {
                sortOrder = logParameters.Where(a => a.Key.ToLower() == "order").FirstOrDefault().Value;
                success = true;
            }
            if (logParameters.Where(a => a.Key.ToLower() == "search").Count() > 0)
            {
                search = logParameters.Where(a => a.Key.ToLower() == "search").FirstOrDefault().Value;
                success = true;
            }

            if (logParameters.Where(a => a.Key.ToLower() == "filter").Count() > 0)
            {
                string filterVal = logParameters.Where(a => a.Key.ToLower() == "filter").FirstOrDefault().Value;
                // filter is replaced whenever the key is present, even if the JSON then fails to
                // parse.
                filter = new Dictionary<string, object>();
                try
                {
                    var filterJson = Newtonsoft.Json.Linq.JObject.Parse(filterVal);

                    foreach (Newtonsoft.Json.Linq.JProperty item in filterJson.Properties())
                    {
                        // Value<object>() fails on objects or arrays, and that failure is
                        // swallowed below. Properties read before the failure stay in filter, and
                        // success stays false unless another parameter set it.
                        filter.Add(item.Name, item.Value.Value<object>());
                    }

                    success = true;
                    //Avoid repeating the same search value on the server-side.
                    if (!string.IsNullOrWhiteSpace(search) && filter.ContainsValue(search))
                    {
                        search = null;
                    }
                }
                catch
                {
              
                }
            }
            return success;
        }

        /// <summary>
        /// Helper method to log a user in to an external DraroTra.
        /// </summary>
        /// <param name="serverUrl">Url of the server at which to attempt login, ending in "/" or not.</param>
        /// <param name="userEmail">User email.</param>
        /// <param name="userPassword">User password.</param>
        /// <returns>Returns the received cookies if successful, otherwise null.</returns>
        public static Cookie[] LoginToExternalExperienceServer(string serverUrl, string userEmail, string userPassword)
        {
            //Login to external server URL
            string loginUrl = serverUrl + (!serverUrl.EndsWith("/") ? "/" : "") + "signin";

            NameValueCollection logInParameters = new NameValueCollection();
            logInParameters.Add("Email", userEmail);
            logInParameters.Add("Password", userPassword);
            HttpWebRequest httpAccountWebRequest = (HttpWebRequest)WebRequest.Create(loginUrl);

            //Serialize NameValueCollection
            System.Text.StringBuilder dataString = new StringBuilder();
            int paramCount = 0;
            foreach (string key in logInParameters.AllKeys)
            {
                foreach (string value in logInParameters.GetValues(key))
                {
                    if (paramCount > 0)
                    {
                        dataString.Append("&");
                    }
                    dataString.AppendFormat("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value));
                    paramCount++;
                }
            }

            // Create the data we want to send
            byte[] accountFormDataStream = Encoding.ASCII.GetBytes(dataString.ToString());
            // Set the appropriate HTTP parameters
            httpAccountWebRequest.Method = "POST";
            httpAccountWebRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be set before GetRequestStream and must match the bytes written,
            // or HttpWebRequest throws.
            httpAccountWebRequest.ContentLength = accountFormDataStream.Length;
            using (Stream postStream = httpAccountWebRequest.GetRequestStream())
            {
                // Send the data
                postStream.Write(accountFormDataStream, 0, accountFormDataStream.Length);
            }

            // GetResponse throws a WebException for error status codes, so a failed login reaches
            // the caller as an exception and not as null.
            HttpWebResponse httpAccountResponse = (HttpWebResponse)httpAccountWebRequest.GetResponse();
            // The response is never disposed here. An empty or missing Set-Cookie header returns
            // null, not an empty array.
            string[] setCookieStrings = WebApiHelper.SplitSetCookieString(httpAccountResponse.Headers.Get("Set-Cookie"));
            if (setCookieStrings.Length == 0)
            {
                return null;
            }

            List<Cookie> cookies = new List<Cookie>();
            foreach (string setCookieString in setCookieStrings)
            {
                Cookie cookie = WebApiHelper.ParseCookieStringAsCookie(setCookieString, serverUrl);
                // Cookies with an empty value are dropped. A server that clears a cookie by
                // setting an empty value therefore sends no cookie back to the caller.
                if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
                {
                    cookies.Add(cookie);
                }
            }

            return cookies.ToArray();
        }

        /// <summary>
        /// Returns array of Set-Cookie header values. Handles embedded comma in
        ///   the "expires=" value for values with 2 parts separated by comma.
        /// </summary>
        /// <param name="setCookieString">The Set-Cookie header value.</param>
        /// <returns></returns>
        public static string[] SplitSetCookieString(string setCookieString)
        {
            List<string> result = new List<string>();
            if (setCookieString != null)
            {
                // RemoveEmptyEntries drops the empty pieces left by consecutive or trailing commas
                // before the expires pairs are matched.
                string[] parts = setCookieString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    // A Set-Cookie header that holds several cookies is joined with commas, but an
                    // expires date such as "Wed, 09 Jun" also holds a comma. When a piece contains
                    // "expires=" after its start, it is joined back to the next piece. This
                    // assumes the date holds exactly one comma.
                    if (parts[i].IndexOf("expires=", StringComparison.OrdinalIgnoreCase) > 0 && i + 1 < parts.Length)
                    {
                        result.Add(parts[i] + "," + parts[i + 1]);
                        // Skips the piece that was just merged into the current cookie, so it is
                        // not added again as a cookie of its own.
                        i++; //advance the extra iteration.
                    }
                    else
                    {
                        result.Add(parts[i]);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parses a set-cookie string, for example from an HTTP response,
        ///    returning the Cookie value.
        /// </summary>
        /// <param name="cookieString">Set-Cookie string, for example from an HTTP response.</param>
        /// <returns>Parsed cookie.</returns>
        public static Cookie ParseCookieStringAsCookie(string cookieString, string domainUrl)
        {
            Cookie cookie = null;
            // Each match is one name=value pair. The value stops at the next ';'. The first
            // match becomes the cookie's name and value, and the later matches are its attributes.
            var regEx = new Regex(@"\s*([^=]+)=([^;]*);?");
            MatchCollection matchCollection = regEx.Matches(cookieString);
            int matchCount = matchCollection.Count;
            if(matchCount > 0)
            {
                cookie = new Cookie();
                Uri domainLongName = new Uri(domainUrl);
                cookie.Domain = domainLongName.Host;
                NameValueCollection additionalValues = new NameValueCollection();
                for (int i = 0; i < matchCount; i++)
                {
                    Match match = matchCollection[i];
                    if(match.Success && match.Captures.Count > 0)
                    {
                        string key = match.Groups[1].Value.Trim();
                        string value = match.Groups[2].Value.Trim();
                        if(i == 0)
                        {
                            cookie.Name = key;
                            cookie.Value = value;
                        }
                        else
                        {
                            additionalValues.Add(key, value);
                        }
                    }
                }
                // AllKeys.Contains is case-sensitive, so an attribute written as "Path" or
                // "Expires" is not picked up here.
                if (additionalValues.AllKeys.Contains("path"))
                {
                    cookie.Path = additionalValues["path"];
                }
                // DateTime.TryParse reads the expires date with the current culture and local
                // time. A date it cannot read leaves Expires unset, which makes a session cookie.
                DateTime expiresDate = new DateTime();
                if (additionalValues.AllKeys.Contains("expires") && DateTime.TryParse(additionalValues["expires"], out expiresDate))
                {
                    cookie.Expires = expiresDate;
                }
            }
            return cookie;
        }

        /// <summary>
        /// Gets test/development only login info, user email and password, for use as login to a DraroTra.
        /// </summary>
        /// <param name="userEmail"></param>
        /// <param name="userPassword"></param>
        /// <returns></returns>
        public static bool GetTesLoginFromEnvironVariables(ref string userEmail, ref string userPassword)
        {
            //Get login values
            userEmail = Environment.GetEnvironmentVariable("TS_TDP_UserEmail");
            userPassword = Environment.GetEnvironmentVariable("TS_TDP_UserPassword");
            // Each value falls back to its own second variable, so the email and password can come
            // from different pairs.
            if (userEmail == null)
            {
                userEmail = Environment.GetEnvironmentVariable("TS_DR_UserEmail");
            }
            if (userPassword == null)
            {
                userPassword = Environment.GetEnvironmentVariable("TS_DR_UserPassword");
            }
            // True only when both values were found. Either may still be empty.
            return userEmail != null && userPassword != null;
        }

        #region File Upload and SHA1 Calculation Methods

        /// <summary>
        /// Calculates SHA1 hash of a file. Leaves the stream Position unchanged if CanSeek is true.
        /// May modify the stream if CanSeek is false. Caller needs to control the data stream lifetime.
        /// </summary>
        /// <param name="stream">The stream to calculate the SHA1 hash from. CanSeek must be true to preserve the stream's position.</param>
        /// <returns>Hash value as a string result.</returns>
        public static string CalculateSha1(Stream stream)
        {
            string sha1 = null;
            // Position is read before hashing, so a non-seekable stream that does not support
            // Position throws here.
            long savedPosition = stream.Position; // Save current position

            using (HashAlgorithm algorithm = SHA1.Create())
            {
                // Compute the SHA1 hash
                byte[] sha1HashBytes = algorithm.ComputeHash(stream);

                // Convert the byte array to a hexadecimal string representation
                StringBuilder hashString = new StringBuilder();
                foreach (byte b in sha1HashBytes)
                {
                    hashString.Append(b.ToString("x2").ToLower());
                }
                sha1 = hashString.ToString(); // Store the hash value
            }

            if (stream.CanSeek)
            {
                // Reset the stream position to its original value
                stream.Position = savedPosition;
            }

            return sha1; // Return the hash value as a string result
        }

        /// <summary>
        /// Calculates SHA1 hash of a text.
        /// </summary>
        /// <param name="text">The text to calculate the SHA1 hash from.</param>
        /// <returns>Hash value as a string result.</returns>
        public static string CalculateSha1(string text)
        {
            string sha1 = null;
            // Compute the hash of the byte array
            using (HashAlgorithm algorithm = SHA1.Create())
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(text);

                byte[] sha1HashBytes = algorithm.ComputeHash(byteArray);

                //// Convert the byte array to a hexadecimal string representation
                StringBuilder hashString = new StringBuilder();
                foreach (byte b in sha1HashBytes)
                {
                    hashString.Append(b.ToString("x2").ToLower());
                }
                sha1 = hashString.ToString();
            }

            // Return the hash value as a string result
            return sha1;
        }

        public static string UploadFileToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string file, ref string error, NameValueCollection formFields = null)
        {
            //Build the Uri  
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;

            if (cookies != null)
            {
                httpWebRequest.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                {
                    httpWebRequest.CookieContainer.Add(cookie);
                }
            }

            //Write into memory stream as multipart form
            MemoryStream memStream = new MemoryStream();
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");

            // Each form field starts with its own CRLF and boundary, so the fields can be written
            // back to back before the file part.
            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            //Write form data to wire
            if (formFields != null)
            {
                foreach (var key in formFields.Keys)
                {
                    // The NameValueCollection indexer joins several values for one key with commas
                    // into a single part.
                    string formitem = string.Format(formdataTemplate, key, formFields[(string)key]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                }
            }
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

            //Write file to wire
            memStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            // The full path in file is sent as the multipart filename, while the chunk methods
            // send only Path.GetFileName.
            string header = string.Format(headerTemplate, fileDataFieldName, file);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            memStream.Write(headerbytes, 0, headerbytes.Length);

            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[1024];
                var bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, bytesRead);
                }
            }
            // A boundary followed by "--" closes the multipart body, so it must be written last.
            memStream.Write(trailer, 0, trailer.Length);

            // The whole body is buffered in memory so that its exact length is known before the
            // request stream opens. Memory use therefore grows with the size of the file.
            httpWebRequest.ContentLength = memStream.Length;

            
            using (Stream stream = httpWebRequest.GetRequestStream())
            { 
                memStream.Position = 0;
                memStream.CopyTo(stream);
            }

            // GetResponse sits inside the try block, so a WebException for an error status is
            // handled by the catch blocks below.
            try
            {
                using (var httpResponse = httpWebRequest.GetResponse())
                using (Stream responseStream = httpResponse.GetResponseStream())
                {
                    return new System.IO.StreamReader(responseStream).ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    error = string.Format("Errorcode: {0}", Convert.ToInt32(response.StatusCode));
                }
                else
                {
                    error = string.Format("Error: {0}", ex.Status);
                }
                return null;
            }
            catch (Exception ex)
            {
                string exString = ExceptionUtility.WriteExceptionToString(ex);
                error = exString;
                return null;
            }
        }

        /// <summary>
        /// Uploads a single file chunk to a remote URL.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileDataFieldName"></param>
        /// <param name="cookies"></param>
        /// <param name="file"></param>
        /// <param name="rangeFrom"></param>
        /// <param name="rangeTo"></param>
        /// <param name="fileLength"></param>
        /// <param name="error"></param>
        /// <param name="formFields"></param>
        /// <returns></returns>
        public static string UploadFileChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string file, long rangeFrom, long rangeTo, long fileLength, ref string error, NameValueCollection formFields = null)
        {
            //Build the Uri  
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Headers.Add("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
            // Headers.Add with a single "name: value" string parses the header line itself.
            httpWebRequest.Headers.Add(string.Format("Content-Range: bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLength));
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            
            if (cookies != null)
            {
                httpWebRequest.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                {
                    httpWebRequest.CookieContainer.Add(cookie);
                }
            }

            //Write into memory stream as multipart form
            MemoryStream memStream = new MemoryStream();
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");

            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            //Write form data to wire
            if (formFields != null)
            {
                foreach (var key in formFields.Keys)
                {
                    string formitem = string.Format(formdataTemplate, key, formFields[(string)key]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                }
            }
            
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";

            //Write file to wire
            memStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            string header = string.Format(headerTemplate, fileDataFieldName, Path.GetFileName(file), rangeFrom, rangeTo, fileLength);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            memStream.Write(headerbytes, 0, headerbytes.Length);

            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[1024];
                var bytesRead = 0;
                long toRead = rangeTo - rangeFrom + 1;
                // Moves to the start of the chunk. rangeFrom is a zero-based byte offset.
                fileStream.Seek(rangeFrom, SeekOrigin.Begin);
                // Reads at most rangeTo - rangeFrom + 1 bytes, since both ends of the range are
                // inclusive. For example, rangeFrom 0 and rangeTo 1023 read 1024 bytes. The loop
                // also stops early if the file ends before the range does.
                while (toRead > 0 && ((bytesRead = fileStream.Read(buffer, 0, Convert.ToInt32(Math.Min(toRead, Convert.ToInt64(buffer.Length))))) != 0))
                {
                    memStream.Write(buffer, 0, bytesRead);
                    toRead -= bytesRead;
                }
            }
            memStream.Write(trailer, 0, trailer.Length);

            httpWebRequest.ContentLength = memStream.Length;


            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                memStream.Position = 0;
                memStream.CopyTo(stream);
            }

            using (var httpResponse = httpWebRequest.GetResponse())
            {
                try
                {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        return new System.IO.StreamReader(responseStream).ReadToEnd();

                    }

                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = (HttpWebResponse)ex.Response;
                        error = string.Format("Errorcode: {0}", Convert.ToInt32(response.StatusCode));
                    }
                    else
                    {
                        error = string.Format("Error: {0}", ex.Status);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Uploads a single file chunk from Stream to a remote URL.
        /// </summary>
        /// <param name="url">Url to upload chunk to.</param>
        /// <param name="fileDataFieldName"></param>
        /// <param name="cookies"></param>
        /// <param name="filename">Full filename with path, used for the file name sent with the chunk.</param>
        /// <param name="fileStream">FileStream or other stream, for example a DotNetZip ZipSegmentStream as is used by the application.</param>
        /// <param name="rangeFrom"></param>
        /// <param name="chunkSizeBytes"></param>
        /// <param name="isLastChunk"></param>
        /// <param name="error"></param>
        /// <param name="formFields"></param>
        /// <returns></returns>
        public static string UploadStreamChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filename, Stream fileStream, long rangeFrom, int chunkSizeBytes, ref bool isLastChunk, ref string error, Dictionary<string, List<string>> formFields)
        {
            // One buffer of chunkSizeBytes is allocated for each call. The stream stays open and
            // advances by the number of bytes read, so the caller uploads chunks in order. A single
            // Read may return fewer bytes than asked before the stream ends, so reads repeat until
            // the buffer is full or the stream ends.
            byte[] buffer = new byte[chunkSizeBytes];
            int bytes = 0, bytesNow;
            while (bytes < chunkSizeBytes && (bytesNow = fileStream.Read(buffer, bytes, chunkSizeBytes - bytes)) != 0)
            {
                bytes += bytesNow;
            }
            long rangeTo = rangeFrom + bytes - 1;
            string fileLength = "*";
            // A full buffer is taken to mean more data follows, so the total length stays "*". A
            // short read marks the last chunk and sends rangeTo + 1 as the total.
            if (bytes == chunkSizeBytes)
            {
                isLastChunk = false;
            }
            else
            {
                isLastChunk = true;
                fileLength = (rangeTo + 1).ToString();
            }

            //Build the Uri  
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Headers["Content-Disposition"] = String.Format("attachment; filename=\"{0}\"", Path.GetFileName(filename));
            httpWebRequest.Headers[HttpRequestHeader.ContentRange] = String.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLength);
            // The Keep-Alive value is set as a raw header here, while the other upload methods use
            // the KeepAlive property.
            httpWebRequest.Headers[HttpRequestHeader.KeepAlive] = "true";
            httpWebRequest.Method = "POST";

            if (cookies != null)
            {
                httpWebRequest.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                {
                    // Passing the request Uri lets the container fill in a domain or path that the
                    // cookie leaves unset.
                    httpWebRequest.CookieContainer.Add(new Uri(url), cookie);
                }
            }

            //Write into memory stream as multipart form
            MemoryStream memStream = new MemoryStream();
            // The boundary and trailer are encoded as UTF-8 here. This gives the same bytes as
            // ASCII for these ASCII-only strings.
            byte[] boundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] trailer = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");

            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            //Write form data to wire
            if (formFields != null)
            {
                foreach (string key in formFields.Keys)
                {
                    // A key with several values gets one form-data part per value.
                    foreach (string val in formFields[key])
                    {
                        string formitem = string.Format(formdataTemplate, key, val);
                        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                        memStream.Write(formitembytes, 0, formitembytes.Length);
                    }
                }
            }
            
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";

            //Write file to wire
            memStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            string header = string.Format(headerTemplate, fileDataFieldName, Path.GetFileName(filename), rangeFrom, rangeTo, fileLength);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            memStream.Write(headerbytes, 0, headerbytes.Length);
            // Only the bytes actually read go on the wire, never the whole buffer.
            memStream.Write(buffer, 0, bytes);
            memStream.Write(trailer, 0, trailer.Length);

            //Write all to the output
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                memStream.Position = 0;
                memStream.CopyTo(stream);
            }

            using (var httpResponse = httpWebRequest.GetResponse())
            {
                try
                {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        return new System.IO.StreamReader(responseStream).ReadToEnd();
                    }

                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = (HttpWebResponse)ex.Response;
                        error = string.Format("Errorcode: {0}", Convert.ToInt32(response.StatusCode));
                    }
                    else
                    {
                        error = string.Format("Error: {0}", ex.Status);
                    }
                    return null;
                }
            }
        }

        #endregion

        #region Generate QR Codes Helper Methods

        public enum QrCodeImageFormat { BMP, GIF, JPEG, PNG, SVG }

        public static void CreateTheoermQrCodeImage(string webappRootUrl, KeyValuePair<string, string>[] queryParams, QrCodeImageFormat imageFormat, Stream destinationStream)
        {
            string theoremUrl = null;
            QRCoder.QRCodeGenerator.ECCLevel eccLevel = QRCoder.QRCodeGenerator.ECCLevel.Q;
            bool forceUtf8 = true;
            bool utf8BOM = false;
            QRCoder.QRCodeGenerator.EciMode eciMode = QRCoder.QRCodeGenerator.EciMode.Utf8;
            int pixelsPerQrDot = 20;
            System.Drawing.Color darkColor = System.Drawing.Color.Black;
            System.Drawing.Color lightColor = System.Drawing.Color.White;
            bool addQuietZone = true;
            bool includeThemeorLogo = false;
            int iconSize = 15;
            int iconBorderWidth = 0;
            System.Drawing.Color? iconBackground = null;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@"https://xr.app.example/AppRedirect?server={0}", webappRootUrl);
            foreach (var queryParam in queryParams)
            {
                //Some URL query parameters will be added above because they are required by mobile app to connect and interpret additional query parameters.
                //Skip them if they are sent in.
                if (string.Compare(queryParam.Key, "server", true) == 0)
                {
                    continue;
                }
                // Only values are URL-encoded, so keys must already be safe to use in a query
                // string.
                sb.AppendFormat(@"&{0}={1}", queryParam.Key, HttpUtility.UrlEncode(queryParam.Value));
            }
            theoremUrl = sb.ToString();

            QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
            // Byte mode is forced to UTF-8 with an ECI marker and no BOM, so non-ASCII query
            // values decode the same way on readers. -1 lets the library pick the smallest version
            // that fits.
            QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(theoremUrl, eccLevel, forceUtf8, utf8BOM, eciMode, -1);
            QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);

            switch (imageFormat)
            {
                //Image
                case QrCodeImageFormat.BMP:
                case QrCodeImageFormat.GIF:
                case QrCodeImageFormat.JPEG:
                case QrCodeImageFormat.PNG:
                    System.Drawing.Bitmap icon = null;
                    if (includeThemeorLogo)
                    {
                        
                        // Bitmap.FromFile holds the file open until the image is disposed, and
                        // HttpContext.Current must be present.
                        icon = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromFile(HttpContext.Current.Server.MapPath("~/Images/spinfireicons/idr_main.png"));
                    }
                    // Level Q error correction with 20 pixels per module and a quiet zone. The
                    // icon stays null, so no logo is drawn while includeThemeorLogo is false.
                    System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(pixelsPerQrDot, darkColor, lightColor, icon, iconSize, iconBorderWidth, addQuietZone, iconBackground);
                    if (imageFormat == QrCodeImageFormat.BMP)
                    {
                        qrCodeImage.Save(destinationStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    else if (imageFormat == QrCodeImageFormat.GIF)
                    {
                        qrCodeImage.Save(destinationStream, System.Drawing.Imaging.ImageFormat.Gif);
                    }
                    else if (imageFormat == QrCodeImageFormat.JPEG)
                    {
                        qrCodeImage.Save(destinationStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    else if (imageFormat == QrCodeImageFormat.PNG)
                    {
                        qrCodeImage.Save(destinationStream, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    break;
                //SVG
                case QrCodeImageFormat.SVG:
                    QRCoder.SvgQRCode.SvgLogo icon2 = null;

                    if (includeThemeorLogo)
                    {
                        icon2 = new QRCoder.SvgQRCode.SvgLogo(System.IO.File.ReadAllText(HttpContext.Current.Server.MapPath(@"~/Images/spinfireicons/SpinFire-XR-Blue - Icon Only.svg")), iconSize, false, true);
                    }

                    string qrCodeSvg = new QRCoder.SvgQRCode(qrCodeData).GetGraphic(pixelsPerQrDot, darkColor, lightColor, addQuietZone, QRCoder.SvgQRCode.SizingMode.WidthHeightAttribute, icon2);
                    // leaveOpen is true, so the caller's stream is flushed but not closed when the
                    // writer is disposed.
                    using (StreamWriter sw = new StreamWriter(destinationStream, Encoding.UTF8, 1024, true))
                    {
                        sw.Write(qrCodeSvg);
                    }
                    break;
                //Fail
                default:
                    break;

            }
        }

        #endregion

        #region Security Helper Methods

        /// <summary>
        /// Checks if a filename is reserved on Windows.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsReservedWindowsFilename(string name)
        {
            bool isReserved = false;
            if(!string.IsNullOrWhiteSpace(name))
            {
                int finalDot = name.LastIndexOf('.');
                string namePart;
                // finalDot is always less than Length when it is not -1, so this splits at the
                // last dot. For example, "con.txt" gives "con" and "a.b.c" gives "a.b".
                if (finalDot != -1 && finalDot < name.Length)
                {
                    namePart = name.Substring(0, finalDot);
                }
                else
                {
                    namePart = name;
                }
                var reserved = new string[]
                {
                     "CON",
                     "PRN",
                     "AUX",
                     "CLOCK$",
                     "NUL",
                 };

                foreach (string reservedFilename in reserved)
                {
                    if(string.Compare(namePart, reservedFilename, true) == 0)
                    {
                        isReserved = true;
                        break;
                    }
                }

                if (!isReserved)
                {
                    // \d also matches non-ASCII digits, and only one digit is allowed. So COM1 to
                    // COM9 and COM0 match, but COM10 does not.
                    Regex comRegex = new Regex(@"^COM\d$", RegexOptions.IgnoreCase);
                    if(comRegex.IsMatch(namePart))
                    {
                        isReserved = true;
                    }
                }

                if (!isReserved)
                {
                    Regex comRegex = new Regex(@"^LPT\d$", RegexOptions.IgnoreCase);
                    if (comRegex.IsMatch(namePart))
                    {
                        isReserved = true;
                    }
                }
            }
           
            return isReserved;
        }

        /// <summary>
        /// Checks if a filename is valid on Windows.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="issues"></param>
        /// <returns></returns>
        public static bool IsValidWindowsFilename(string filename, out string[] issues)
        {
            bool result = true;
            List<string> errors = new List<string>();

            if(string.IsNullOrWhiteSpace(filename))
            {
                errors.Add("Filename can't be null or whitespace");
                result = false;
            }

            if (result)
            {
                if (IsReservedWindowsFilename(filename))
                {
                    errors.Add("Filename (without extension) is a reserved Windows name");
                    result = false;
                }
            }

            if (result)
            {
                //Check if contains invalid characters, but not a trailing dot.
                string invalidChars = Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()));
                string invalidReStr = string.Format(@"([{0}]+)", invalidChars);
                MatchCollection matches = Regex.Matches(filename, invalidReStr);
                if (matches.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Match match in matches)
                    {
                        string val = match.Groups[0].Value;
                        sb.Append(val);
                    }
                    // Distinct runs over the characters of the joined text, so each invalid
                    // character is listed once, in the order it first appears.
                    string strVal = string.Join("", sb.ToString().Distinct());
                    errors.Add("Filename contains invalid characters: " + strVal);
                    result = false;
                }
            }

            // Each check runs only if the earlier ones passed, so issues holds at most one
            // message.
            if (result)
            {
                if(string.Compare(filename, filename.Trim()) != 0)
                {
                    errors.Add("Filename contains leading or trailing whitespace");
                    result = false;
                }
            }

            if (result)
            {
                if (filename.EndsWith("."))
                {
                    errors.Add("Filename ends with a dot");
                    result = false;
                }
            }

            issues = errors.ToArray();
            return result;
        }

        /// <summary>
        /// Prevents Windows API errors when a reserved filename is provided.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string MakeValidWindowsFileName(string name, int? maxLength)
        {
            //Wrap reserved Windows names (like CON or AUX) in underscores
            if (IsReservedWindowsFilename(name))
            {
                // Wrapping changes the name part, so "CON.txt" becomes "_CON.txt_" and no longer
                // matches a reserved name.
                name = "_" + name + "_";
            }

            string invalidChars = Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()));
            // The first alternative turns a trailing run of dots, together with any invalid
            // characters before it, into one "_". The second replaces each run of invalid
            // characters with one "_". For example, "a:b.." becomes "a_b_".
            string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            string validFilename = Regex.Replace(name, invalidReStr, "_");

            //Trim outer whitespace
            validFilename = validFilename.Trim();

            //If after removing invalid characters we don't have anything (empty string) use an underscore as filename instead
            if (string.IsNullOrWhiteSpace(validFilename))
            {
                validFilename = "_";
            }

            //Remove trailing whitespace and trailing period, since the create file API will trim them
            //Names should already be trimmed but future API changes could cause it. 
            if (validFilename.EndsWith(" ") || validFilename.EndsWith("."))
            {
                // Only one trailing space or dot is replaced. Trim has already removed whitespace,
                // so this is mainly for a dot exposed by trimming.
                validFilename = validFilename.Substring(0, validFilename.Length - 1) + "_";
            }

            // A maxLength that is null, zero or negative turns off truncation.
            if (maxLength != null && maxLength > 0 && validFilename.Length > maxLength.Value)
            {
                string filenamePart = null;
                string extensionPart = null;

                //Find filename and extension
                int finalDot = validFilename.LastIndexOf('.');
                if (finalDot != -1 && finalDot < validFilename.Length)
                {
                    // filenamePart keeps the dot, and extensionPart starts at it. The dot is
                    // counted in both, but only the extension's copy is kept after Substring.
                    filenamePart = validFilename.Substring(0, finalDot + 1);
                    extensionPart = validFilename.Substring(finalDot);
                }
                else
                {
                    filenamePart = validFilename;
                }

                //Keep the entire filename part (not extension) if possible.
                if (!string.IsNullOrEmpty(filenamePart))
                {
                    if (!string.IsNullOrEmpty(extensionPart))
                    {
                        // Keeps the extension whole and cuts the name part. For example, maxLength
                        // 8 with "abcdefghij.txt" gives "abcd" + ".txt". This throws if the
                        // extension is longer than maxLength.
                        validFilename = filenamePart.Substring(0, maxLength.Value - extensionPart.Length) + extensionPart;
                    }
                    else
                    {
                        validFilename = filenamePart.Substring(0, maxLength.Value);
                    }
                }
            }

            return validFilename;
        }

        #endregion

        #region HTTP Request Helper Methods

        /// <summary>
        /// Blocks until response is 200 (OK) or timeout happens.
        /// Records to usage log and returns 503 if exception.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="request"></param>
        /// <param name="waitSec"></param>
        /// <param name="logCategory"></param>
        public static HttpResponseMessage SendHttpRequestRecordErrorToLog(HttpClient httpClient, HttpRequestMessage request, int waitSec, string logCategory)
        {
            HttpResponseMessage response = null;

            if (string.IsNullOrWhiteSpace(logCategory))
            {
                logCategory = "Backend API";
            }
            bool logAllResponses = false;

            //Headers and request body are ignored by default because there can be a 
            //  lot of data and it's a big/repeated machine-to-machine transaction.
            bool logRequestHeaders = false;
            bool logResponseBody = true;

            bool logRequestBody = false;
            bool logResponseHeaders = false;

            //Content types whose bodies aren't logged, for example HTML forms with passwords.
            string[] logRequestBodyForTheseContentTypes = null;
            string[] dontLogResponseBodyForTheseContentTypes = null;

            try
            {
                // ResponseHeadersRead completes as soon as the headers arrive. The body is still
                // unread, so it can be read later for logging.
                Task<HttpResponseMessage> task = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                //Block this thread for waitSec seconds max if no response.
                if (task.Wait(waitSec * 1000))
                {
                    // With logAllResponses false, only status codes of 400 and above are logged.
                    if (logAllResponses || task.Result.StatusCode >= HttpStatusCode.BadRequest)
                    {
                        // A 401 from the remote server is rewritten to 403 before it goes back to
                        // the caller. This happens only inside this logging branch, so it applies
                        // only when the response is logged.
                        if (task.Result.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            task.Result.StatusCode = HttpStatusCode.Forbidden;
                        }
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("HTTP [{0}] request to \"{1}\" returned status code {2}, reason phrase: {3}.", task.Result.RequestMessage.Method, task.Result.RequestMessage.RequestUri, (int)task.Result.StatusCode, task.Result.ReasonPhrase);

                        if (logRequestHeaders)
                        {
                            string requestHeaderMsg = null;
                            WebApiHelper.ReadRequestHeadersForLog(task.Result.RequestMessage, ref requestHeaderMsg);

                            sb.Append("\r\n" + requestHeaderMsg);
                        }

                        if (logRequestBody && request.Method != HttpMethod.Get)
                        {
                            // Adds a line break only when the message does not already end with
                            // one, so the sections are kept apart without doubled blank lines.
                            if (sb.ToString().Substring(sb.Length - 1, 1) != "\n")
                            {
                                sb.Append("\r\n");
                            }
                            string requestBodyMsg = null;
                            WebApiHelper.ReadRequestBodyForLog(task.Result.RequestMessage, waitSec, logRequestBodyForTheseContentTypes, ref requestBodyMsg);

                            sb.Append("\r\n" + requestBodyMsg);
                        }
                        if (logResponseHeaders)
                        {
                            if (sb.ToString().Substring(sb.Length - 1, 1) != "\n")
                            {
                                sb.Append("\r\n");
                            }
                            string responseHeaderMsg = null;
                            WebApiHelper.ReadResponseHeadersForLog(task.Result, ref responseHeaderMsg);
                            sb.Append("\r\n" + responseHeaderMsg);
                        }
                        if (logResponseBody)
                        {
                            if (sb.ToString().Substring(sb.Length - 1, 1) != "\n")
                            {
                                sb.Append("\r\n");
                            }

                            string responseBodyMsg = null;
                            WebApiHelper.ReadResponseBodyForLog(task.Result, waitSec, dontLogResponseBodyForTheseContentTypes, ref responseBodyMsg);
                            sb.Append("\r\n" + responseBodyMsg);
                        }

                        // A logged response can still be successful when logAllResponses is true,
                        // so it gets a different log action.
                        if (task.Result.IsSuccessStatusCode)
                        {
                            UsageLogHelper.AddUsageLogEntry_AllowSilentFail(logCategory, "Request Ok", false, 4, null, sb.ToString());
                        }
                        else
                        {
                            UsageLogHelper.AddUsageLogEntry_AllowSilentFail(logCategory, "Request Error", false, 4, null, sb.ToString());
                        }
                    }

                    response = task.Result;
                }
                else
                {
                    string result = string.Format("HTTP [{0}] request to \"{1}\" did not return within timeout.", request.Method, request.RequestUri);
                    UsageLogHelper.AddUsageLogEntry_AllowSilentFail(logCategory, "Request Timeout", false, 4, null, result);
                    // A timeout is reported as 408 to the caller, while exceptions become 503.
                    response = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
                }
            }
            catch (AggregateException ex)
            {
                string exString = ExceptionUtility.WriteAggregateExceptionsToString(ex);
                string result = string.Format("HTTP [{0}] request to \"{1}\" raised exception(s).{2}", request.Method, request.RequestUri, exString);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail(logCategory, "Request Failure", false, 4, null, result);
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
            catch (Exception ex)
            {
                string exString = ExceptionUtility.WriteExceptionToString(ex);
                string result = string.Format("HTTP [{0}] request to \"{1}\" raised an exception. {2}", request.Method, request.RequestUri, exString);
                UsageLogHelper.AddUsageLogEntry_AllowSilentFail(logCategory, "Request Failure", false, 4, null, result);
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }

            return response;
        }

        /// <summary>
        /// Common package to read request body contents for logging and diagnosis.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="waitSec"></param>
        /// <param name="dontLogContentTypes"></param>
        /// <param name="requestBodyMsg"></param>
        public static void ReadRequestBodyForLog(HttpRequestMessage request, int waitSec, string[] dontLogContentTypes, ref string requestBodyMsg)
        {
            // A ContentLength of 0 or less means there is no body. A null ContentLength is
            // unknown, and the body is still read.
            if (request == null || request.Content == null || (request.Content.Headers != null && request.Content.Headers.ContentLength <= 0))
            {
                requestBodyMsg = "Request Body:\r\n";
                return;
            }

            try
            {
                if (dontLogContentTypes != null)
                {
                    // ContentType is not null-checked here, unlike the response method, so content
                    // with no type and a non-null list throws and ends up in the catch block.
                    string contentType = request.Content.Headers.ContentType.MediaType;
                    if (dontLogContentTypes.Where(a => string.Compare(a, contentType, true) == 0).Any())
                    {
                        requestBodyMsg = string.Format("Request Body:\r\n<Isn't logged for content-type '{0}'>", contentType);
                        return;
                    }
                }

                var task = request.Content.ReadAsStringAsync();
                if (task.Wait(waitSec * 1000))
                {
                    string requestBody = task.Result;
                    if (requestBody != null)
                    {
                        requestBody = requestBody.Trim();
                    }
                    requestBodyMsg = "Request Body:\r\n" + requestBody;
                }
                else
                {
                    requestBodyMsg = "Request Body:\r\n<Timeout during request body read>";
                }
            }
            catch (AggregateException ex)
            {
                string exString = ExceptionUtility.WriteAggregateExceptionsToString(ex);
                requestBodyMsg = "Request Body:\r\n<Exception(s) during request body read>\r\n" + exString;
            }
            catch (Exception ex)
            {
                requestBodyMsg = "Request Body:\r\n<Exception during request body read>\r\n" + ExceptionUtility.WriteExceptionToString(ex);
            }

            return;
        }

        /// <summary>
        /// Common package to read response body contents for logging and diagnosis.
        /// Uses the ContentType of response (if available) to read the correct bytes, 
        ///   avoiding non-UTF8 character conversion issues, including '\0' (0x00)
        ///   string terminator, which can't be stored in SQL Server.
        /// Defaults to UTF8 encoding, which will work for most common formats 
        /// application/json, application/xhtml+xml, application/xml, plain/text, text/xml with charset=UTF-8
        /// and text/html with charset=UTF-8
        /// </summary>
        /// <param name="response"></param>
        /// <param name="waitSec"></param>
        /// <param name="dontLogContentTypes"></param>
        /// <param name="responseBodyMsg"></param>
        public static void ReadResponseBodyForLog(HttpResponseMessage response, int waitSec, string[] dontLogContentTypes, ref string responseBodyMsg)
        {
            if (response == null || response.Content == null || (response.Content.Headers != null && response.Content.Headers.ContentLength <= 0))
            {
                responseBodyMsg = "Response Body:\r\n";
                return;
            }

            try
            {
                if (dontLogContentTypes != null && response.Content.Headers.ContentType != null)
                {
                    string contentType = response.Content.Headers.ContentType.MediaType;
                    if (dontLogContentTypes.Where(a => string.Compare(a, contentType, true) == 0).Any())
                    {
                        responseBodyMsg = string.Format("Response Body:\r\n<Isn't logged for content-type '{0}'>", contentType);
                        return;
                    }
                }
                // The body is buffered first, so the caller can still read it after logging.
                var task = response.Content.LoadIntoBufferAsync().ContinueWith(t => { t.Wait(); return response.Content.ReadAsStreamAsync(); }).Unwrap();
                if (task.Wait(waitSec * 1000))
                {
                    string charSet = null;

                    // The charset comes from the Content-Type header, so bytes are decoded as the
                    // server sent them.
                    if (response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.CharSet != null)
                    {
                        charSet = response.Content.Headers.ContentType.CharSet;
                    }

                    System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                    if (charSet != null)
                    {
                        // Quotes and spaces are stripped because a quoted charset such as "utf-8"
                        // would make GetEncoding throw.
                        charSet = charSet.Trim('\'', '"', ' ');

                        try
                        {
                            encoding = System.Text.Encoding.GetEncoding(charSet);
                        }
                        catch
                        {
                            encoding = System.Text.Encoding.UTF8;
                        }
                    }

                    // leaveOpen is true, so the content stream stays usable after the reader is
                    // disposed.
                    using (StreamReader sr = new StreamReader(task.Result, encoding, false, 2048, true))
                    {
                        string responseBody = sr.ReadToEnd();
                        if (responseBody != null)
                        {
                            responseBody = responseBody.Trim();
                        }
                        responseBodyMsg = "Response Body:\r\n" + responseBody;
                    }

                    //Reset the stream back to the beginning even though not used, but would be reset at time of disposal if used.
                    if (task.Result.CanSeek && task.Result.Position > 0)
                    {
                        task.Result.Position = 0;
                    }
                }
                else
                {
                    responseBodyMsg = "Response Body:\r\n<Timeout during response body read>";
                }
            }
            catch (AggregateException ex)
            {
                string exString = ExceptionUtility.WriteAggregateExceptionsToString(ex);
                responseBodyMsg = "Response Body:\r\n<Exception(s) during response body read>\r\n" + exString;
            }
            catch (Exception ex)
            {
                string exString = ExceptionUtility.WriteExceptionToString(ex);
                responseBodyMsg = "Response Body:\r\n<Exception during response body read>\r\n" + exString;
            }

            return;
        }

        /// <summary>
        /// Common package to read request headers for logging and diagnosis.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="requestHeaderMsg"></param>
        public static void ReadRequestHeadersForLog(HttpRequestMessage request, ref string requestHeaderMsg)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Request Headers:\r\n");
            if (request != null)
            {
                if (request.Headers != null)
                {
                    foreach (var header in request.Headers.ToList().OrderBy(a => a.Key))
                    {
                        sb.AppendFormat("{0}: {1}\r\n", header.Key, string.Join("; ", header.Value));
                    }
                    if (request.Content != null && request.Content.Headers != null)
                    {
                        sb.Append("\r\nRequest Content Headers:\r\n");
                        foreach (var header in request.Content.Headers.ToList().OrderBy(a => a.Key))
                        {
                            sb.AppendFormat("{0}: {1}\r\n", header.Key, string.Join("; ", header.Value));
                        }
                    }
                }
            }
            requestHeaderMsg = sb.ToString();
        }

        /// <summary>
        /// Common package to read response headers for logging and diagnosis.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="responseHeaderMsg"></param>
        public static void ReadResponseHeadersForLog(HttpResponseMessage response, ref string responseHeaderMsg)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Response Headers:\r\n");
            if (response != null)
            {
                if (response.Headers != null)
                {
                    foreach (var header in response.Headers.ToList().OrderBy(a => a.Key))
                    {
                        sb.AppendFormat("{0}: {1}\r\n", header.Key, string.Join("; ", header.Value));
                    }
                    if (response.Content != null && response.Content.Headers != null)
                    {
                        sb.Append("\r\nResponse Content Headers:\r\n");
                        foreach (var header in response.Content.Headers.ToList().OrderBy(a => a.Key))
                        {
                            sb.AppendFormat("{0}: {1}\r\n", header.Key, string.Join("; ", header.Value));
                        }
                    }
                }
            }
            responseHeaderMsg = sb.ToString();
        }

        /// <summary>
        /// For use decoding a string that has UTF8 in the ContentDisposition Content-Disposition header, from:
        /// Content-Disposition: attachment; filename*=utf-8''Conference-d%C3%A9moData-Google-Na.zip
        /// 
        /// Theorem server typically has Content-Disposition header encoded as latin-1, but the file name is actually
        /// encoded as UTF8, making this method necessary to retrieve the proper file name with accented characters
        /// back quickly and easily without a complex RFC implementation.
        /// 
        /// Well known information:
        /// https://stackoverflow.com/questions/842444/how-can-i-encode-a-filename-in-utf-8
        /// 
        /// Detailed discussion of encoding in Content-Disposition:
        /// https://stackoverflow.com/questions/15756231/how-do-i-create-an-attachment-filename-in-aspnet-web-api-application/18399695#18399695
        /// </summary>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public static string DecodeRfc5987(string attrValue)
        {
            string result = null;
            // Only the "utf-8''" prefix is recognised. Any other charset returns null. A UTF-8
            // value that holds no escapes also returns null, not the plain text.
            if (attrValue.StartsWith("utf-8''", StringComparison.InvariantCultureIgnoreCase))
            {
                string rest = attrValue.Substring("utf-8''".Length);
                Regex escapes = new Regex("(?:%[0-9A-Fa-f]{2})+");
                MatchCollection matches = escapes.Matches(rest);
                if (matches.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();

                    int matchIndex = 0;
                    foreach (Match match in matches)
                    {
                        // Text between the escape runs is copied unchanged. Only runs of %XX
                        // escapes are turned back into bytes.
                        string prevText = rest.Substring(matchIndex, match.Index - matchIndex);
                        sb.Append(prevText);
                        // A whole run of adjacent escapes is decoded together, so a multi-byte
                        // UTF-8 character is rebuilt whole. For example, "%C3%A9" gives the bytes
                        // C3 A9, which decode to "é".
                        byte[] encodedBytes = match.Value.Split(new char[] { '%' }, StringSplitOptions.RemoveEmptyEntries).Select(a => Convert.ToByte(a, 16)).ToArray();
                        string encodedText = System.Text.UTF8Encoding.UTF8.GetString(encodedBytes);
                        sb.Append(encodedText);
                        // Advances past this run so that the next slice begins right after it.
                        matchIndex = match.Index + match.Value.Length;
                    }
                    string remainderText = rest.Substring(matchIndex);
                    sb.Append(remainderText);

                    result = sb.ToString();
                }

            }
            return result;
        }

        #endregion

        #region Helper Methods for Troubleshooting/Debugging Server Activation

        /// <summary>
        /// Lists the attribute routed API endpoints, one per line.
        /// </summary>
        /// <param name="httpConfig"></param>
        public static string ListAllEndpoints(System.Web.Http.HttpConfiguration httpConfig)
        {
            // Takes the first route collection that holds attribute routes. If there is none,
            // routes is null and the loop below throws.
            var routes = httpConfig.Routes.Where(a => typeof(IEnumerable<System.Web.Http.Routing.IHttpRoute>).IsAssignableFrom(a.GetType())).Select(a => (IEnumerable<System.Web.Http.Routing.IHttpRoute>)a).FirstOrDefault();
            List<string> result = new List<string>();
            foreach (var route in routes.OrderBy(a => a.RouteTemplate))
            {
                // Attribute routes keep their action descriptors in the "actions" data token.
                // Routes without them are listed with an unknown method.
                if (route.DataTokens.ContainsKey("actions") && route.DataTokens["actions"].GetType() == typeof(System.Web.Http.Controllers.HttpActionDescriptor[]))
                {
                    foreach (System.Web.Http.Controllers.HttpActionDescriptor action in (System.Web.Http.Controllers.HttpActionDescriptor[])route.DataTokens["actions"])
                    {
                        result.Add(string.Format("HTTP [{0}] /{1}", string.Join(", ", action.SupportedHttpMethods.Select(a => a.Method)), route.RouteTemplate));
                    }
                }
                else
                {
                    result.Add(string.Format("HTTP [?] /{0}", route.RouteTemplate));
                }
            }

            return string.Join("\r\n", result.ToArray());
        }

        #endregion
    }
}
