/*
 * Three admin-only GET endpoints build DataTables from logged events and return them as JSON or,
 * on two of them, as a file download. SessionUsage groups multi-user session events by session
 * name over a Days window and sums runtime, attendees, comments, section switches and clicks.
 * SessionTimeline turns each session's Start/Stop pairs from the last seven days into
 * epoch-millisecond intervals. UserLicensingList joins license checkout events to user profiles
 * and to the earliest matching checkin. The two list endpoints share one flow: role check, parse
 * column filters, build the empty table, validate the filters against its columns, fill it inside
 * an ApplicationDbContext, drop non-matching rows, then either a download via DownloadResponse
 * when dataType is given or JSON via JsonHelper.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.LicenseFile;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// Returns one row per session name that has at least one event in the window. The optional
        /// dataType route segment switches the output from JSON to a download.
        /// </summary>
        [HttpGet]
        [Route("SessionUsage/{dataType?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetSessionUsage(HttpRequestMessage request, string dataType = null)
        {
            HttpResponseMessage response = null;

            // Check the user security group information (i.e. should be an Admin)
            string[] applicableRoles = { "Admin", "SubAdmin" };
            // A non-null response means the user holds neither role, and it is returned unchanged,
            // so no query or parsing below runs for such users.
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, applicableRoles);
            if (response != null)
                return response;

            // Parse column filter values
            List<string> visibleSubmissionColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);

            Dictionary<string, List<string>> columnFilters;
            string errorMessageForInvalidBrokenColumnFilter;
            // A filter string that cannot be parsed at all is rejected here. Filters that parse
            // but name unknown columns are only caught later, once the result table's columns
            // exist.
            if (!WebApiHelper.ParseColumnFiltersQueryValue(request, out columnFilters, out errorMessageForInvalidBrokenColumnFilter))
                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMessageForInvalidBrokenColumnFilter);

            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            bool userIsAdmin = User.IsInRole("Admin");

            // The Days key is matched case-insensitively and the first match wins. A missing or
            // empty value falls back to 30.
            string whichSessionString = (from a in request.GetQueryNameValuePairs() where string.Compare(a.Key, "Days", ignoreCase: true) == 0 select a.Value).FirstOrDefault();
            if(string.IsNullOrEmpty(whichSessionString))
                whichSessionString = "30";

            // These column names are the vocabulary that column filters and requested columns are
            // checked against, so renaming one changes which filter keys are accepted.
            DataTable results = new DataTable("Sessions");
            results.Columns.Add("SessionName", typeof(string));
            results.Columns.Add("LastStartTime", typeof(DateTime));
            results.Columns.Add("LastEndTime", typeof(DateTime));
            results.Columns.Add("Runtime", typeof(TimeSpan));
            results.Columns.Add("Attendees", typeof(int));
            results.Columns.Add("Comments", typeof(int));
            results.Columns.Add("Sections", typeof(int));
            results.Columns.Add("Clicks", typeof(int));

            List<string> columnFilterValidationErrors = WebApiHelper.ValidateColumnFilters(results, columnFilters);
            if (columnFilterValidationErrors.Count > 0)
                return WebApiHelper.RedirectBadRequestInvalidInput(request, columnFilterValidationErrors);

            DateTime nowDateTime = DateTime.Now.ToUniversalTime();
            // The window starts at UTC midnight N days back. For example, at 14:30 UTC with
            // Days=30 it starts at 00:00 thirty days earlier, covering thirty full days plus today
            // so far. A non-numeric Days makes int.Parse throw.
            var datetimeDaysAgo = (nowDateTime.Subtract(new TimeSpan(int.Parse(whichSessionString), 0, 0, 0))).Date;

            using (var db = new ApplicationDbContext())
            {
                // Only events inside the window are grouped, so a session whose Start is older
                // than the window contributes later events without that Start.
                var sessions =
                    from SessionEvents in db.MultiUserSessionEventLogs
                    where datetimeDaysAgo <= SessionEvents.DateTime
                    orderby SessionEvents.DateTime
                    group SessionEvents by SessionEvents.SessionName;

                if (sessions.Count() > 0)
                {
                    foreach (var session in sessions)
                    {
                        DataRow newRow = results.Rows.Add();
                        newRow["SessionName"] = session.Key;

                        TimeSpan runtime = new TimeSpan();
                        DateTime? lastStartTime = null;
                        DateTime? lastEndTime = null;
                        int comments = 0;
                        int sections = 0;
                        int clicks = 0;
                        List<string> uniqueAttendees = new List<string>();
                        // Events are put in time order again within each group, so the Start/Stop
                        // pairing below sees them chronologically.
                        foreach (var eventELog in session.OrderBy(e => e.DateTime))
                        {
                            // A Start begins a run and clears the previous end time. Connections,
                            // comments, section switches and clicks are only counted once some
                            // Start has been seen in this session.
                            if (eventELog.Category == "StartStop" && eventELog.Name == "Start")
                            {
                                lastStartTime = eventELog.DateTime;
                                lastEndTime = null; // clear last end time, if there was one - since we would have already accounted for it
                            }
                            else if (lastStartTime != null && eventELog.Category == "UserConnection" && eventELog.Name == "Connection")
                            {
                                // Append to our track of attendees
                                string machineId;
                                // The attendee key is the MachineId inside SuppliedData.
                                // Connections without it are not counted, and repeats are kept
                                // here and collapsed later.
                                UsageLogHelper.ParseSuppliedData(eventELog.SuppliedData).TryGetValue("MachineId", out machineId);
                                if (machineId != null)
                                    uniqueAttendees.Add(machineId);
                            }
                            else if (eventELog.Category == "StartStop" && eventELog.Name == "Stop")
                            {
                                // Runtime accumulates per Stop. For example, Start 10:00 and Stop
                                // 10:45 add 45 minutes, and a later Start 11:00 with Stop 11:30
                                // brings the total to 75 minutes.
                                lastEndTime = eventELog.DateTime;
                                if (lastStartTime != null)
                                    runtime += lastEndTime.Value - lastStartTime.Value;
                            }
                            else if (lastStartTime != null && eventELog.Category == "Comment" && eventELog.Name == "Received")
                            {
                                comments++;
                            }
                            else if (lastStartTime != null && eventELog.Category == "Section" && eventELog.Name == "SwitchTo")
                            {
                                sections++;
                            }
                            else if (lastStartTime != null && eventELog.Category == "ImageClick" && eventELog.Name == "Received")
                            {
                                clicks++;
                            }
                        }
                        newRow["Runtime"] = runtime;
                        // Distinct counts each machine once, so three connections from two
                        // machines give 2 attendees.
                        newRow["Attendees"] = uniqueAttendees.Distinct().Count();
                        newRow["Comments"] = comments;
                        newRow["Sections"] = sections;
                        newRow["Clicks"] = clicks;
                        // The date columns stay DBNull when there was no Start or no Stop after
                        // the last Start, because a Start clears lastEndTime.
                        if (lastStartTime != null)
                            newRow["LastStartTime"] = lastStartTime.Value;
                        if (lastEndTime != null)
                            newRow["LastEndTime"] = lastEndTime.Value;
                    }
                }
            }

            // Filters run after all rows are computed, so they compare against the aggregated
            // values rather than raw events.
            WebApiHelper.RemoveRowsNotMatchingColumnFilters(results, columnFilters);

            if (string.IsNullOrEmpty(dataType) == false)
            {
                // Need to first convert the runtime so it is already in seconds rounded (not timespan, which js format to hh:mm:ss and ples has milliseconds, which support says does not match what Excel exports
                foreach (DataRow row in results.Rows)
                {
                    object runtimeObject = row["Runtime"];
                    if(runtimeObject is TimeSpan)
                    {
                        var runtimespan = (TimeSpan)runtimeObject;
                        // Truncates rather than rounds. For example, 1:02:03.789 becomes 1:02:03.
                        // Only the download path does this, and the JSON path keeps full
                        // precision.
                        row["Runtime"] = TimeSpan.FromSeconds(Math.Floor(runtimespan.TotalSeconds));
                    }
                }

                results.DefaultView.Sort = "LastStartTime DESC";

                // ToTable produces a copy sorted newest start first, which is then cut to the
                // requested columns before the download is built. The JSON path below stays
                // unsorted and keeps all columns.
                return DownloadResponse(request, WebApiHelper.ReduceToRequestedColumns(results.DefaultView.ToTable(), visibleSubmissionColumns), dataType, "Session");
            }

            // Generate JSON response
            string jsonString = JsonHelper.SerializeDataTableAsJsonString(results, false, true, false, true);

            // Add status code and content
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // Return the response message
            return response;
        }

        /// <summary>
        /// Timeline data for the last seven days. It takes no Days, column filters or download
        /// option, and always returns JSON.
        /// </summary>
        [HttpGet]
        [Route("SessionTimeline")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetSessionTimeline(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check the user security group information (i.e. should be an Admin)
            string[] applicableRoles = { "Admin", "SubAdmin" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, applicableRoles);
            if (response != null)
                return response;

            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            bool userIsAdmin = User.IsInRole("Admin");

            // Each row holds a session label plus a nested table of intervals in times, which is
            // serialised inside the row.
            DataTable results = new DataTable("Sessions");
            results.Columns.Add("label", typeof(string));
            results.Columns.Add("times", typeof(DataTable));

            DateTime nowDateTime = DateTime.Now.ToUniversalTime();
            // The seven-day window starts at UTC midnight, computed the same way as in
            // GetSessionUsage.
            var datetimeDaysAgo = (nowDateTime.Subtract(new TimeSpan(7, 0, 0, 0))).Date;

            using (var db = new ApplicationDbContext())
            {
                var sessions =
                    from SessionEvents in db.MultiUserSessionEventLogs
                    where datetimeDaysAgo <= SessionEvents.DateTime
                    orderby SessionEvents.DateTime
                    group SessionEvents by SessionEvents.SessionName;

                if (sessions.Count() > 0)
                {
                    foreach (var session in sessions)
                    {
                        DataRow newRow = results.Rows.Add();
                        newRow["label"] = session.Key;

                        // One interval table per session, with one row for each completed Start to
                        // Stop pair.
                        DataTable newRows = new DataTable("Instance");
                        newRows.Columns.Add("starting_time", typeof(long));
                        newRows.Columns.Add("ending_time", typeof(long));

                        DateTime? lastStartTime = null;
                        DateTime? lastEndTime = null;
                        var pedetterPattern = session.Count();
                        foreach (var eventELog in session.OrderBy(e => e.DateTime))
                        {
                            // A Start with no later Stop leaves no interval. A Stop without a
                            // preceding Start is ignored because of the lastStartTime check.
                            if (eventELog.Category == "StartStop" && eventELog.Name == "Start")
                            {
                                lastStartTime = eventELog.DateTime;
                                lastEndTime = null; //explicitly included in case we are supporting multiple starts per session in the future
                            }
                            else if (lastStartTime != null && eventELog.Category == "StartStop" && eventELog.Name == "Stop")
                            {
                                lastEndTime = eventELog.DateTime;
                                DataRow newRowForTiming = newRows.Rows.Add();
                                // The times are milliseconds since 1970-01-01 measured from the
                                // stored DateTime values. For example, 1970-01-01 00:00:01 gives
                                // 1000.
                                newRowForTiming["starting_time"] = (lastStartTime.Value).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
                                newRowForTiming["ending_time"] = (lastEndTime.Value).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
                                // times is only assigned once a pair completes, so a session with
                                // no completed pair keeps DBNull there and still appears with its
                                // label.
                                newRow["times"] = newRows;
                                // Clearing both values means the next interval needs a new Start,
                                // so a repeated Stop adds nothing.
                                lastStartTime = null;
                                lastEndTime = null;
                            }
                        }
                    }
                }
            }

            // Generate JSON response
            string jsonString = JsonHelper.SerializeDataTableAsJsonString(results, false, true, true, true);

            // Add status code and content
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // Return the response message
            return response;
        }

        /// <summary>
        /// Returns one row per license feature checkout in the window whose user profile is found
        /// and passes the Country and UserId filters.
        /// </summary>
        [HttpGet]
        [Route("UserLicensingList/{dataType?}")]
        public HttpResponseMessage GetUserLicensingList(HttpRequestMessage request, string dataType = null)
        {
            HttpResponseMessage response = null;

            // Check the user security group information (i.e. should be an Admin)
            string[] applicableRoles = { "Admin", "SubAdmin" };
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, applicableRoles);
            if (response != null)
                return response;

            // Parse column filter values
            List<string> visibleSubmissionColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);

            Dictionary<string, List<string>> columnFilters;
            string errorMessageForInvalidBrokenColumnFilter;
            if (!WebApiHelper.ParseColumnFiltersQueryValue(request, out columnFilters, out errorMessageForInvalidBrokenColumnFilter))
                return WebApiHelper.RedirectBadRequestInvalidInput(request, errorMessageForInvalidBrokenColumnFilter);

            string userId = User.Identity.GetUserId();
            string userName = User.Identity.GetUserName();
            bool userIsAdmin = User.IsInRole("Admin");

            // Feature id and name pairs come from Global.FlexLicManager.CmlLicenseFeatures. They
            // are stored name first and id second, so the lookup below matches on Value to turn a
            // checked-out id into a display name.
            var allCmlFeatures = from feature in Global.FlexLicManager.CmlLicenseFeatures
                                 select Tuple.Create(feature.Id, feature.Name);

            //Kind of a hack - instead of just returning the id, return the id and the name
            List<KeyValuePair<string, string>> comboBoxSelections = new List<KeyValuePair<string, string>>();
            foreach (var feature in allCmlFeatures)
                comboBoxSelections.Add(new KeyValuePair<string, string>(feature.Item2, feature.Item1)); //feature name, feature id

            // Date range setting
            string whichDaysString = (from a in request.GetQueryNameValuePairs() where string.Compare(a.Key, "Days", ignoreCase: true) == 0 select a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(whichDaysString))
                whichDaysString = "30";

            // Filter setting - which country
            string whichCountryString = (from a in request.GetQueryNameValuePairs() where string.Compare(a.Key, "Country", ignoreCase: true) == 0 select a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(whichCountryString))
                whichCountryString = "All";  //special string that filtering code matches against

            // Filter setting - which user
            string whichUserIdString = (from a in request.GetQueryNameValuePairs() where string.Compare(a.Key, "UserId", ignoreCase: true) == 0 select a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(whichUserIdString))
                whichUserIdString = null;  //special nul filter

            // These columns define which column filters and requested columns are valid for this
            // endpoint.
            DataTable results = new DataTable("UserLicenseCheckout");
            results.Columns.Add("Date", typeof(DateTime));
            results.Columns.Add("EmailAddress", typeof(string));
            results.Columns.Add("ContactName", typeof(string));
            results.Columns.Add("Feature", typeof(string));
            results.Columns.Add("CheckinDate", typeof(DateTime));

            List<string> columnFilterValidationErrors = WebApiHelper.ValidateColumnFilters(results, columnFilters);
            if (columnFilterValidationErrors.Count > 0)
                return WebApiHelper.RedirectBadRequestInvalidInput(request, columnFilterValidationErrors);

            var datetimeNow = DateTime.Now;
            // Unlike the session endpoints, this window uses local time and also has an upper
            // bound of now. For example, at 09:00 local with Days=30 it covers from local midnight
            // thirty days back up to 09:00 today. A non-numeric Days throws.
            var datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(whichDaysString), 0, 0, 0)).Date;
            using (var db = new ApplicationDbContext())
            {
                // Only the SuppliedData and time of each checkout are fetched, and parsing happens
                // in memory below.
                var eventsToCheck =
                    from UserLicenseEvents in db.LoggedEvents
                    where UserLicenseEvents.Category == "LicenseFile"
                        && UserLicenseEvents.Name == "FeatureCheckout"
                        && datetimeDaysAgo <= UserLicenseEvents.DateTime
                        && UserLicenseEvents.DateTime <= datetimeNow
                    select new { UserLicenseEvents.SuppliedData, UserLicenseEvents.DateTime };

                var eventsToCheckByDateTime =
                    from eventToCheck in eventsToCheck
                    select new { Data = eventToCheck.SuppliedData, Datetime = eventToCheck.DateTime };

                // Profiles are keyed by user id and used both to fill contact columns and to drop
                // checkouts whose user id has no profile.
                var allUserProfiles = GetUserProfilesById(db);
                // Checkout ids are matched ignoring case, so checkin and checkout ids that differ
                // only in case still pair up.
                var checkinTimesByLicenseCheckoutId = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

                // Checkins are bounded only by the window start. A checkin logged before that
                // start is never found, which leaves CheckinDate empty for its checkout.
                var checkinEvents =
                    from userLicenseEvents in db.LoggedEvents
                    where userLicenseEvents.Category == "LicenseFile"
                        && userLicenseEvents.Name == "FeatureCheckin"
                        && datetimeDaysAgo <= userLicenseEvents.DateTime
                    select new { SuppliedData = userLicenseEvents.SuppliedData, DateTime = userLicenseEvents.DateTime };

                // ToList brings the checkins into memory before ParseFeatureCheckoutData runs on
                // each one. Checkins that fail to parse or lack a checkout id are skipped.
                foreach (var checkin in checkinEvents.ToList())
                {
                    if (ParseFeatureCheckoutData(checkin.SuppliedData, out _, out string licenseCheckoutIdString, out _))
                    {
                        if (!string.IsNullOrEmpty(licenseCheckoutIdString))
                        {
                            // The earliest checkin per checkout id wins. For example, checkins at
                            // 10:05 and 09:50 for the same id keep 09:50, whatever order they
                            // arrive in.
                            if (!checkinTimesByLicenseCheckoutId.TryGetValue(licenseCheckoutIdString, out DateTime existingCheckinDateTime) || checkin.DateTime < existingCheckinDateTime)
                                checkinTimesByLicenseCheckoutId[licenseCheckoutIdString] = checkin.DateTime;
                        }
                    }
                }

                foreach (var eventToCheck in eventsToCheckByDateTime)
                {
                    string featureCheckedOut;
                    string licenseCheckoutId;
                    string checkoutUserId = null;
                    // Checkouts whose data fails to parse produce no row.
                    if (ParseFeatureCheckoutData(eventToCheck.Data, out featureCheckedOut, out licenseCheckoutId, out checkoutUserId))
                    {
                        // This is a linear search over all features. An unknown id gives null, and
                        // the raw id is then shown instead.
                        var featureName = (from allCmlFeature in comboBoxSelections where allCmlFeature.Value.Equals(featureCheckedOut) select allCmlFeature.Key).FirstOrDefault();

                        if (!string.IsNullOrEmpty(featureCheckedOut) && !string.IsNullOrEmpty(checkoutUserId) && allUserProfiles.TryGetValue(checkoutUserId, out UserProfile userProfile))
                        {
                            // Filtering happens before a row is added, so excluded users never
                            // reach the column filters.
                            if (!UserPassesUserLicensingFilters(checkoutUserId, userProfile, whichUserIdString, whichCountryString))
                                continue;

                            DataRow newRow = results.Rows.Add();
                            newRow["EmailAddress"] = userProfile.EmailAddress;
                            newRow["ContactName"] = userProfile.ContactName;
                            newRow["Feature"] = featureName ?? featureCheckedOut;
                            newRow["Date"] = eventToCheck.Datetime;
                            // CheckinDate is only set when the checkout carries an id with a
                            // recorded checkin. Otherwise it stays DBNull.
                            if (!string.IsNullOrEmpty(licenseCheckoutId) && checkinTimesByLicenseCheckoutId.TryGetValue(licenseCheckoutId, out DateTime checkinTime))
                                newRow["CheckinDate"] = checkinTime;
                        }
                    }
                }

                DataView dv = results.DefaultView;
                dv.Sort = "Date asc";  //  If not null, a value that is not empty, "Column1 DESC, Column2 ASC" etc.  see https://msdn.microsoft.com/en-us/library/system.data.dataviewsort(v=vs.110).aspx
                // results is replaced by a sorted copy, so the column filtering, the download and
                // the JSON below all see rows oldest first.
                results = dv.ToTable(); 
            }

            // Column filters apply to the finished rows, including the joined contact and checkin
            // values.
            WebApiHelper.RemoveRowsNotMatchingColumnFilters(results, columnFilters);

            // The download receives the sorted table cut to the requested columns, while the JSON
            // path below keeps every column.
            if (string.IsNullOrEmpty(dataType) == false)
                return DownloadResponse(request, WebApiHelper.ReduceToRequestedColumns(results, visibleSubmissionColumns), dataType, "UserLicense");

            // Generate JSON response
            string jsonString = JsonHelper.SerializeDataTableAsJsonString(results, false, true, true, true);

            // Add status code and content
            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // Return the response message
            return response;
        }
    }
}
