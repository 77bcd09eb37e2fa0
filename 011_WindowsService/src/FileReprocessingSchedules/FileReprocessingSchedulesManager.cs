using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Net.Http;

using DraroTra.EFModels;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.ScheduledReprocessing;
using Newtonsoft.Json;

namespace WindowsService.FileReprocessingSchedules {
	/// <summary>
	/// Handles all the schedules (and the processes they cause), in FileReprocessingSchedules
	/// </summary>
	public static class FileReprocessingSchedulesManager {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs any scheduled file reprocessing that needs to be reprocessed at this step/timeslot
        /// </summary>
        /// <param name="service"></param>
        public static void RunScheduled(BelraNor service) {
            var start = 0;
            var restCount = 0;
            var run = 0;
            var submitOk = 0;
            var submitFail = 0;

			bool debugLogging_boolDummy = false;   // For settign up with TryParse
            bool debugLogging = false;
			// A missing or unparseable setting leaves verbose logging off.
			if( bool.TryParse( ConfigurationManager.AppSettings[ "ScheduledFileReprocessing_DebugLogging" ],
												out debugLogging_boolDummy ) ) {
				debugLogging = debugLogging_boolDummy;
			}   // Else leaves it as false, which means defaults to less verbose logging

			var timeNow = DateTime.Now;
            var stepMins = 15;
            // This rounds down to the start of the 15-minute slot. At 14:37 the slot is 14:30.
            TimeSpan currentTimeSlot = new TimeSpan(
                timeNow.Hour, timeNow.Minute - (timeNow.Minute % stepMins), 0);
            var dataDir = ConfigurationManager.AppSettings["DataDir"];
            List<FileReprocessingSchedule> schedules = new List<FileReprocessingSchedule>();
            using (var db = new ApplicationDbContext()) {
                schedules = db.FileReprocessingSchedules
                    .Where(a => a.Enabled && a.StartDate <= timeNow 
                        && (a.EndDate == null || timeNow < a.EndDate))
                    .ToList();
            }
            // Active counts the schedules that are enabled and within their start and end dates,
            // before any slot filtering.
            start = schedules.Count;
			if( debugLogging ) {
				logger.Info(
					"[ScheduledFileReprocessing]"
					+ " Found {0} FileReprocessingSchedules that are enabled and have startDate <= now < endDate.",
					start
				);
			}

            // A schedule is skipped when its latest run start or end falls in the current slot.
            // The date is compared too, so a run in the same slot on an earlier date does not
            // cause a skip.
            schedules = schedules.Where(frs => {
                TimeSpan? startTimeSlot = null;
                if (frs.LatestRunStart != null) {
                    startTimeSlot = new TimeSpan(
                        frs.LatestRunStart.Value.Hour,
                        frs.LatestRunStart.Value.Minute - (frs.LatestRunStart.Value.Minute % stepMins),
                        0
                    );
                }
                TimeSpan? endTimeSlot = null;
                if (frs.LatestRunEnd != null) {
                    endTimeSlot = new TimeSpan(
                        frs.LatestRunEnd.Value.Hour,
                        frs.LatestRunEnd.Value.Minute - (frs.LatestRunEnd.Value.Minute % stepMins),
                        0
                    );
                }
                if ((startTimeSlot != null && frs.LatestRunStart.Value.Date == timeNow.Date && currentTimeSlot.Equals(startTimeSlot.Value)) ||
                    (endTimeSlot != null && frs.LatestRunEnd.Value.Date == timeNow.Date && currentTimeSlot.Equals(endTimeSlot.Value))) {
                    return false;
                }
                return true;
            }).ToList();
            restCount = schedules.Count;
			if( debugLogging ) {
				logger.Info(
					"[ScheduledFileReprocessing] Of those {0} FileReprocessingSchedules"
					+ " haven't already been checked in this current timeslot {1}.",
					restCount,
					currentTimeSlot
				);
			}
			if( debugLogging ) {
                foreach (FileReprocessingSchedule frs in schedules) {
                    WeeklyScheduleTime[] wst = null;

                    // A separate context is opened for each schedule. This happens only when debug
                    // logging is on.
                    using (var db = new ApplicationDbContext()) {
                        wst = db.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id).ToArray();
                    }
                    logger.Info(
                        "[ScheduledFileReprocessing] Schedule {0} starts at {1} and has {2} WeeklyScheduledTimes:{3}",
                        frs.Id, frs.StartDate, wst.Length,
                        String.Join("", wst.Select(a => {
                            return String.Format("\r\n  Period={0}, Days={1}, Times={2}", a.Period, a.Days, a.Times);
                        }))
                    );
                }
			}

            // Let master know about the schedules that need to be ran
            schedules = schedules.Where(frs => {
                var startB = frs.StartDate;   // Get a copy to mangle
				var wstd = startB.AddDays( -1 * (int)frs.StartDate.DayOfWeek )
							.AddHours( -1 * frs.StartDate.Hour )
							.AddMinutes( -1 * frs.StartDate.Minute )
							.AddSeconds( -1 * frs.StartDate.Second );

                // The day of week, hour, minute and second are subtracted, so a StartDate gives
                // midnight of the Sunday that starts its week. Whole weeks are
                // counted from that point.
                var wholeWeeksFromStartWeek = Convert.ToInt32(
                    Math.Floor((timeNow - wstd).TotalDays / 7));
                var day = ((int)timeNow.DayOfWeek).ToString();
                var checkWithinSlot = $"{currentTimeSlot.Hours:D2}:{currentTimeSlot.Minutes:D2}";
                WeeklyScheduleTime ws = null;
                // The first matching weekly time is enough to run the schedule once in this slot.
                using (var db = new ApplicationDbContext()) {
                    // Period > 0 keeps the modulo from dividing by zero. With Period 2, a schedule
                    // matches when wholeWeeksFromStartWeek is 1, 3, 5 and so on. Days is matched
                    // against the DayOfWeek number, with Sunday as 0. Times is matched against the
                    // slot as "HH:mm" text.
                    ws = db.WeeklyScheduledTimes.Where(a => a.ScheduleId == frs.Id && a.Period > 0 
                        && ((wholeWeeksFromStartWeek + 1) % a.Period) == 0
                        && a.Days.Contains(day)
                        && a.Times.Contains(checkWithinSlot))
                        .FirstOrDefault();
                }
                if (ws != null) {
                    return true;
                }
                return false;
            }).ToList();
            // ToRun counts the schedules that have a weekly time matching this slot.
            run = schedules.Count;

            var masterUrl = ConfigurationManager.AppSettings["TesServerUrl"];
            if (String.IsNullOrWhiteSpace(masterUrl)) {
                // TvpServerUrl is used only when TesServerUrl is empty or whitespace.
                masterUrl = ConfigurationManager.AppSettings["TvpServerUrl"]; // For backward compatability
            }

            var waited = false;
            foreach (var frs in schedules) {
                // The wait for the main server happens only once, and only when at least one
                // schedule is due.
                if( !waited ) {
                    service.WaitForStartup( masterUrl );
                    waited = true;
                }

                // Stopping returns straight away, so neither the summary log nor the event log
                // entry is written for this pass.
                if (service.IsStopping()) {
                    return;
                }
                timeNow = DateTime.Now;
                // This adds a slash only when the base URL does not already end with one.
                var reqUrl = masterUrl + (masterUrl.EndsWith("/") ? "" : "/") + "FileReprocessingSchedules/Run/" + frs.Id;

                var restMess = new HttpRequestMessage();
                restMess.Method = HttpMethod.Put;
                restMess.RequestUri = new Uri(reqUrl);
                restMess.Content = null;
                var restRes = service.SendRequestToApi(restMess, 30);
                // A null response is reported as a timeout. Any other response that is not a
                // success is reported with its status code.
                if (restRes == null || !restRes.IsSuccessStatusCode) {
                    //DO NOT MODIFY THIS EventLog WRITING - A2+findarticles need to look these up
                    submitFail = submitFail + 1;
                    var errorMess = String.Format("Error response or timeout when asking TVP to run schedule={0}.", 
                        frs.Id);
                    logger.Error("[ScheduledFileReprocessing] {1} when asking TVP to run schedule={0}.",
                        frs.Id, restRes==null ? "Timeout" : "Error response "+restRes.StatusCode.ToString());
                    service.WriteToDatabaseEventLog("ScheduledFileReprocessing", "Submit Fail", 0, errorMess);
                } else {
                    submitOk = submitOk + 1;
                }
            }

            //DO NOT MODIFY THIS EventLog WRITING - A2 needs to look these up
            {
				string desc = String.Format("Active={0}, ToRun={1}, SubmitOk={2}, SubmitFail={3}",
					start, run, submitOk, submitFail);
	            logger.Info( "[ScheduledFileReprocessing] Summary:\r\n  {0}", desc );
				if( debugLogging ) {
					// The summary is always written to the log, but it goes to the database event
					// log only with debug logging on.
					service.WriteToDatabaseEventLog("ScheduledFileReprocessing", "Summary", 0, desc );
				}
			}
        }
	}
}
