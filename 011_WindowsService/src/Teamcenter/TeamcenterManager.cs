/*
 * Runs one scheduled pass over node subscriptions. It loads the enabled subscriptions whose date
 * range covers now, drops those already checked in the current 15-minute slot, and keeps those
 * whose weekly schedule names today's day number and the slot's time. It then sends a PUT for each
 * remaining subscription to the configured server and stores the reply on the subscription row.
 * Counters record how many subscriptions survive each stage, and a summary goes to the log and the
 * database event log at the end. Every database read or write opens its own short-lived
 * ApplicationDbContext.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DraroTra.EFModels;
using DraroTra.EFContext.Application;

namespace WindowsService.Teamcenter
{
    public static class TeamcenterManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void RunTeamcenterDataUpdates(BelraNor service)
        {
            // Stage counters that feed the summary. Each filter can only shrink the list, so
            // Active >= ActiveNotChecked >= ChecksDue, and CheckOk + CheckFail equals ChecksDue
            // once the loop finishes.
            int TcNodeSubscriptionsTotalActive = 0;
            int TcNodeSubscriptionsTotalActiveNotChecked = 0;
            int TcNodeSubscriptionsTotalChecksDue = 0;
            int TcNodeSubscriptionsTotalCheckOk = 0;
            int TcNodeSubscriptionsTotalCheckFail = 0;
            int TcNodeSubscriptionsTotalCheckOkUpdate = 0;

            bool enabled = false;

            bool DebugLogging = false;
            // A missing or unparseable setting leaves DebugLogging false; `enabled` is only the
            // out target for the parse.
            if (bool.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterDebugLogging"], out enabled))
            {
                DebugLogging = enabled;
            }
            DateTime timeNow = DateTime.Now;

            int stepMins = 15; // 00:00, 00:15, ...
            // Rounds the time down to its 15-minute slot, e.g. 14:37 becomes 14:30. The slot
            // ignores the date, so the skip below compares the date as well.
            TimeSpan currentTimeSlot = new TimeSpan(timeNow.Hour, timeNow.Minute - timeNow.Minute % stepMins, 0);

            // Get a list of active subscriptions to check
            var LanromexActiveCheckSubscriptions = new System.Collections.Generic.List<DraroTra.EFModels.Teamcenter.TeamcenterNodeSubscription>();
            // The list is materialized with ToList before the context is disposed, so the later
            // filters run in memory on detached entities.
            using (ApplicationDbContext _context = new ApplicationDbContext())
            {
                // StartDate is inclusive and EndDate is exclusive; a null EndDate means the
                // subscription never expires.
                LanromexActiveCheckSubscriptions = _context.TeamcenterNodeSubscriptions.Where(a => a.Enabled == true
                                            && a.StartDate <= timeNow && (a.EndDate == null || timeNow < a.EndDate)
                                            ).ToList();
            }
            TcNodeSubscriptionsTotalActive = LanromexActiveCheckSubscriptions.Count();
            if (DebugLogging) logger.Debug("[TeamcenterNodeSubscription] Found {0} TeamcenterNodeSubscriptions that are enabled and have startDate <= now < endDate.", TcNodeSubscriptionsTotalActive);


            // Remove items running in this timeslot
            LanromexActiveCheckSubscriptions = LanromexActiveCheckSubscriptions.Where(tns =>
            {
                TimeSpan? latestScheduledCheckTimeSlot = null;
                if (tns.LatestScheduledCheck.HasValue)
                {
                    latestScheduledCheckTimeSlot = new TimeSpan(tns.LatestScheduledCheck.Value.Hour, tns.LatestScheduledCheck.Value.Minute - tns.LatestScheduledCheck.Value.Minute % stepMins, 0);
                }

                // Drops a subscription whose last check fell on today's date and in the same slot.
                // For example, last check 14:31 today and now 14:44 both round to 14:30, so it is
                // dropped; at 14:45 it is kept. A subscription that was never checked is always
                // kept.
                if (latestScheduledCheckTimeSlot.HasValue && tns.LatestScheduledCheck.Value.Date == timeNow.Date && currentTimeSlot.Equals(latestScheduledCheckTimeSlot.Value)) return false;

                return true;
            }).ToList();
            TcNodeSubscriptionsTotalActiveNotChecked = LanromexActiveCheckSubscriptions.Count();
            if (DebugLogging) logger.Debug("[TeamcenterNodeSubscription] Of those {0} TeamcenterNodeSubscriptions haven't already been checked in this current timeslot {1}.", TcNodeSubscriptionsTotalActiveNotChecked, currentTimeSlot);

            // Remove items not in check schedule
            if (DebugLogging)
            {
                // Debug only: loads each subscription's schedule rows, matched by ScheduleId equal
                // to the subscription Id, so they can be logged before filtering.
                foreach (DraroTra.EFModels.Teamcenter.TeamcenterNodeSubscription frs in LanromexActiveCheckSubscriptions)
                {
                    DraroTra.EFModels.ScheduledReprocessing.WeeklyScheduleTime[] tempSchedules = null;
                    using (ApplicationDbContext _context = new ApplicationDbContext())
                    {
                        tempSchedules = _context.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id).ToArray();
                    }
                    logger.Debug("[TeamcenterNodeSubscription] Subscription {0} starts at {1} and has {2} WeeklyScheduledTimes:{3}", frs.Id, frs.StartDate, tempSchedules.Length, String.Join("", tempSchedules.Select(a => $"\r\n  Period={a.Period}, Days={a.Days}, Times={a.Times}")));
                }
            }
            LanromexActiveCheckSubscriptions = LanromexActiveCheckSubscriptions.Where(frs =>
            {
                // Find periods of time where we should check
                var startDateCropped = frs.StartDate;
                // Subtracts the start's day of week, hour, minute and second, e.g. a Wednesday at
                // 14:30:20 becomes the Sunday before at 00:00:00. Milliseconds
                // are kept.
                startDateCropped = startDateCropped
                    .AddDays(-1 * (int)frs.StartDate.DayOfWeek)
                    .AddHours(-1 * frs.StartDate.Hour)
                    .AddMinutes(-1 * frs.StartDate.Minute)
                    .AddSeconds(-1 * frs.StartDate.Second);

                // Get the number of 'weeks' - 7 day periods
                int wholeWeeksFromStartWeek = Convert.ToInt32(Math.Floor(timeNow.Subtract(startDateCropped).TotalDays / 7));
                // Day of week as a digit from 0 (Sunday) to 6. Days is matched with Contains,
                // which is a substring test on the stored text.
                string day = String.Format("{0}", (int)timeNow.DayOfWeek);
                // Slot time as "HH:mm", e.g. "14:30". Times must contain this exact substring.
                string time = String.Format("{0:D2}:{1:D2}", currentTimeSlot.Hours, currentTimeSlot.Minutes);

                DraroTra.EFModels.ScheduledReprocessing.WeeklyScheduleTime tempSchedule = null;
                using (ApplicationDbContext _context = new ApplicationDbContext())
                {
                    // Period is a cadence in weeks counted from the Sunday that starts the
                    // subscription's first week. With Period 2, the first week (0 whole weeks)
                    // gives 1 % 2, which is not due, and the next week gives 2 % 2 == 0, which is
                    // due. With Period 1 every week is due. Rows whose Period is 0 or less never
                    // match.
                    tempSchedule = _context.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id
                                                            && a.Period > 0 && (wholeWeeksFromStartWeek + 1) % a.Period == 0
                                                            && a.Days.Contains(day) && a.Times.Contains(time)
                                                            ).FirstOrDefault();
                }

                // A subscription is due when any schedule row matches.
                return (tempSchedule != null);
            }).ToList();
            TcNodeSubscriptionsTotalChecksDue = LanromexActiveCheckSubscriptions.Count();

            // TesServerUrl is used when it is set; otherwise TvpServerUrl is used.
            string serverAddress = ConfigurationManager.AppSettings["TesServerUrl"];
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                serverAddress = ConfigurationManager.AppSettings["TvpServerUrl"];
            }

            bool hostAcquired = false;

            foreach (DraroTra.EFModels.Teamcenter.TeamcenterNodeSubscription sub in LanromexActiveCheckSubscriptions)
            {
                // WaitForStartup is called once, just before the first request, and only when at
                // least one subscription is due.
                if (!hostAcquired)
                {
                    // PUT /Teamcenter/CheckForUpdates/{subscription id}

                    service.WaitForStartup(serverAddress);
                    hostAcquired = true;
                }
                // Checked before each request. Returning here also skips the summary at the end.
                if (service.IsStopping()) return;
                // timeNow is refreshed so that LatestScheduledCheck records when this request was
                // made, and the next pass compares slots against that time.
                timeNow = DateTime.Now;

                // A slash is added only when the base address lacks one, and the subscription Id
                // is appended to the CheckForUpdates path.
                string contentUriString = serverAddress + (serverAddress.EndsWith("/") ? "" : "/") + "Teamcenter/CheckForUpdates/" + sub.Id;
                var httpReq = new HttpRequestMessage();
                httpReq.Method = HttpMethod.Put; // https://www.w3schools.com/tags/ref_httpmethods.asp
                httpReq.RequestUri = new Uri(contentUriString);
                httpReq.Content = null;

                // A null response is logged as a timeout and counted as a failure.
                var httpResponse = service.SendRequestToApi(httpReq, 30);

                if (httpResponse == null || !httpResponse.IsSuccessStatusCode)
                {
                    // On failure LatestScheduledCheck is left unchanged, so the subscription
                    // passes the same-slot filter again on a later pass.
                    TcNodeSubscriptionsTotalCheckFail++;

                    string errorMsg = string.Format("Error response or timeout when asking TVP to check subscription id={0}.", sub.Id);
                    logger.Error("[TeamcenterNodeSubscription] {1} when asking TVP to check subscription id={0}.", sub.Id, (httpResponse == null ? "Timeout" : "Error response " + httpResponse.StatusCode.ToString()));
                    service.WriteToDatabaseEventLog("TeamcenterNodeSubscription", "Check Fail", 0, errorMsg);
                }
                else
                {
                    TcNodeSubscriptionsTotalCheckOk++;

                    string responseMessage = null;
                    // If reading the body fails, responseMessage stays null and null is stored as
                    // the check result.
                    try
                    {
                        Task<string> contentTaskString = httpResponse.Content.ReadAsStringAsync();
                        contentTaskString.Wait();
                        responseMessage = contentTaskString.Result;
                    }
                    catch { }

                    // The row is looked up again by Id in a new context. If it was deleted after
                    // the first query, nothing is saved.
                    using (ApplicationDbContext _context = new ApplicationDbContext())
                    {
                        DraroTra.EFModels.Teamcenter.TeamcenterNodeSubscription subToEdit = _context.TeamcenterNodeSubscriptions.Where(a => a.Id == sub.Id).FirstOrDefault();

                        if (subToEdit != null)
                        {
                            subToEdit.LatestScheduledCheck = timeNow;
                            if (httpResponse == null)
                            {
                                subToEdit.LatestScheduledCheckResult = "Timeout from TVP request";
                            }
                            else
                            {
                                subToEdit.LatestScheduledCheckResult = responseMessage;
                            }
                            _context.SaveChanges();
                        }
                    }


                    System.IO.Stream respStream = null;
                    Newtonsoft.Json.Linq.JObject jsonData = null;
                    try
                    {
                        // The content is read a second time, as a stream, and parsed as JSON. An
                        // empty body, invalid JSON or a root that is not an object leaves jsonData
                        // null, and the check then counts only toward CheckOk.
                        Task<System.IO.Stream> streamTask = httpResponse.Content.ReadAsStreamAsync();
                        streamTask.Wait();
                        respStream = streamTask.Result;

                        using (StreamReader reader = new System.IO.StreamReader(respStream))
                        using (var json = new JsonTextReader(reader))
                        {
                            // The cast throws when the root is an array or a scalar; the catch
                            // below absorbs it.
                            jsonData = (JObject)JObject.ReadFrom(json);
                        }
                    }
                    catch (Exception)
                    {
                        // If some info wasn't returned or something died anyway
                    }

                    if (jsonData != null)
                    {
                        bool FileChanged = false;
                        bool Downloaded = false;
                        bool Resubmitted = false;
                        string[] Notes = null;
                        // Missing keys leave the defaults in place: false for the flags and null
                        // for Notes.
                        GetPropertyValueFromJobject<bool>(jsonData, "FileChanged", ref FileChanged);
                        GetPropertyValueFromJobject<bool>(jsonData, "Downloaded", ref Downloaded);
                        GetPropertyValueFromJobject<bool>(jsonData, "Resubmitted", ref Resubmitted);
                        GetPropertyValueFromJobject<string[]>(jsonData, "Notes", ref Notes);

                        // CheckOkUpdate counts successful checks whose reply reports Resubmitted
                        // as true.
                        if (Resubmitted) TcNodeSubscriptionsTotalCheckOkUpdate++;
                    }
                }
            }

            // The same six counters go into the database event entry and the Info log line.
            string summaryOfChecksForNotification = String.Format("Active={0}, ActiveNotChecked={1}, ChecksDue={2}, CheckOk={3}, CheckFail={4}, CheckOkUpdate={5}", TcNodeSubscriptionsTotalActive, TcNodeSubscriptionsTotalActiveNotChecked, TcNodeSubscriptionsTotalChecksDue, TcNodeSubscriptionsTotalCheckOk, TcNodeSubscriptionsTotalCheckFail, TcNodeSubscriptionsTotalCheckOkUpdate);
            logger.Info("[TeamcenterNodeSubscription] Summary:\r\n  Active={0}, ActiveNotChecked={1}, ChecksDue={2}, CheckOk={3}, CheckFail={4}, CheckOkUpdate={5}", TcNodeSubscriptionsTotalActive, TcNodeSubscriptionsTotalActiveNotChecked, TcNodeSubscriptionsTotalChecksDue, TcNodeSubscriptionsTotalCheckOk, TcNodeSubscriptionsTotalCheckFail, TcNodeSubscriptionsTotalCheckOkUpdate);
            service.WriteToDatabaseEventLog("TeamcenterNodeSubscription", "SubscriptionCheckSummary", 0, summaryOfChecksForNotification);
        }

        /// <summary>
        /// Looks up the key case-insensitively and returns true only after assigning value. If the
        /// key is missing, or the token is an array but T is not an array type, value is left
        /// unchanged and false is returned.
        /// </summary>
        public static bool GetPropertyValueFromJobject<T>(JObject jsonData, string key, ref T value)
        {
            JToken tempToken = null;
            bool success = false;
            if (jsonData.TryGetValue(key, StringComparison.InvariantCultureIgnoreCase, out tempToken))
            {
                if (tempToken.Type == JTokenType.Array)
                {
                    // Can't cast from JArray to T directly because JArray type property of containers: JArray
                    // Convert.ChangeType only works with IConvertible types - types derived from the IConvertible interface
                    //   JArray is not an IConvertable
                    if (typeof(T).IsArray)
                    {
                        // Builds a T-typed array of the same length. Elements that are arrays,
                        // objects or properties are skipped but still advance the index, so their
                        // slots keep the element default. For example, ["a", {"x":1}, "b"] read as
                        // string[] gives {"a", null, "b"}.
                        JArray jarrayValue = (JArray)tempToken;
                        var targetType = typeof(T).GetElementType();
                        var arr = Array.CreateInstance(targetType, jarrayValue.Count);
                        int arrIndex = 0;
                        foreach (JToken jarrayToken in jarrayValue)
                        {
                            if (jarrayToken.Type != JTokenType.Array && jarrayToken.Type != JTokenType.Object && jarrayToken.Type != JTokenType.Property)
                            {
                                arr.SetValue(jarrayToken.ToObject(targetType), arrIndex);
                            }
                            arrIndex++;
                        }

                        // The cast through Object is needed because Array cannot be converted to
                        // the generic T directly.
                        value = (T)(Object)arr;
                        success = true;
                    }
                }
                else
                {
                    // Scalar tokens are converted with Value<T>, so for example a JSON true
                    // becomes true for bool.
                    value = tempToken.Value<T>();
                    success = true;
                }
            }
            return success;
        }

    }
}
