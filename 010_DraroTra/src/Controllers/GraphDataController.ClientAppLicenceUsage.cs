/*
 * Builds per-day licence usage reports from logged "LicenseFile" events for admin users, plus
 * shared helpers that turn nested dictionary data into DataTables, load user profiles, apply user
 * or country filters and parse the key/value text stored with usage events. Each endpoint checks
 * the caller's role and then reads a window of days from the query string. It loads the events in
 * that window and parses each one's supplied data into an intermediate table of date and machine
 * rows. It then pivots those rows into one row per date with a dynamic set of count columns, adds
 * zero rows for dates without events, sorts by date and returns the table as JSON.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Linq;
using System.Web.Http;
using System.Web;
using Microsoft.AspNet.Identity;
using System.Web.Http.Cors;
using System.Data;
using DraroTra.EFContext.Application;
using System.Collections.Generic;
using System.Text;
using DraroTra.EFModels;
using DraroTra.EFModels.UsageLogging;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// The helper's result is used when it is non-null; a null result falls through to a
        /// bad-request redirect that names the accepted formats.
        /// </summary>
        static HttpResponseMessage DownloadResponse(HttpRequestMessage request, DataTable dt, string dataType, string xmlRowElement)
        {
            return WebApiHelper.DataTableToDownloadResponse(dt, dataType, xmlRowElement) ??
                WebApiHelper.RedirectBadRequestInvalidInput(request, string.Format("Unknown download format \"{0}\", expected xlsx, csv, xml or json", dataType));
        }

        /// <summary>
        /// Flattens a two-level tree: each entry of data["children"] is a format, and that format's
        /// own "children" entries are versions. For example, format A with versions 1 and 2 yields
        /// rows (A,1,size of 1) and (A,2,size of 2), while format B with no versions yields
        /// (B,null,size of B).
        /// </summary>
        static DataTable CadFormatDataToTable(Dictionary<string, object> data)
        {
            DataTable dt = new DataTable("FileFormats");
            dt.Columns.Add("Format", typeof(string));
            dt.Columns.Add("Version", typeof(string));
            dt.Columns.Add("Count", typeof(int));
            foreach(var format in (List<Dictionary<string,object>>)data["children"])
            {
                object versions;
                // An empty version list is treated like a missing one, so the format still gets a
                // single row carrying its own size.
                if (format.TryGetValue("children", out versions) && ((List<Dictionary<string, object>>)versions).Count > 0)
                {
                    foreach(var version in (List<Dictionary<string, object>>)versions)
                        dt.Rows.Add(new object[] { format["name"], version["name"], version["size"] });
                }
                else
                    dt.Rows.Add(new object[] { format["name"], null, format["size"] });
            }
            return dt;
        }

        /// <summary>
        /// Copies each item's "name" and "value" into one row, keeping the list order.
        /// </summary>
        static DataTable FileSizeDataToTable(List<Dictionary<string, object>> data)
        {
            DataTable dt = new DataTable("FileSizeBands");
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("value", typeof(int));
            foreach (var item in data)
                dt.Rows.Add(new object[] { item["name"], item["value"] });
            return dt;
        }

        /// <summary>
        /// The anonymous projection limits the query to four columns. ToList runs that query so the
        /// UserProfile objects are built in memory. Keys compare case-insensitively, so two Ids
        /// that differ only in case make ToDictionary throw ArgumentException.
        /// </summary>
        private static Dictionary<string, UserProfile> GetUserProfilesById(ApplicationDbContext context)
        {
            var users = context.UserProfiles
                    .Select(a => new { a.Id, a.EmailAddress, a.ContactName, a.CountryCode })
                    .ToList()
                    .Select(a => new UserProfile { Id = a.Id, EmailAddress = a.EmailAddress, ContactName = a.ContactName, CountryCode = a.CountryCode })
                    .ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
            return users;
        }

        /// <summary>
        /// A non-empty user filter takes precedence and ignores the country entirely. Otherwise
        /// countryFilter must be non-null. "All" and "Unspecified" match case-sensitively, while
        /// any other code matches case-insensitively, so "gb" selects a profile with "GB".
        /// "Unspecified" selects only a null CountryCode, not an empty one.
        /// </summary>
        private static bool UserPassesUserLicensingFilters(string checkoutUserId, UserProfile profile, string userFilter, string countryFilter)
        {
            if (!string.IsNullOrEmpty(userFilter))
                // Filter by user (defensive, potentially client side code could send this)
                return string.Equals(checkoutUserId, userFilter, StringComparison.OrdinalIgnoreCase);
            // no user supplied, either all counts or by country
            if (countryFilter.Equals("All"))
                return true;
            if(countryFilter.Equals("Unspecified"))
                return profile.CountryCode == null;
            return string.Equals(profile.CountryCode, countryFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing "user" key leaves user null, because TryGetValue writes the default. A missing
        /// or empty DeviceType becomes "Unknown", so callers never see a null device type.
        /// </summary>
        private static void ParseSignInData(string suppliedData, out string user, out string deviceType)
        {
            var extractedData = UsageLogHelper.ParseSuppliedData(suppliedData);
            extractedData.TryGetValue("user", out user);
            extractedData.TryGetValue("DeviceType", out deviceType);

            if(string.IsNullOrEmpty(deviceType))
                deviceType = "Unknown";
        }

        /// <summary>
        /// Returns false only when the text does not split into exactly two sections. When it
        /// returns true, any of the out values can still be null if its key is absent from the
        /// section.
        /// </summary>
        private static bool ParseFeatureCheckoutData(string suppliedData, out string feature, out string checkoutId, out string userId)
        {
            feature = null;
            checkoutId = null;
            userId = null;

            // Null becomes empty text and yields zero sections. "A(B)" yields ["A","B"], but "A
            // (B) " yields three sections because the trailing space is not empty, so it is
            // rejected.
            var sections = (suppliedData ?? "").Split(new[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            if(sections.Length != 2)
                return false;

            var featureInfo = UsageLogHelper.ParseSuppliedData(sections[0]);
            featureInfo.TryGetValue("Checked out feature", out feature);
            var checkoutInfo = UsageLogHelper.ParseSuppliedData(sections[1]);
            checkoutInfo.TryGetValue("checkoutId", out checkoutId);
            checkoutInfo.TryGetValue("UserId", out userId);
            return true;
        }

        /// <summary>
        /// Reports per-date counts. "Device" counts "Sent" events, "Device_DistinctMachines" counts
        /// the unique machines among them, and one int column per feature id counts "SentFeature"
        /// events.
        /// </summary>
        [HttpGet]
        [Route("ClientAppFeatureLicenceUsage")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ClientAppFeatureLicenceUsage(HttpRequestMessage request)
        {
            HttpResponseMessage res = null;
            // A non-null result means the caller has neither role, so the redirect is returned
            // before any database work.
            res = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin");
            if (res != null)
                return res;

            string acceptHeader = null;
            if (request.Headers.Accept != null)
                acceptHeader = request.Headers.Accept.Where(a => a.MediaType == "application/json")?.FirstOrDefault()?.MediaType;

            var user = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            // The "Days" key is matched case-insensitively and the first match wins. A missing or
            // empty value falls back to 30.
            var daysParam = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "Days", true) == 0)?.Select(a => a.Value)?.FirstOrDefault();
            if (string.IsNullOrEmpty(daysParam))
                daysParam = "30";

            // These trial ids never get a column. The supplementary names supply display names for
            // feature ids that the licence manager does not list.
            string[] nonFeatureIds = new[] { "3MonthTrial", "PendingEmailConfTrial" };
            var supplementaryFeatureNames = new Dictionary<string, string> { { "ProductionBuildExp", "Production Build Experience" }, { "ProductionLayoutExp", "Production Layout Experience" } };

            var dt = new DataTable("LicenseSent");
            dt.Columns.Add("Date", typeof(DateTime));
            dt.Columns.Add("Device", typeof(int));
            dt.Columns.Add("Device_DistinctMachines", typeof(int));

            DateTime datetimeNow = DateTime.Now;

            // The window starts at midnight: at 15:00 on day D with Days=30, it starts at D-30
            // 00:00 and ends at the current instant.
            DateTime datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(daysParam), 0, 0, 0)).Date;

            string jsonResult;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The query is deferred, so it runs when the foreach enumerates it. Filtering and
                // projection happen in the database, and both bounds are inclusive.
                var data = context.LoggedEvents.Where(a => a.Category == "LicenseFile" && (a.Name == "Sent" || a.Name == "SentFeature") && datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                         .Select(a => new { a.Name, Data = a.SuppliedData, Datetime = a.DateTime });
                
                var dataTable = new DataTable();
                dataTable.Columns.Add("Date", typeof(DateTime));
                dataTable.Columns.Add("MachineId", typeof(string));
                dataTable.Columns.Add("Feature", typeof(string));
                // Events without a Machine value are dropped. A "Sent" event is always counted as
                // "Device", whatever its Feature says, and a "SentFeature" event without a Feature
                // is skipped. Storing only the Date part makes later grouping work by calendar
                // day.
                foreach(var item in data)
                {
                    var dataNameValues = UsageLogHelper.ParseSuppliedData(item.Data);
                    string mid;
                    dataNameValues.TryGetValue("Machine", out mid);
                    string feature;
                    dataNameValues.TryGetValue("Feature", out feature);
                    if (mid != null)
                    {
                        if(item.Name == "Sent")
                            feature = "Device";
                        else if (string.IsNullOrEmpty(feature))
                            continue;
                        var toAdd = dataTable.Rows.Add();
                        toAdd["MachineId"] = mid;
                        toAdd["Feature"] = feature;
                        toAdd["Date"] = item.Datetime.Date;
                    }
                }

                // Every row has a non-empty feature by construction, so this is the set of real
                // feature ids seen in the window.
                var distinctFeaturesInUsage = dataTable.Rows.Cast<DataRow>().Select(a => a["Feature"] as string).Where(a => a != "Device" && !nonFeatureIds.Contains(a)).Distinct().ToArray();

                // get static feature names from the feature manager
                List<KeyValuePair<string, string>> nonDeviceFeatureNamesInUsage = new List<KeyValuePair<string, string>>();
                // Features known to the licence manager come first, in its order and with its
                // display names. Ids seen only in the logs follow in order of first appearance.
                foreach(var licenseFeature in Global.FlexLicManager.CmlLicenseFeatures)
                {
                    if (nonFeatureIds.Contains(licenseFeature.Id))
                        continue;
                    if(distinctFeaturesInUsage.Contains(licenseFeature.Id))
                        nonDeviceFeatureNamesInUsage.Add(new KeyValuePair<string, string>(licenseFeature.Id, licenseFeature.Name));
                }
                // if something in the usage logs is not in the "active" feature list, add it anyway
                foreach (var feature in distinctFeaturesInUsage)
                    if (!nonDeviceFeatureNamesInUsage.Any(a => a.Key == feature))
                    {
                        string name;
                        if (!supplementaryFeatureNames.TryGetValue(feature, out name))
                            name = feature;
                        nonDeviceFeatureNamesInUsage.Add(new KeyValuePair<string, string>(feature, name));
                    }

                // A column name comes from the display name with spaces removed, "(" turned into
                // "_" and ")" dropped, so "Production Build Experience" becomes
                // "ProductionBuildExperience". If that name is already taken, the raw id is used
                // instead.
                var featureNamesToColumns = new Dictionary<string, string>();
                foreach (var name in nonDeviceFeatureNamesInUsage)
                {
                    var featureColName = name.Value.Replace(" ", "").Replace("(", "_").Replace(")", "");
                    if (dt.Columns.Contains(featureColName))
                        featureColName = name.Key;
                    featureNamesToColumns.Add(name.Key, featureColName);
                    dt.Columns.Add(featureColName, typeof(int));
                }

                // Produces one output row per distinct date. If machine M sent twice and N once on
                // a date, Device is 3 and Device_DistinctMachines is 2. Feature columns count
                // every event, not distinct machines.
                foreach (var g in dataTable.Rows.Cast<DataRow>().GroupBy(a => a["Date"]))
                {
                    var toAdd = dt.Rows.Add();
                    toAdd["Date"] = g.Key;
                    var devices = g.Where(a => a["Feature"] as string == "Device");
                    toAdd["Device"] = devices.Count();
                    toAdd["Device_DistinctMachines"] = devices.Select(a => a["MachineId"] as string).Distinct().Count();

                    foreach (var name in featureNamesToColumns)
                        toAdd[name.Value] = g.Count(a => a["Feature"] as string == name.Key);
                }
                // Adds zero rows for dates datetimeDaysAgo through datetimeDaysAgo+Days-1 that
                // have no events. The exact equality works because stored dates are already at
                // midnight.
                for (int i = 0; i < int.Parse(daysParam); i++)
                {
                    var date = datetimeDaysAgo.AddDays(i);
                    if (!dt.Rows.Cast<DataRow>().Where(a => (DateTime)a["Date"] == date).Any())
                    {
                        var toAdd = dt.Rows.Add();
                        toAdd["Date"] = date;
                        toAdd["Device"] = 0;
                        toAdd["Device_DistinctMachines"] = 0;
                        foreach (var name in featureNamesToColumns)
                            toAdd[name.Value] = 0;
                    }
                }
                // Gap rows are appended after the data rows, so sorting by date is needed to keep
                // the dates in order. ToTable copies the rows into a new table in view order.
                var dv = dt.DefaultView;
                dv.Sort = "Date asc";
                dt = dv.ToTable();
            }
            // The context is disposed by now; everything serialized is already in memory.
            jsonResult = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, true, true);

            res = new HttpResponseMessage(HttpStatusCode.OK);
            res.Content = new StringContent(jsonResult, Encoding.UTF8, "application/json");
            return res;
        }

        /// <summary>
        /// Reports per-date "Sent" counts split by machine type. Each type gets a TYPE column
        /// counting sends and a TYPE_DistinctMachines column counting unique machines.
        /// </summary>
        [HttpGet]
        [Route("ClientAppTypeLicenseUsage")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ClientAppTypeLicenseUsage(HttpRequestMessage request)
        {
            HttpResponseMessage res = null;
            res = WebApiHelper.RedirectUnlessInAnyListedRole(User, "Admin", "SubAdmin");
            if (res != null)
                return res;

            string acceptHeader = null;
            if (request.Headers.Accept != null)
                acceptHeader = request.Headers.Accept.Where(a => a.MediaType == "application/json")?.FirstOrDefault()?.MediaType;

            var user = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            var dt = new DataTable("DeviceLicenseSentPerDay");
            dt.Columns.Add("Date", typeof(DateTime));

            var daysParam = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "Days", true) == 0)?.Select(a => a.Value)?.FirstOrDefault();
            if (string.IsNullOrEmpty(daysParam))
                daysParam = "30";

            DateTime datetimeNow = DateTime.Now;
            
            // This is the same midnight-aligned window as the feature report: Days=30 starts at
            // midnight thirty days ago.
            DateTime datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(daysParam), 0, 0, 0)).Date;

            string jsonResult;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var data = context.LoggedEvents.Where(a => a.Category == "LicenseFile" && a.Name == "Sent" && datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow)
                         .Select(a => new { Data = a.SuppliedData, Datetime = a.DateTime });

                var dataTable = new DataTable();
                dataTable.Columns.Add("Date", typeof(DateTime));
                dataTable.Columns.Add("MachineId", typeof(string));
               
                foreach(var item in data)
                {
                    var dataNameValues = UsageLogHelper.ParseSuppliedData(item.Data);
                    string mid;
                    dataNameValues.TryGetValue("Machine", out mid);
                    if (mid != null)
                    {
                        var toAdd = dataTable.Rows.Add();
                        toAdd["MachineId"] = mid;
                        toAdd["Date"] = item.Datetime.Date;
                    }
                }

                // Runs one query per distinct machine id. A machine whose Type is missing, null or
                // whitespace maps to "Unspecified", and any other type is upper-cased, so "pc" and
                // "PC" share a single "PC" column.
                Dictionary<string, string> machineIdToType = new Dictionary<string, string>();
                foreach(var mid in dataTable.Rows.Cast<DataRow>().Select(a => a["MachineId"] as string).Distinct())
                {
                    var mtype = context.Machines.Where(a => a.Id == mid).Select(a => a.Type).FirstOrDefault();
                    if(string.IsNullOrWhiteSpace(mtype))
                        mtype = "Unspecified";
                    else
                        mtype = mtype.ToUpper();
                    machineIdToType.Add(mid, mtype);
                }

                // Columns follow the first-seen order of the types. The two columns added per type
                // are the only ones that the fill loops write.
                var machineTypes = machineIdToType.Select(a => a.Value).Distinct().ToArray();
                foreach (var type in machineTypes)
                {
                    dt.Columns.Add(type, typeof(int));
                    dt.Columns.Add(type + "_DistinctMachines", typeof(int));
                }
                foreach (var g in dataTable.Rows.Cast<DataRow>().GroupBy(a => a["Date"]))
                {
                    var toAdd = dt.Rows.Add();
                    toAdd["Date"] = g.Key;
                    foreach (var type in machineTypes)
                    {
                        // The lookup cannot miss, because every MachineId in dataTable was added
                        // to machineIdToType above. For example, two sends from one PC machine on
                        // a date give PC=2 and PC_DistinctMachines=1.
                        var ofType = g.Where(a => machineIdToType[a["MachineId"] as string] == type);
                        toAdd[type] = ofType.Count();
                        toAdd[type + "_DistinctMachines"] = ofType.Select(a => a["MachineId"] as string).Distinct().Count();
                    }
                }
                // Fills dates that have no events with zeros in every type column, using the same
                // range and midnight equality as the feature report.
                for (int i = 0; i < int.Parse(daysParam); i++)
                {
                    var date = datetimeDaysAgo.AddDays(i);
                    if (!dt.Rows.Cast<DataRow>().Where(a => (DateTime)a["Date"] == date).Any())
                    {
                        var toAdd = dt.Rows.Add();
                        toAdd["Date"] = date;
                        foreach (var type in machineTypes)
                        {
                            toAdd[type] = 0;
                            toAdd[type + "_DistinctMachines"] = 0;
                        }
                    }
                }
                // Sorting restores date order after the zero rows have been appended at the end.
                var dv = dt.DefaultView;
                dv.Sort = "Date asc";
                dt = dv.ToTable();
            }
            jsonResult = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, true, true);

            res = new HttpResponseMessage(HttpStatusCode.OK);
            res.Content = new StringContent(jsonResult, Encoding.UTF8, "application/json");
            return res;
        }

    }
}
