/*
 * Serves a JSON daily time series of license feature checkouts, taken from logged events, to Admin
 * and SubAdmin callers. The action reads the Days, Country and UserId query values and builds an
 * output table with a date column plus one integer column per license feature. It then scans the
 * FeatureCheckout events in the date window and keeps those whose parsed user id maps to a profile
 * that passes the filters. Kept checkouts are grouped per day into per-feature counts, days with
 * no checkouts get zero rows, and the table is sorted by date before serialization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Web.Http;
using System.Web.UI;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Class to create graph data for charts.
    /// </summary>
    public partial class GraphDataController : ApiController
    {
        [System.Web.Http.HttpGet]
        [Route("UserLicensing")]
        public HttpResponseMessage GetUserLicenseUsage(HttpRequestMessage request)
        {
            HttpResponseMessage redirect = null;
            // A non-null result from the role check is returned at once and ends the request; null
            // lets processing continue.
            if ((redirect = WebApiHelper.RedirectUnlessInAnyListedRole(base.User, "Admin", "SubAdmin")) != null)
                return redirect;

            var qnvps = request.GetQueryNameValuePairs().ToArray();
            // Query keys match case-insensitively and the first match wins. A missing Days
            // defaults to 30, and a non-numeric value makes int.Parse throw further down.
            string sDays = qnvps.Where(a => string.Compare(a.Key, "Days", true) == 0).Select(a => a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(sDays))
                sDays = "30";
            string sCountry = qnvps.Where(a => string.Compare(a.Key, "Country", true) == 0).Select(a => a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(sCountry))
                sCountry = "All";
            string sUserId = qnvps.Where(a => string.Compare(a.Key, "UserId", true) == 0).Select(a => a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(sUserId))
                sUserId = null;

            // This is a deferred Select, so the feature list is enumerated again on every loop
            // that walks it.
            var cmlLicFeatures = Global.FlexLicManager.CmlLicenseFeatures.Select(i => new { i.Id, i.Name });
            List<KeyValuePair<string, string>> keyBuiltInColumnMap = new List<KeyValuePair<string, string>>();
            DataTable dtOut = new DataTable("LicenseCheckout");
            dtOut.Columns.Add("Date", typeof(DateTime));
            foreach(var lf in cmlLicFeatures)
            {
                // Column names drop spaces and closing parentheses and turn opening ones into
                // underscores, so "Foo Bar (X)" becomes "FooBar_X". The map keeps the original
                // name so later lookups can find the column.
                var col = lf.Name.Replace(" ", "");
                col = col.Replace("(", "_");
                col = col.Replace(")", "");
                keyBuiltInColumnMap.Add(new KeyValuePair<string, string>(lf.Name, col));
                dtOut.Columns.Add(col, typeof(int));
            }
            DateTime datetimeNow = DateTime.Now;
            // The window starts at midnight Days days back and ends at the current moment. For
            // example, Days=30 at 14:00 on the 31st gives a start of midnight on the 1st.
            DateTime datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(sDays), 0, 0, 0)).Date;
            using (ApplicationDbContext aspdc = new ApplicationDbContext())
            {
                var le = aspdc.LoggedEvents.Where(a => a.Category == "LicenseFile" &&
                    a.Name == "FeatureCheckout" &&
                    datetimeDaysAgo <= a.DateTime && a.DateTime <= datetimeNow).Select(a => new { Data = a.SuppliedData, Datetime = a.DateTime });
                DataTable dtFC = new DataTable();
                dtFC.Columns.Add("Date", typeof(DateTime));
                dtFC.Columns.Add("User", typeof(string));
                dtFC.Columns.Add("Feature", typeof(string));
                {
                    // Events are skipped unless their data parses, carries a user id, that id has
                    // a profile, and the profile passes the Country and UserId filters.
                    var upById = GetUserProfilesById(aspdc);
                    foreach (var lf in le)
                    {
                        string sFeatureName, sCheckoutUserId;
                        UserProfile up;
                        if (ParseFeatureCheckoutData(lf.Data, out sFeatureName, out string sEntId, out sCheckoutUserId) &&
                            !string.IsNullOrEmpty(sCheckoutUserId) &&
                            upById.TryGetValue(sCheckoutUserId, out up) &&
                            UserPassesUserLicensingFilters(sCheckoutUserId, up, sUserId, sCountry))
                        {
                            DataRow rFC = dtFC.Rows.Add();
                            rFC["User"] = up.EmailAddress;
                            // A null feature name is stored as "Device". Only names in the license
                            // feature list are counted later, so rows with other names add to no
                            // column.
                            rFC["Feature"] = sFeatureName ?? "Device";
                            rFC["Date"] = lf.Datetime.Date;
                        }
                    }
                }
                // Grouping on the boxed DateTime uses value equality, so each distinct day yields
                // exactly one output row.
                foreach (var gr in dtFC.Rows.Cast<DataRow>().GroupBy(a => a["Date"]))
                {
                    DataRow rOut = dtOut.Rows.Add();
                    rOut["Date"] = gr.Key;
                    foreach(var feature in cmlLicFeatures)
                    {
                        string sKey = keyBuiltInColumnMap.Where(a => a.Key == feature.Name).Select(a => a.Value).FirstOrDefault();
                        var ee = gr.Where(a => ((string)a["Feature"]) == feature.Name);
                        rOut[sKey] = ee.Count();
                    }
                }
                // Make sure we have a row for each day in the range!
                for(int iDay=0; iDay <int.Parse(sDays); iDay++)
                {
                    DateTime dt = datetimeDaysAgo.AddDays(iDay);
                    if(!dtOut.Rows.Cast<DataRow>().Where(a=>(DateTime)a["Date"] == dt).Any())
                    {
                        DataRow newRow = dtOut.Rows.Add();
                        // This won't be automatically sorted in the correct order
                        newRow["Date"] = dt;
                        // Add zeros to all the other columns
                        foreach (var feature in cmlLicFeatures)
                        {
                            string sKey = keyBuiltInColumnMap.Where(a => a.Key == feature.Name).Select(a => a.Value).FirstOrDefault();
                            newRow[sKey] = 0;
                        }
                    }
                }
                DataView dv = dtOut.DefaultView;
                // Padded rows were appended after the grouped rows, so sorting is needed to put
                // the series in date order.
                dv.Sort = "Date asc";
                dtOut = dv.ToTable();
            }
            string sJSONraw = JsonHelper.SerializeDataTableAsJsonString(dtOut, false, true, true, true);
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(sJSONraw, System.Text.Encoding.UTF8, "application/json");
            return response;
        }
    }
}
