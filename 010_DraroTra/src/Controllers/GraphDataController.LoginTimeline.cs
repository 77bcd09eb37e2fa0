/*
 * Returns sign-in activity from the usage log as JSON, either as per-day counts or, with
 * Detail=events, as a list of individual sign-ins that can also be downloaded as a file. After a
 * role check and parsing of column and filter options, it loads the SignIn events in the time
 * window from the database. It narrows them by user id or by the country code on the user's
 * profile. In the detail path the events become rows that are filtered and returned. Otherwise the
 * events are grouped by calendar day into one column per event name, per-name distinct-user
 * columns and per-device-type columns. Days with no events are filled with zeros, and the table is
 * sorted by date.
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
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Logic;


namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        // GET: GraphData/LoginTimeline
        [HttpGet]
        [Route("LoginTimeline/{dataType?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetLoginTimeline(HttpRequestMessage request, string dataType = null)
        {
            // Define user permissions per data access
            {
                // Only these two roles pass this check. When the helper returns a response, it is
                // sent back at once instead of any data.
                string[] allowedUserRoles_Any = { "Admin", "SubAdmin" };

                // Check general access (some also are checked within code)
                var redirect = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedUserRoles_Any);
                if (redirect != null) return redirect;
            }


            List<string> requestedColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);
            // A filter string that cannot be parsed ends the request with a bad-request response
            // carrying the parser's message. Filters are only applied later, in the detail path.
            if (!WebApiHelper.ParseColumnFiltersQueryValue(request, out var columnFilters, out string parseError))
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, parseError);
            }




            // Get any query options from the request




            if (request.Headers.Accept != null)
            {
                bool jsonRequestedInHeader = request.Headers.Accept
                    .Where(a => a.MediaType == "application/json").Any();
            }

            string userId, userName;
            userId = User.Identity.GetUserId();
            userName = User.Identity.GetUserName();

            bool isAdmin = User.IsInRole("Admin");
            // Query keys below are matched case-insensitively, and when a key appears more than
            // once, its first value is used.
            KeyValuePair<string, string>[] query = request
                .GetQueryNameValuePairs()
                .ToArray();
            string reqDays = query.Where(a => string.Compare(a.Key, "Days", true) == 0)
                .Select(a => a.Value).FirstOrDefault();
            string reqCountryCode = query.Where(a => string.Compare(a.Key, "Country", true) == 0)
                .Select(a => a.Value).FirstOrDefault();
            string reqUserId = query.Where(a => string.Compare(a.Key, "UserId", true) == 0)
                .Select(a => a.Value).FirstOrDefault();
            // An empty UserId value counts as no user filter, so the country or all-users branches
            // decide the query.
            if (string.IsNullOrEmpty(reqUserId)) reqUserId = null;
            // True only when Detail equals "events", ignoring case. Any other Detail value gives
            // the aggregated timeline.
            bool reqDetail_UserSignInEvents = string.Equals(
                query.Where(a => string.Compare(a.Key, "Detail", true) == 0)
                    .Select(a => a.Value).FirstOrDefault(), "events",
                StringComparison.OrdinalIgnoreCase);

            // A download type in the route is accepted only together with the detailed sign-in
            // log, never with the per-day counts.
            if (!string.IsNullOrEmpty(dataType) && !reqDetail_UserSignInEvents)
                return WebApiHelper.RedirectBadRequestInvalidInput(request, "Downloads are only available for the sign-in log (\"Detail=events\")");


            // Set defaults where needed
            if (string.IsNullOrEmpty(reqDays))
                reqDays = "30";



            // ------ build DataTable of requested column data

            var dataTable = new DataTable("LoginsPerDay");
            dataTable.Columns.Add("Date", typeof(DateTime));

            var datetimeNow = DateTime.Now;
            // Days must parse as an integer. The start is cut back to midnight: with Days=30, it
            // is midnight 30 days before today, so the window covers those whole days plus today
            // up to the current time.
            var datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(reqDays), 0, 0, 0)).Date;

            // Every query result is pulled into memory with ToArray or ToList before the context
            // is disposed at the end of this block.
            using (var context = new ApplicationDbContext())
            {
                // first let's get all events that occured over the time period.
                // Don't do this in a group/event handler in case there
                // might be an error in custom categories/events
                List<LoggedEvent> events = new List<LoggedEvent>();
                string[] names;
                if (!string.IsNullOrEmpty(reqUserId))
                {
                    // The query is deferred. Reading names and then events sends two separate
                    // database queries over the same filter.
                    var userEvents = context.LoggedEvents.Where(a =>
                        a.Category == "SignIn" &&
                            a.UserId.Equals(reqUserId) && datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                        .Select(a => new { i = a });
                    names = userEvents.Select(a => a.i.Name)
                        .Distinct()
                        .ToArray(); // enumerates
                    events = userEvents.Select(a => a.i)
                        .ToList();

                }
                else if (reqCountryCode != null)
                {
                    // The comparison is case-sensitive, so only the exact strings "All" and
                    // "Unspecified" take the special branches. Any other value is treated as a
                    // country code.
                    if (reqCountryCode.Equals("All"))
                    {
                        var allEvents = context.LoggedEvents.Where(a =>
                            a.Category == "SignIn" &&
                            datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                        .Select(a => new { i = a });
                        names = allEvents.Select(a => a.i.Name)
                             .Distinct()
                             .ToArray(); // enumerates 
                        events = allEvents.Select(a => a.i)
                            .ToList();
                    }
                    else if (reqCountryCode.Equals("Unspecified"))
                    {
                        // SelectMany works as an inner join with user profiles. Only events whose
                        // user has a profile with no country code are kept, and events without a
                        // matching profile are dropped.
                        var unspecifiedEvents = context.LoggedEvents.Where(a =>
                            a.Category == "SignIn" &&
                            datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                        .SelectMany(
                            a => context.UserProfiles.Where(j => j.Id.Equals(a.UserId) && j.CountryCode == null),
                            (a, j) => new { i = a }
                        );

                        names = unspecifiedEvents.Select(a => a.i.Name)
                             .Distinct()
                             .ToArray(); // enumerates 
                        events = unspecifiedEvents.Select(a => a.i).ToList();
                    }
                    else
                    {
                        // This is the same join as above, but it keeps only events whose user's
                        // profile CountryCode equals the requested code.
                        var countryEvents = context.LoggedEvents.Where(a =>
                            a.Category == "SignIn" &&
                            datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                        .SelectMany(
                            a => context.UserProfiles.Where(j => j.Id.Equals(a.UserId) && j.CountryCode.Equals(reqCountryCode)),
                            (a, j) => new { i = a }
                        );
                        names = countryEvents.Select(a => a.i.Name)
                             .Distinct()
                             .ToArray(); // enumerates                     
                        events = countryEvents.Select(a => a.i).ToList();
                    }
                }
                else
                {
                    // No UserId or Country given: all sign-in events in the window are used.
                    var allEvents = context.LoggedEvents.Where(a =>
                        a.Category == "SignIn" &&
                        datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                    .Select(a => new { i = a });
                    names = allEvents.Select(a => a.i.Name)
                         .Distinct()
                         .ToArray(); // enumerates 
                    events = allEvents.Select(a => a.i)
                        .ToList();
                }

                // Detailed sign-in log instead of aggregated data
                if (reqDetail_UserSignInEvents)
                {
                    // The detail table has one row per sign-in, with user and device type taken
                    // from each event's SuppliedData by ParseSignInData.
                    var loginsTable = new DataTable("Logins");
                    loginsTable.Columns.Add("DateTime", typeof(DateTime));
                    loginsTable.Columns.Add("User", typeof(string));
                    loginsTable.Columns.Add("LoginType", typeof(string));
                    loginsTable.Columns.Add("DeviceType", typeof(string));

                    // Rows are added newest first, and that order is kept in the output.
                    foreach (var signInEvent in events.OrderByDescending(a => a.DateTime))
                    {
                        ParseSignInData(signInEvent.SuppliedData, out var signInUser, out var signInDeviceType);
                        var row = loginsTable.Rows.Add();
                        row["DateTime"] = signInEvent.DateTime;
                        row["User"] = signInUser;
                        row["LoginType"] = signInEvent.Name;
                        row["DeviceType"] = signInDeviceType;
                    }

                    // Filters are checked against this table's columns first. Any reported error
                    // returns a bad request before rows are removed.
                    List<string> filterErrors = WebApiHelper.ValidateColumnFilters(loginsTable, columnFilters);
                    if (filterErrors.Count > 0)
                        return WebApiHelper.RedirectBadRequestInvalidInput(request, filterErrors);

                    WebApiHelper.RemoveRowsNotMatchingColumnFilters(loginsTable, columnFilters);

                    // Only the download path is cut down to the requested columns. The JSON
                    // response below keeps all four columns.
                    if (!string.IsNullOrEmpty(dataType))
                        return DownloadResponse(request, WebApiHelper.ReduceToRequestedColumns(loginsTable, requestedColumns), dataType, "Login");

                    string loginsJson = JsonHelper.SerializeDataTableAsJsonString(loginsTable,
                         false,
                         true,
                         false);

                    var loginsResponseMsg = new HttpResponseMessage(HttpStatusCode.OK);
                    loginsResponseMsg.Content = new StringContent(loginsJson, Encoding.UTF8, "application/json");

                    return loginsResponseMsg;
                }



                // Flatten and aggregate each event's data, since we can't do this in an evaluated SQL query (a lack of feature in EF/SQL)

                // First, set columns for each name of events (includes categories)
                foreach (string name in names)
                {
                    // Each distinct event name becomes an integer count column. The extra
                    // _DistinctUsers column is added only when no single user was requested, since
                    // for one user it would hold at most 1.
                    dataTable.Columns.Add(name, typeof(int));
                    if (string.IsNullOrEmpty(reqUserId))
                    {
                        dataTable.Columns.Add(name + "_DistinctUsers", typeof(int));
                    }
                }

                // Pre-compute and cache device data (i.e. mobile/desktop), as we need it twice (for columns and for row data)
                Dictionary<LoggedEvent, string> deviceTypeOf = new Dictionary<LoggedEvent, string>();
                foreach (var sce in events)
                {
                    ParseSignInData(sce.SuppliedData, out var _, out var deviceType);
                    deviceTypeOf[sce] = deviceType;
                }

                // Next, add columns for device breakdowns
                var deviceTypes = deviceTypeOf.Values.Distinct().OrderBy(a => a).ToArray();
                foreach (var deviceTypeName in deviceTypes)
                {
                    dataTable.Columns.Add("Device_" + deviceTypeName, typeof(int));
                }

                // Aggregate for each day by name of event/category
                foreach (var groupingByDay in events.ToArray()
                    .GroupBy(a => new { Date = a.DateTime.Date }))
                {
                    // Add row
                    var row = dataTable.Rows.Add();
                    row["Date"] = groupingByDay.Key.Date;

                    // Aggregate name/category events in this subgroup
                    foreach (var name in names)
                    {
                        var eventsForName = groupingByDay.Where(a => a.Name == name);
                        row[name] = eventsForName.Count();
                        if (string.IsNullOrEmpty(reqUserId))
                        {
                            // This counts unique UserId values among this day's events of this
                            // name. For example, three sign-ins by two users give a count of 3 and
                            // a DistinctUsers value of 2.
                            row[name + "_DistinctUsers"] = eventsForName
                                .Select(a => a.UserId)
                                .Distinct()
                                .Count();
                        }
                    }

                    // Aggregate for device breakdowns too
                    foreach (var deviceTypeName in deviceTypes)
                    {
                        // The device type comes from the cache filled above, so SuppliedData is
                        // not parsed again here.
                        row["Device_" + deviceTypeName] = groupingByDay
                            .Where(a => deviceTypeOf[a] == deviceTypeName)
                            .Count();
                    }
                }

                // Populate rows of all days even if there are no such rows
                for (int i = 0; i < int.Parse(reqDays); i++)
                {
                    var date = datetimeDaysAgo.AddDays(i);

                    // This works as an equality test because both the grouped keys and the dates
                    // made here are midnight values.
                    if (!dataTable.Rows.Cast<DataRow>().Where(a => (DateTime)a["Date"] == date).Any())
                    {
                        var row = dataTable.Rows.Add();
                        row["Date"] = date;
                        foreach (var name in names)
                        {
                            // Filled rows get zeros in every count column, so each series has a
                            // value for each date.
                            row[name] = 0;
                            if (string.IsNullOrEmpty(reqUserId))
                            {
                                row[name + "_DistinctUsers"] = 0;
                            }
                        }
                        foreach (var deviceTypeName in deviceTypes)
                        {
                            row["Device_" + deviceTypeName] = 0;
                        }
                    }
                }

                // Sorting
                DataView view = dataTable.DefaultView;
                view.Sort = "Date asc";
                // Gap rows were appended after the event rows, so ToTable builds a new table in
                // ascending date order for the chart.
                dataTable = view.ToTable();
            }


            // Get chart JSON
            string json = JsonHelper.SerializeDataTableAsJsonString(dataTable,
                 false,
                 true,
                 true);

            // === prepare response
            var responseMsg = new HttpResponseMessage(HttpStatusCode.OK);
            // The aggregated table is returned as UTF-8 JSON. In this path, requestedColumns and
            // the column filters are not applied.
            responseMsg.Content = new StringContent(json, Encoding.UTF8, "application/json");

            return responseMsg;
        }
    }
}
