/*
 * Web API endpoints that edit and delete Teamcenter node subscriptions along with their weekly
 * schedule times. Both edit actions read the body as form data or JSON into a NameValueCollection
 * and parse start and end dates using locale, time zone and calendar hints. They also parse an
 * enabled flag, overwrite those three fields and reconcile stored schedule times with the
 * submitted ones: unmatched submissions are inserted, unmatched stored rows are deleted and
 * matches stay untouched. EditSubscription handles one id and allows the creator or
 * Admin/SubAdmin, while EditSubscriptions handles many ids and checks model access for each.
 * Unsubscribe deletes a subscription and its dependent rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

using Microsoft.AspNet.Identity;
using Newtonsoft.Json;

using NodaTime;

using DraroTra.EFContext.LicensingServer;
using DraroTra.EFModels.Platform;
using DraroTra.Logic;


namespace DraroTra.Controllers
{
    public partial class TeamcenterController : ApiController
    {
        [HttpPut]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("EditSubscription/{subscriptionId}")]
        public HttpResponseMessage EditSubscription(HttpRequestMessage request, string subscriptionId)
        {
            // While the global Teamcenter switch is off, the route answers 404 before any
            // authentication or body handling takes place.
            if (!Global.TeamcenterApiAvailable)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            bool madeChanges = false;

            HttpResponseMessage redirect = null;

            string userId = User.Identity.GetUserId();

            List<string> fieldParseWarnings = new List<string>();

            // A non-null result from the helper is returned to the client as is, and the edit
            // stops there.
            redirect = WebApiHelper.RedirectNullContent(request);
            if (redirect != null)
            {
                return redirect;
            }
            MediaTypeHeaderValue mth = request.Content.Headers.ContentType;
            // MediaType excludes parameters, so "application/json; charset=utf-8" still matches
            // below, but the comparison is ordinal and case-sensitive. When the body is neither
            // form data nor JSON, nvc stays null.
            string cmt = mth != null ? mth.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (string.Equals(cmt, "application/json"))
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Only the first value of a repeated key is used.
            string startDateString = WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
            string endDateString = WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();

            string enabledString = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
            bool enabled = false;
            // "true"/"false" are accepted in any case through bool.TryParse, and otherwise only
            // "on" (as sent by an HTML checkbox) counts as true. For example, "ON" fails TryParse,
            // is non-empty and lowercases to "on", giving true, while "yes" or a missing field
            // gives false.
            if (!(bool.TryParse(enabledString, out enabled)) && !string.IsNullOrEmpty(enabledString))
            {
                enabled = enabledString.ToLower() == "on";
            }

            string dateLocaleString = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
            string dateTimeZoneString = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
            string dateCalendarString = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

            // parse schedule times
            LicensingHelper.TryParseDateTime(startDateString, dateLocaleString, dateTimeZoneString, dateCalendarString, out DateTime startDate, fieldParseWarnings);
            // The boolean results are ignored and parse problems are only appended to
            // fieldParseWarnings. That list reaches the client only through the required-fields
            // response below.
            LicensingHelper.TryParseDateTime(endDateString, dateLocaleString, dateTimeZoneString, dateCalendarString, out DateTime endDate, fieldParseWarnings);
            // At least one schedule time is required here, and the check follows.
            EFModels.ScheduledReprocessing.WeeklyScheduleTime[] scheduleTimes = EFModels.ScheduledReprocessing.WeeklyScheduleTime.ParseFromNvc(nvc);

            // verify required fields
            bool requiredParametersMissing = false;
            if (subscriptionId == null)
            {
                fieldParseWarnings.Add("Required parameter 'subscriptionId is missing.");
                requiredParametersMissing = true;
            }
            if (scheduleTimes.Length < 1)
            {
                fieldParseWarnings.Add("Please enter one or more run schedules.");
                requiredParametersMissing = true;
            }

            if (requiredParametersMissing)
            {
                redirect = new HttpResponseMessage(HttpStatusCode.BadRequest);
                // Every collected warning, including date-parse warnings, is returned as one
                // CRLF-separated text body.
                redirect.Content = new StringContent(string.Join("\r\n", fieldParseWarnings), Encoding.UTF8);
                return redirect;
            }

            int responseCount = 0;
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // subscription
                EFModels.Teamcenter.TeamcenterNodeSubscription tns = context.TeamcenterNodeSubscriptions.Where(a => a.Id == subscriptionId).FirstOrDefault();
                bool haveAccess = true;
                // Access is granted to Admin or SubAdmin, or to the user recorded in AddedBy. A
                // subscription that does not exist and one the caller may not touch both end in
                // the same 404, because responseCount stays 0.
                if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") && tns != null && tns.AddedBy != userId) haveAccess = false;
                if (haveAccess && tns != null)
                {
                    // backfill uid
                    if (tns.UID == null)
                    {
                        // A missing UID is filled from ItemUID first and from ItemRevUID only when
                        // ItemUID is null. If both are null, UID remains null.
                        if (tns.ItemUID != null)
                        {
                            tns.UID = tns.ItemUID;
                        }
                        else if (tns.ItemRevUID != null)
                        {
                            tns.UID = tns.ItemRevUID;
                        }
                    }

                    // edit
                    tns.StartDate = startDate;
                    tns.EndDate = endDate;
                    tns.Enabled = enabled;

                    // The existing rows are materialised with ToList before any Add. This keeps
                    // the removal loop below limited to rows stored before this request and stops
                    // it from considering the times just inserted.
                    List<EFModels.ScheduledReprocessing.WeeklyScheduleTime> removedtimes = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == tns.Id).ToList();
                    foreach (EFModels.ScheduledReprocessing.WeeklyScheduleTime wst in scheduleTimes)
                    {
                        // A submitted time matches a stored one only when Period is equal and the
                        // day and time arrays hold the same elements in the same order. For
                        // example, a stored time with days [Mon, Wed] and a submitted time with
                        // days [Wed, Mon] do not match, so the submitted one is inserted and the
                        // stored one is deleted.
                        if (!removedtimes.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any())
                        {
                            // Each inserted time gets a fresh GUID id and is linked to the
                            // subscription through ScheduleId, which is the key Unsubscribe later
                            // deletes by.
                            wst.Id = Guid.NewGuid().ToString();
                            wst.ScheduleId = tns.Id;
                            context.WeeklyScheduledTimes.Add(wst);
                        }
                    }
                    // This save commits the field edits, the UID backfill and the inserts
                    // together. The returned count covers every written entry, including the
                    // subscription row when its values changed, so it is not a pure count of
                    // schedule times.
                    int timesSaved = context.SaveChanges();
                    foreach (EFModels.ScheduledReprocessing.WeeklyScheduleTime wst in removedtimes)
                    {
                        // Deletes stored times that no submitted time matches. Matched rows are
                        // kept with their original ids.
                        if (!scheduleTimes.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any())
                        {
                            context.WeeklyScheduledTimes.Remove(wst);
                        }
                    }
                    int timesRemoved = context.SaveChanges();
                    string msg = String.Format("Added/updated {0}, deleted {1} schedule times.", timesSaved, timesRemoved);
                    context.SaveChanges();
                    responseCount++;
                    madeChanges = true;
                }
            }
            // Reached when the subscription is missing or the caller lacks access.
            if (responseCount == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                StringBuilder response = new StringBuilder();
                response.AppendLine("Edited subscription");
                if (madeChanges)
                {
                    redirect = new HttpResponseMessage(HttpStatusCode.OK);
                    redirect.Content = new StringContent(response.ToString(), Encoding.UTF8);
                }
                else
                {
                    redirect = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    redirect.Content = new StringContent("Invalid input");
                }
            }

            return redirect;
        }

        /// <summary>
        /// Bulk edit that applies one set of dates, enabled flag and schedule times to every listed
        /// subscription id. Access is checked against each subscription's model rather than against
        /// its creator.
        /// </summary>
        [HttpPost]
        [Route("EditSubscriptions")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditSubscriptions(HttpRequestMessage request)
        {
            HttpResponseMessage redirect = null;

            // verify access
            redirect = WebApiHelper.RedirectAnonymousUsers(User);
            // Anonymous callers are turned away before the body is examined.
            if (redirect != null) return redirect;

            redirect = WebApiHelper.RedirectNullContent(request);
            if (redirect != null)
            {
                return redirect;
            }

            // Only the Admin, CadFileUploader and SubAdmin roles may continue.
            redirect = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "CadFileUploader", "SubAdmin" });
            if (redirect != null) return redirect;

            List<string> messages = new List<string>();

            // get parameters from body
            MediaTypeHeaderValue mth = request.Content.Headers.ContentType;
            string cmt = mth != null ? mth.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (string.Equals(cmt, "application/json"))
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            string userId = User.Identity.GetUserId();

            string[] ids = WebApiHelper.GetValuesFromNvc(nvc, "Id");
            // The "Ids" key is consulted only when "Id" yields null.
            if (ids == null) ids = WebApiHelper.GetValuesFromNvc(nvc, "Ids");

            string startDateString = WebApiHelper.GetValuesFromNvc(nvc, "StartDate").FirstOrDefault();
            string endDateString = WebApiHelper.GetValuesFromNvc(nvc, "EndDate").FirstOrDefault();

            string enabledString = WebApiHelper.GetValuesFromNvc(nvc, "Enabled").FirstOrDefault();
            bool enabled = false;
            if (!(bool.TryParse(enabledString, out enabled)) && !string.IsNullOrEmpty(enabledString))
            {
                enabled = enabledString.ToLower() == "on";
            }

            string dateLocaleString = WebApiHelper.GetValuesFromNvc(nvc, "DateLocale").FirstOrDefault();
            string dateTimeZoneString = WebApiHelper.GetValuesFromNvc(nvc, "DateTimeZone").FirstOrDefault();
            string dateCalendarString = WebApiHelper.GetValuesFromNvc(nvc, "DateCalendar").FirstOrDefault();

            // parse schedule times
            LicensingHelper.TryParseDateTime(startDateString, dateLocaleString, dateTimeZoneString, dateCalendarString, out DateTime startDate, messages);
            LicensingHelper.TryParseDateTime(endDateString, dateLocaleString, dateTimeZoneString, dateCalendarString, out DateTime endDate, messages);

            // careful of empty guids
            for (int i = 0; i < ids.Length; i++)
            {
                // Valid ids are rewritten to the canonical lowercase hyphenated form, so
                // "{ABCDEF01-...}" becomes "abcdef01-...". Invalid entries become null in place
                // rather than being removed, so ids.Length still counts them.
                if (Guid.TryParse(ids[i], out Guid guid))
                {
                    ids[i] = guid.ToString();
                }
                else
                {
                    ids[i] = null;
                }
            }

            int updateCount = 0;
            // Because null entries are counted, a list made only of invalid ids still takes the
            // success branch, and the reported count reflects only subscriptions actually found
            // and permitted.
            if (ids.Length > 0)
            {
                // One VRData instance serves the access checks for every id in the request.
                VRData vrData = new VRData(Encoding.UTF8);
                using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
                {
                    foreach (string id in ids)
                    {
                        EFModels.Teamcenter.TeamcenterNodeSubscription tns = context.TeamcenterNodeSubscriptions.Where(a => a.Id == id).FirstOrDefault();
                        if (tns != null)
                        {
                            // A caller without access to the subscription's model gets a message
                            // added to the list and the subscription is skipped without changes.
                            if (!vrData.DoesUserHaveAccessToModel(context, userId, tns.ModelId))
                            {
                                messages.Add(string.Format("User lacks write permission for model {0}.", tns.ModelId));
                                continue;
                            }

                            // edit
                            tns.StartDate = startDate;
                            tns.EndDate = endDate;
                            tns.Enabled = enabled;

                            // edit schedule times
                            EFModels.ScheduledReprocessing.WeeklyScheduleTime[] scheduleTimes = EFModels.ScheduledReprocessing.WeeklyScheduleTime.ParseFromNvc(nvc);
                            List<EFModels.ScheduledReprocessing.WeeklyScheduleTime> removedtimes = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == tns.Id).ToList();
                            foreach (EFModels.ScheduledReprocessing.WeeklyScheduleTime wst in scheduleTimes)
                            {
                                if (!removedtimes.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any())
                                {
                                    wst.Id = Guid.NewGuid().ToString();
                                    wst.ScheduleId = tns.Id;
                                    context.WeeklyScheduledTimes.Add(wst);
                                }
                            }
                            // This save commits the field edits and inserts for the current
                            // subscription before its deletions are processed. Each subscription
                            // is therefore committed independently of the others.
                            int timesSaved = context.SaveChanges();
                            foreach (EFModels.ScheduledReprocessing.WeeklyScheduleTime wst in removedtimes)
                            {
                                if (!scheduleTimes.Where(a => a.Period == wst.Period && a.ArrayOfDays.SequenceEqual(wst.ArrayOfDays) && a.ArrayOfTimes.SequenceEqual(wst.ArrayOfTimes)).Any())
                                {
                                    context.WeeklyScheduledTimes.Remove(wst);
                                }
                            }
                            int timesRemoved = context.SaveChanges();
                            context.SaveChanges();

                            // Counts only subscriptions that were found and permitted. Missing and
                            // denied ids are excluded.
                            updateCount += 1;
                        }
                    }
                }
                string response = string.Format("Edited {0} Teamcenter node subscriptions.", updateCount);
                redirect = new HttpResponseMessage(HttpStatusCode.OK);
                redirect.Content = new StringContent(response, Encoding.UTF8);
                // The success text is written to the usage log under the EditOk action.
                UsageLogHelper.AddUsageLogEntry("TeamcenterNodeSubscription", "EditOk", true, 1, userId, response);
            }
            else
            {
                // Reached only when the id list is empty. The failure is logged under EditFail.
                string msg = "No file reprocessing schedule ids were provided.";
                redirect = new HttpResponseMessage(HttpStatusCode.BadRequest);
                redirect.Content = new StringContent(msg);
                UsageLogHelper.AddUsageLogEntry("TeamcenterNodeSubscription", "EditFail", true, 1, userId, msg);
            }
            return redirect;
        }

        [HttpDelete]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        [Route("Unsubscribe/{subscriptionId}")]
        public HttpResponseMessage Unsubscribe(HttpRequestMessage request, string subscriptionId)
        {
            // Applies the same global Teamcenter switch as EditSubscription.
            if (!Global.TeamcenterApiAvailable)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            bool madeChanges = false;

            HttpResponseMessage redirect = null;

            string userId = User.Identity.GetUserId();

            // A DELETE that carries no body is stopped by this check, even though the body is
            // never read afterwards.
            redirect = WebApiHelper.RedirectNullContent(request);
            if (redirect != null)
            {
                return redirect;
            }

            int responseCount = 0;
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // subscription
                EFModels.Teamcenter.TeamcenterNodeSubscription tns = context.TeamcenterNodeSubscriptions.Where(a => a.Id == subscriptionId).FirstOrDefault();
                bool haveAccess = true;
                // Applies the same rule as EditSubscription: Admin, SubAdmin or the creator may
                // delete, and anyone else gets a 404.
                if (!User.IsInRole("Admin") && !User.IsInRole("SubAdmin") && tns != null && tns.AddedBy != userId) haveAccess = false;
                if (haveAccess && tns != null)
                {
                    responseCount++;

                    // The subscription row is removed and saved first. Each later SaveChanges
                    // commits on its own, so a failure partway leaves the earlier deletions in
                    // place.
                    context.TeamcenterNodeSubscriptions.Remove(tns);
                    context.SaveChanges();

                    // The dependent rows are looked up by the route's subscriptionId, which equals
                    // tns.Id because the subscription was found by that value.
                    EFModels.Teamcenter.TeamcenterNodeSubscriptionFileProcessingSettings[] tfpss = context.TeamcenterNodeSubscriptionFileProcessingSettings.Where(a => a.SubscriptionId == subscriptionId).ToArray();
                    context.TeamcenterNodeSubscriptionFileProcessingSettings.RemoveRange(tfpss);
                    context.SaveChanges();

                    EFModels.Teamcenter.TeamcenterNodeSubscriptionFileChange[] tfcs = context.TeamcenterNodeSubscriptionFileChanges.Where(a => a.SubscriptionId == subscriptionId).ToArray();
                    context.TeamcenterNodeSubscriptionFileChanges.RemoveRange(tfcs);
                    context.SaveChanges();

                    // Schedule times are linked through ScheduleId, the same key the edit actions
                    // set when inserting times.
                    EFModels.ScheduledReprocessing.WeeklyScheduleTime[] wsts = context.WeeklyScheduledTimes.Where(a => a.ScheduleId == subscriptionId).ToArray();
                    context.WeeklyScheduledTimes.RemoveRange(wsts);
                    context.SaveChanges();
                    madeChanges = true;
                }
            }
            // Reached when the subscription is missing or the caller is not allowed to delete it.
            if (responseCount == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                StringBuilder response = new StringBuilder();
                response.AppendLine("Deleted subscription");
                if (madeChanges)
                {
                    redirect = new HttpResponseMessage(HttpStatusCode.OK);
                    redirect.Content = new StringContent(response.ToString(), Encoding.UTF8);
                }
                else
                {
                    redirect = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    redirect.Content = new StringContent("Invalid input");
                }
            }

            return redirect;
        }
    }
}
