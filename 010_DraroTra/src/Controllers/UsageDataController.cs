/*
 * Serves logged usage events, each joined to its user's name, to Admin callers as a searchable,
 * filterable, sortable and pageable table in JSON, XML, CSV or Excel form, and deletes logged
 * events by id. The GET action builds one Entity Framework query from an outer join of events to
 * users and narrows it with a global search and per-column filters. It counts the matches, then
 * sorts and pages them and copies the page into a DataTable, which WebApiHelper serialises in the
 * chosen format. The delete action reads ids from form or JSON content, removes each matching
 * event and commits once with SaveChanges. Both actions first run the WebApiHelper role check and
 * return its response unchanged whenever that response is non-null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers {
    [RoutePrefix("UsageData")]
    public class UsageDataController : ApiController {
        [HttpGet]
        [Route("All/{dataType='json'?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllLoggedActions(string dataType, HttpRequestMessage request) {
            HttpResponseMessage response = null;

            // A non-null response here ends the action before any query runs, so no data is read
            // for callers who fail the Admin check.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            // XML is the fallback, and the Accept header switches to JSON only when one of its
            // entries has exactly the media type application/json.
            string format = "application/xml";
            if (request.Headers.Accept != null
                && request.Headers.Accept.Any(a => a.MediaType == "application/json")) {
                format = "application/json";
            }

            // A recognised dataType overrides the Accept header, and it is matched without regard
            // to case, so "CSV" gives text/csv. An unrecognised value keeps the format chosen from
            // the header.
            if (dataType != null) {
                switch (dataType.ToLower()) {
                    case "xlsx":
                        format = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "csv":
                        format = "text/csv";
                        break;
                    case "json":
                        format = "application/json";
                        break;
                    case "xml":
                        format = "application/xml";
                        break;
                }
            }

            // bootstrap table parameters
            int offset = -1;
            // A value of -1 means no paging, and the sort defaults to newest first.
            // ParseBootstrapTableQueryValues overwrites these only through its ref parameters, so
            // any value it leaves alone keeps its default.
            int limit = -1;
            string sort = "DateTime";
            string order = "desc";
            string search = null;
            Dictionary<string, object> filters = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref offset, ref limit, ref sort, ref order, ref search, ref filters);

            List<string> columnList = null;
            // Only the first "columns" query value counts, and its key is matched without regard
            // to case. For example, "Name, ,Id" becomes the list Name, Id, because blank entries
            // are dropped after trimming.
            string rawColumnListString = request.GetQueryNameValuePairs()
                .Where(a => a.Key.ToLower() == "columns")
                .Select(a => a.Value)
                .FirstOrDefault();
            if (!String.IsNullOrWhiteSpace(rawColumnListString)) {
                columnList = rawColumnListString.Split(',')
                    .Select(c => c.Trim())
                    .Where(c => !String.IsNullOrEmpty(c))
                    .ToList();
            }

            // This holds the number of filtered matches before paging, so JSON or XML paging
            // headers can report the full result size.
            int totalRows = 0;

            string userId = User.Identity.GetUserId();
            string username = User.Identity.GetUserName();
            bool isAdmin = User.IsInRole("Admin");

            // These columns fix the output shape and column order, unless the requested column
            // list below projects and reorders them.
            DataTable dt = new DataTable("ArrayOfUsageData");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Category", typeof(String));
            dt.Columns.Add("Name", typeof(String));
            dt.Columns.Add("SuppliedData", typeof(String));
            dt.Columns.Add("Importance", typeof(int));
            dt.Columns.Add("DateTime", typeof(DateTime));
            dt.Columns.Add("IsUserAction", typeof(bool));
            dt.Columns.Add("UserName", typeof(String));
            dt.Columns.Add("UserId", typeof(String));

            using (var context = new ApplicationDbContext()) {
                var events = context.LoggedEvents.OrderBy(x => x.DateTime);
                // SelectMany over DefaultIfEmpty acts as a left outer join, so events with no
                // matching user are still returned, with a null UserName.
                var elements = events.SelectMany(le => context.Users.Where(u => u.Id == le.UserId).DefaultIfEmpty(), (le, u) => new { le, UserName = u.UserName });

                // filtering
                if (!String.IsNullOrWhiteSpace(search)) {
                    // The search term is lowercased once and compared against lowercased fields.
                    // This makes the search a case-insensitive substring match, and a row is kept
                    // when any one of its four text fields contains the term.
                    search = search.ToLower();
                    elements = elements.Where(a => a.le.Category.ToLower().Contains(search)
                        || a.le.Name.ToLower().Contains(search)
                        || a.le.SuppliedData.ToLower().Contains(search)
                        || a.UserName.ToLower().Contains(search)
                        );
                }
                // specific filtering
                if (filters != null) {

                    // Each filter present adds another Where, so all filters must match together.
                    // The text filters are case-insensitive substring matches.
                    if (filters.ContainsKey("Category")) {
                        string filter = filters["Category"].ToString();
                        elements = elements.Where(a => a.le.Category.ToLower().Contains(filter.ToLower()));
                    }
                    if (filters.ContainsKey("Name")) {
                        string filter = filters["Name"].ToString();
                        elements = elements.Where(a => a.le.Name.ToLower().Contains(filter.ToLower()));
                    }
                    if (filters.ContainsKey("SuppliedData")) {
                        string filter = filters["SuppliedData"].ToString();
                        elements = elements.Where(a => a.le.SuppliedData.ToLower().Contains(filter.ToLower()));
                    }
                    if (filters.ContainsKey("Importance")) {
                        // A filter value that cannot be converted is ignored and the query
                        // continues without that filter, so a bad value never fails the whole
                        // request.
                        try {
                            int filter = Convert.ToInt32(filters["Importance"]);
                            elements = elements.Where(a => a.le.Importance == filter);
                        } catch { /* swallow */ }
                    }
                    if (filters.ContainsKey("DateTime")) {
                        try {
                            DateTime filter = Convert.ToDateTime(filters["DateTime"]);
                            // The filter matches a whole calendar day. A value at 15:30 becomes a
                            // range from that day's midnight up to, but not including, the next
                            // midnight.
                            DateTime rangeStart = filter.Subtract(filter.TimeOfDay);
                            DateTime rangeEnd = rangeStart.AddDays(1);
                            elements = elements.Where(a => rangeStart <= a.le.DateTime
                                && a.le.DateTime < rangeEnd);
                        } catch { /* swallow */ }
                    }
                    if (filters.ContainsKey("IsUserAction")) {
                        try {
                            bool filter = Convert.ToBoolean(filters["IsUserAction"]);
                            elements = elements.Where(a => a.le.IsUserAction == filter);
                        } catch { /* swallow */ }
                    }
                    // When an event has no joined user, its UserName is null.
                    if (filters.ContainsKey("UserName")) {
                        string filter = filters["UserName"].ToString();
                        elements = elements.Where(a => a.UserName.ToLower().Contains(filter.ToLower()));
                    }
                }


                // The count runs after filtering but before paging, so it is the total of all
                // matches rather than the size of the returned page.
                totalRows = elements.Count();

                // sorting
                if (order.StartsWith("desc")) {
                    // descending sort
                    switch (sort) {
                        case "Id":
                            elements = elements.OrderByDescending(a => a.le.Id);
                            break;
                        case "Category":
                            elements = elements.OrderByDescending(a => a.le.Category);
                            break;
                        case "Name":
                            elements = elements.OrderByDescending(a => a.le.Name);
                            break;
                        case "SuppliedData":
                            elements = elements.OrderByDescending(a => a.le.SuppliedData);
                            break;
                        case "Importance":
                            elements = elements.OrderByDescending(a => a.le.Importance);
                            break;
                        case "DateTime":
                            elements = elements.OrderByDescending(a => a.le.DateTime);
                            break;
                        case "IsUserAction":
                            elements = elements.OrderByDescending(a => a.le.IsUserAction);
                            break;
                        case "UserName":
                            elements = elements.OrderByDescending(a => a.UserName);
                            break;
                        case "UserId":
                            elements = elements.OrderByDescending(a => a.le.UserId);
                            break;
                        default:
                            elements = elements.OrderByDescending(a => a.le.DateTime);
                            break;
                    }
                } else {
                    // ascending sort
                    switch (sort) {
                        case "Id":
                            elements = elements.OrderBy(a => a.le.Id);
                            break;
                        case "Category":
                            elements = elements.OrderBy(a => a.le.Category);
                            break;
                        case "Name":
                            elements = elements.OrderBy(a => a.le.Name);
                            break;
                        case "SuppliedData":
                            elements = elements.OrderBy(a => a.le.SuppliedData);
                            break;
                        case "Importance":
                            elements = elements.OrderBy(a => a.le.Importance);
                            break;
                        case "DateTime":
                            elements = elements.OrderBy(a => a.le.DateTime);
                            break;
                        case "IsUserAction":
                            elements = elements.OrderBy(a => a.le.IsUserAction);
                            break;
                        case "UserName":
                            elements = elements.OrderBy(a => a.UserName);
                            break;
                        case "UserId":
                            elements = elements.OrderBy(a => a.le.UserId);
                            break;
                        default:
                            elements = elements.OrderBy(a => a.le.DateTime);
                            break;
                    }
                }

                // pagination
                if (offset != -1) {
                    elements = elements.Skip(offset);
                }

                if (limit != -1) {
                    elements = elements.Take(limit);
                }

                // convert result to data table
                foreach (var e in elements) {
                    DataRow row = dt.Rows.Add();
                    row["Id"] = e.le.Id;
                    row["Name"] = e.le.Name;
                    row["Category"] = e.le.Category;
                    row["SuppliedData"] = e.le.SuppliedData;
                    row["Importance"] = e.le.Importance;
                    row["DateTime"] = e.le.DateTime;
                    row["IsUserAction"] = e.le.IsUserAction;
                    row["UserName"] = e.UserName;
                    row["UserId"] = e.le.UserId;
                }
            }

            // Requested names that are not table columns are dropped. The remaining names select
            // and order the output columns, and if none of them match, the full table is returned.
            if (columnList != null && columnList.Count > 0) {
                string[] filteredColumns = columnList.Where(c => dt.Columns.Contains(c)).ToArray();
                if (filteredColumns.Length > 0) {
                    // The table name is saved and put back after ToTable builds the projected
                    // table, so the serialisers still see ArrayOfUsageData.
                    string name = dt.TableName;
                    dt = dt.DefaultView.ToTable(false, filteredColumns);
                    dt.TableName = name;
                }
            }

            if (format.Contains("application/json")) {
                // Paging headers are written only when both offset and limit were supplied.
                bool outputPagingHeaders = offset != -1 && limit != -1;
                response = WebApiHelper.DataTableToJsonResponse(dt, outputPagingHeaders, totalRows, true);
            } else if (format == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") {
                response = WebApiHelper.DataTableToMsExcelResponse(dt);
            } else if (format == "text/csv") {
                response = WebApiHelper.DataTableToCsvResponse(dt);
            } else {
                bool outputPagingHeaders = offset != -1 && limit != -1;
                // Any format not matched above falls through to XML, with UsageData passed as the
                // element name.
                response = WebApiHelper.DataTableToXmlResponse(dt, "UsageData", true, outputPagingHeaders, totalRows);
            }

            return response;
        }


        /// <summary>
        /// The action accepts DELETE as well as POST, so clients that can only send POST can also
        /// delete events.
        /// </summary>
        [HttpDelete]
        [HttpPost]
        [Route("DeleteEvent")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteVrFile(HttpRequestMessage request) {
            HttpResponseMessage response = null;

            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null) { return response; }

            // if the request is not-filled out correctly redirect
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null) { return response; }

            // get the content type of the request
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A missing content type becomes an empty string, so the JSON comparison below never
            // dereferences null.
            string contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            // extract request parameters
            NameValueCollection postData = null;
            // Form data is tried first and JSON second. Any other content type leaves postData
            // null when it reaches GetValuesFromNvc.
            if (request.Content.IsFormData()) {
                postData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            } else if (contentMediaType == "application/json") {
                postData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string[] ids = WebApiHelper.GetValuesFromNvc(postData, "Id");
            int count = ids.Count();
            var parsedIds = new List<int>();
            // Values that are not integers are skipped. For example, the values 3, x and 7 give a
            // count of 3 but only the parsed ids 3 and 7.
            for (int i = 0; i < count; i++) {
                int id;
                if (int.TryParse(ids[i], out id)) {
                    parsedIds.Add(id);
                }
            }

            // This branch tests the raw value count, not the parsed ids. A request whose only Id
            // value is "x" therefore deletes nothing and still gets the OK response.
            if (count > 0) {
                // do the deletion
                using (var context = new ApplicationDbContext()) {
                    foreach (int id in parsedIds) {

                        // ToArray loads the matching rows before Remove is called, so the query is
                        // not being enumerated while the set changes. An id with no matching row
                        // removes nothing.
                        foreach (var file in context.LoggedEvents.Where(a => a.Id == id).ToArray()) {
                            if (file != null) {
                                context.LoggedEvents.Remove(file);
                            }
                        }
                    }
                    // A single SaveChanges commits every removal for the request together.
                    context.SaveChanges();
                }
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent("Logged Event deletion successful", Encoding.UTF8);
            } else {
                // This branch is reached only when the request supplied no Id values at all.
                response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }
            return response;
        }
    }
}
