/*
 * Serves counts of CAD input file formats for a starburst graph through one GET action open to the
 * Admin and SubAdmin roles. The action reads Days, Country and UserId from the query string and
 * fetches data through CurrentCadFormatData. Without a dataType segment it returns that data as
 * JSON. With one, it turns the data into a table, checks and applies column filters, sorts by
 * Count descending, trims columns and hands the table to DownloadResponse. A private method builds
 * a fixed nested tree of name, size and children dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Script.Serialization;
using Microsoft.AspNet.Identity;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    [RoutePrefix("GraphData")]
    public partial class GraphDataController : ApiController
    {
        #region InputFileFormats

        // Starburst
        [HttpGet]
        [Route("InputFileFormats/{dataType?}")]        // GraphData/InputFileFormats/x
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetStarburstGraphDataInputFileFormats(HttpRequestMessage request, String dataType = null)
        {
            HttpResponseMessage response = null;

            string[] roles = new string[] { "Admin", "SubAdmin" };
            // A non-null result means the caller is in neither role, so it is returned at once and
            // no data is read.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, roles);
            if (response != null) { return response; }

            // Column selection is parsed here but used only in the download branch.
            List<string> requestedColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);

            Dictionary<string, List<string>> columnFilters;
            string columnFiltersErrorColumn;
            // Malformed filter syntax is rejected before any data is fetched, and the offending
            // column name goes into the bad-request response.
            if (!WebApiHelper.ParseColumnFiltersQueryValue(request, out columnFilters, out columnFiltersErrorColumn))
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, columnFiltersErrorColumn);
            }

            if (request.Headers.Accept != null)
            {
                var isJsonRequest = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();
            var isAdmin = User.IsInRole("Admin");

            // The pairs are materialized once because three lookups follow.
            var _array = request.GetQueryNameValuePairs().ToArray();
            // Keys match case-insensitively and FirstOrDefault keeps the first occurrence, so
            // ?days=30&DAYS=7 yields "30"; a missing key yields null.
            var minimumTimeDataValue = _array.Where(_ => string.Compare(_.Key, "Days", true) == 0).Select(_ => _.Value).FirstOrDefault();
            var countrySpec = _array.Where(_ => string.Compare(_.Key, "Country", true) == 0).Select(_ => _.Value).FirstOrDefault();
            var userIdSpec = _array.Where(_ => string.Compare(_.Key, "UserId", true) == 0).Select(_ => _.Value).FirstOrDefault();
            // Maps "UserId=" to null so an empty value behaves like an absent one.
            if (string.IsNullOrEmpty(userIdSpec)) { userIdSpec = null; }

            // All three values are passed as raw strings; Days is not parsed or range-checked
            // here.
            var data = CurrentCadFormatData(countrySpec, minimumTimeDataValue, userIdSpec);

            // The route decides the branch: GraphData/InputFileFormats/csv goes to the download
            // path, GraphData/InputFileFormats to JSON.
            if (!String.IsNullOrEmpty(dataType))
            {
                DataTable cadFormatDataTable = CadFormatDataToTable(data);

                // Filter column names can only be checked once the table exists; every unknown
                // name is collected and reported together.
                List<string> invalidFilterColumnNames = WebApiHelper.ValidateColumnFilters(cadFormatDataTable, columnFilters);
                if (invalidFilterColumnNames.Count > 0)
                {
                    return WebApiHelper.RedirectBadRequestInvalidInput(request, invalidFilterColumnNames);
                }
                WebApiHelper.RemoveRowsNotMatchingColumnFilters(cadFormatDataTable, columnFilters);

                // Setting Sort on DefaultView leaves the table's own row order unchanged; the
                // sorted order is materialized by DefaultView.ToTable() below. DataView throws if
                // the table has no Count column.
                cadFormatDataTable.DefaultView.Sort = "Count DESC";

                return DownloadResponse
                (
                    request
                    , WebApiHelper.ReduceToRequestedColumns(cadFormatDataTable.DefaultView.ToTable(), requestedColumns)
                    , dataType
                    , "FileFormat"
                );
            }

            // The JSON branch serializes the data object as fetched, so requested columns and
            // column filters have no effect on it.
            var z = new JavaScriptSerializer();
            var r = z.Serialize(data);
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(r, Encoding.UTF8, "application/json");
            return response;
        }

        /// <summary>
        /// Builds a three-level tree: the root "Data" holds seven children, inner nodes carry
        /// "children" arrays and leaves carry "size". A consumer that sums leaf sizes would give
        /// CATIA V5 1+10+20+13+2 = 46.
        /// </summary>
        Dictionary<String, Object> PlaceholderCadFormatData()
        {
            var R16 = new Dictionary<String, Object>();
            R16.Add("name", "R16");
            R16.Add("size", 1);
      
            var R19 = new Dictionary<String, Object>();
            R19.Add("name", "R19");
            R19.Add("size", 10);
            
            var R21 = new Dictionary<String, Object>();
            R21.Add("name", "R21");
            R21.Add("size", 20);
            
            var R25 = new Dictionary<String, Object>();
            R25.Add("name", "R25");
            R25.Add("size", 13);

            var R26 = new Dictionary<String, Object>();
            R26.Add("name", "R26");
            R26.Add("size", 2);

            var catia = new Dictionary<String, Object>();
            catia.Add("name", "CATIA V5");
            // Children are object arrays of dictionaries, which JavaScriptSerializer writes as
            // JSON arrays of objects.
            catia.Add("children", new object[] { R16, R19, R21, R25, R26 });

            var step = new Dictionary<String, Object>();
            step.Add("name", "STEP");
            step.Add("size", 30);

            var win5r0 = new Dictionary<String, Object>();
            win5r0.Add("name", "WildFire 5.0");
            win5r0.Add("size", 1);

            var c2r0 = new Dictionary<String, Object>();
            c2r0.Add("name", "2.0");
            c2r0.Add("size", 3);

            var c3r0 = new Dictionary<String, Object>();
            c3r0.Add("name", "3.0");
            c3r0.Add("size", 1);

            var creo = new Dictionary<String, Object>();
            creo.Add("name", "Creo");
            creo.Add("children", new object[] { win5r0, c2r0, c3r0 });

            var nx7r5 = new Dictionary<String, Object>();
            nx7r5.Add("name", "7.5");
            nx7r5.Add("size", 1);

            var nx8 = new Dictionary<String, Object>();
            nx8.Add("name", "8");
            // Zero-size leaves stay in the tree, so a consumer sees the node even though it adds
            // nothing to its parent's sum.
            nx8.Add("size", 0);

            var nx8r5 = new Dictionary<String, Object>();
            nx8r5.Add("name", "8.5");
            nx8r5.Add("size", 3);

            var nx9r0 = new Dictionary<String, Object>();
            nx9r0.Add("name", "9");
            nx9r0.Add("size", 1);

            var nx10r0 = new Dictionary<String, Object>();
            nx10r0.Add("name", "10");
            nx10r0.Add("size", 5);

            var nx = new Dictionary<String, Object>();
            nx.Add("name", "NX");
            nx.Add("children", new object[] { nx7r5, nx8, nx8r5, nx9r0, nx10r0 });

            var jt = new Dictionary<String, Object>();
            jt.Add("name", "JT");
            jt.Add("size", 22);

            var prt = new Dictionary<String, Object>();
            // The apostrophes are literal characters in the name and appear in the output.
            prt.Add("name", "'.prt'");
            prt.Add("size", 1);

            var obj = new Dictionary<String, Object>();
            obj.Add("name", "'.obj'");
            obj.Add("size", 1);

            var z7z = new Dictionary<String, Object>();
            z7z.Add("name", "'.7z'");
            z7z.Add("size", 1);

            var unknown = new Dictionary<String, Object>();
            unknown.Add("name", "Unknown");
            // These leaves are extensions grouped under "Unknown", not versions of one product
            // like the other groups.
            unknown.Add("children", new object[] { prt, obj, z7z });

            var sw2010 = new Dictionary<String, Object>();
            sw2010.Add("name", "2010");
            sw2010.Add("size", 1);

            var sw2013 = new Dictionary<String, Object>();
            sw2013.Add("name", "2013");
            sw2013.Add("size", 1);

            var sw2015 = new Dictionary<String, Object>();
            sw2015.Add("name", "2015");
            sw2015.Add("size", 1);

            var sw2016 = new Dictionary<String, Object>();
            sw2016.Add("name", "2016");
            // Another zero-size leaf; the SolidWorks group sums to 3.
            sw2016.Add("size", 0);

            var sw = new Dictionary<String, Object>();
            sw.Add("name", "SolidWorks");
            sw.Add("children", new object[] { sw2010, sw2013, sw2015, sw2016 });


            var data = new Dictionary<String, Object>();
            data.Add("name", "Data");
            // The array order sets the order of the root's children in the serialized JSON.
            data.Add("children", new object[] { catia, jt, nx, creo, step, sw, unknown });            
            return data;
        }

        #endregion

    }
}
