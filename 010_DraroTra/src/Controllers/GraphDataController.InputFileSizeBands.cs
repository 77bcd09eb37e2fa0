/*
 * Serves a GET endpoint, limited to Admin and SubAdmin roles, that reports counts of input files
 * grouped into size bands. The action checks the caller's role, parses the requested columns and
 * column filters, reads Days, Country and UserId from the query string, and fetches the data
 * through CurrentInputFileSizeData. If a dataType segment is given, the data becomes a table that
 * is filtered, trimmed to the requested columns, renamed and returned through DownloadResponse.
 * Otherwise the data is serialized to JSON as it is.
 */
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Script.Serialization;
using Microsoft.AspNet.Identity;
using DraroTra.Logic;
using System.Web.Http.Cors;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// The optional dataType segment chooses the output: a download when present and non-empty,
        /// JSON otherwise. CORS allows any origin and exposes the ETag header to browser clients.
        /// </summary>
        [HttpGet]
        [Route("InputFileSizeBands/{dataType?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetBarchartGraphDataInputFileSizeBands(HttpRequestMessage request, string dataType = null)
        {
            HttpResponseMessage response = null;

            // Restrict access to users in role Admin or SubAdmin
            string[] roleNames = { "Admin", "SubAdmin" };
            // A non-null result means the caller is in neither listed role; returning it here
            // stops the action before any data is read.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, roleNames);
            if (response != null) return response;

            List<string> requestedColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);
            Dictionary<string, List<string>> columnFilters;

            string errorMessage;
            // Filters are parsed before any data is fetched, so a malformed filter query fails
            // with a bad request without running the query.
            if (!WebApiHelper.ParseColumnFiltersQueryValue(request, out columnFilters, out errorMessage))
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMessage);
            }

            if (request.Headers.Accept != null)
            {
                var acceptedJSON = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
            }
            var userId = User.Identity.GetUserId();
            var username = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");
            var queryParams = request.GetQueryNameValuePairs().ToArray();

            // The case-insensitive comparison lets "days" or "DAYS" match; if a key is repeated
            // the first value wins, and an absent key gives null.
            var dayParam = queryParams.Where(a => string.Compare(a.Key, "Days", true) == 0).Select(a => a.Value).FirstOrDefault();
            var countryParam = queryParams.Where(a => string.Compare(a.Key, "Country", true) == 0).Select(a => a.Value).FirstOrDefault();

            var userIdParam = queryParams.Where(a => string.Compare(a.Key, "UserId", true) == 0).Select(a => a.Value).FirstOrDefault();
            // An empty UserId value is turned into null so that "UserId=" is handled the same as
            // leaving the key out.
            if (string.IsNullOrEmpty(userIdParam)) userIdParam = null;

            var result = CurrentInputFileSizeData(countryParam, dayParam, userIdParam);
            if (!string.IsNullOrEmpty(dataType))
            {
                var table = FileSizeDataToTable(result);

                // Filters can only be checked against real column names once the table exists; any
                // unknown names end the request with a bad request that lists them.
                var invalidColumns = WebApiHelper.ValidateColumnFilters(table, columnFilters);
                if(invalidColumns.Count > 0)
                {
                    return WebApiHelper.RedirectBadRequestInvalidInput(request, invalidColumns);
                }
                WebApiHelper.RemoveRowsNotMatchingColumnFilters(table, columnFilters);

                // Rows are filtered before the columns are reduced, so a filter may use a column
                // that does not appear in the output.
                table = WebApiHelper.ReduceToRequestedColumns(table, requestedColumns);
                
                // Renaming comes last, so requested columns and filters must use "name" and
                // "value", while the downloaded headers read SizeBand and Count.
                if (table.Columns.Contains("name")) table.Columns["name"].ColumnName = "SizeBand";
                if (table.Columns.Contains("value")) table.Columns["value"].ColumnName = "Count";

                return DownloadResponse(request, table, dataType, "FileSizeBand");
            }

            // In this branch the requested columns and filters are not applied; the full result is
            // serialized, although the filter syntax was still checked above.
            var serializer = new JavaScriptSerializer();
            string jsonData = serializer.Serialize(result);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");

            return response;
        }


        /// <summary>
        /// Builds eleven fixed size bands, from "&lt;50Kb" to "&gt;200Mb", each with a hard-coded
        /// count. Every entry uses the "name" and "value" keys that the download branch renames.
        /// </summary>
        List<object> PlaceholderFileSizeData()
        {
            List<object> Data = new List<object>();
            var SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "<50Kb");
            SizeData.Add("value", 1);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "50Kb- 100Kb");
            SizeData.Add("value", 2);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "100Kb - 500Kb");
            SizeData.Add("value", 3);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "500Kb - 1Mb");
            SizeData.Add("value", 4);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "1Mb - 5Mb");
            SizeData.Add("value", 1);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "5Mb - 10Mb");
            SizeData.Add("value", 2);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "10Mb - 20Mb");
            SizeData.Add("value", 5);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "20Mb - 50Mb");
            SizeData.Add("value", 10);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "50Mb - 100Mb");
            SizeData.Add("value", 0);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", "100Mb - 200Mb");
            SizeData.Add("value", 1);
            Data.Add(SizeData);

            SizeData = new Dictionary<string, object>();
            SizeData.Add("name", ">200Mb");
            SizeData.Add("value", 0);
            Data.Add(SizeData);

            return Data;
        }
    }
}
