/*
 * A weekly schedule entry that adds a Period and a Days text of comma-joined DayOfWeek numbers.
 * ArrayOfDays converts Days on each get and set, the same way ArrayOfTimes converts Times.
 * ParseFromNvc builds entries from numbered form keys and keeps only those with a usable period,
 * day and time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations.Schema;
using DraroTra.Logic;
using System.Collections.Specialized;

namespace DraroTra.EFModels.ScheduledReprocessing
{
    public class WeeklyScheduleTime : ScheduleTimes
    {
        public int Period { get; set; }

        [Column]
        internal string Days { get; set; }

        [NotMapped]
        public DayOfWeek[] ArrayOfDays { get { return ParseDays(Days); } set { Days = GetDaysString(value); } }

        internal static DayOfWeek[] ParseDays(string input)
        {
            List<DayOfWeek> supportedDays = new List<DayOfWeek>();
            foreach (var possibleDayString in (input ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int possibleDayInt;
                if (int.TryParse(possibleDayString, out possibleDayInt))
                {
                    // Enum.IsDefined limits values to 0 (Sunday) through 6 (Saturday), so 1,3,9,x
                    // yields Monday and Wednesday; duplicates are kept.
                    if (Enum.IsDefined(typeof(DayOfWeek), possibleDayInt))
                    {
                        supportedDays.Add((DayOfWeek)possibleDayInt);
                    }
                }
            }
            return supportedDays.OrderBy(a => a).ToArray();
        }

        internal static string GetDaysString(DayOfWeek[] days)
        {
            StringBuilder output = new StringBuilder();
            foreach (var day in days.OrderBy(a => a).ToArray())
            {
                if (output.Length > 0) { output.Append(","); }
                // Days are written as their numbers without a range check, so a cast value such as
                // (DayOfWeek)9 is stored and then dropped on the next read.
                output.Append((int)day);
            }
            return output.ToString();
        }

        public static WeeklyScheduleTime[] ParseFromNvc(NameValueCollection nvc)
        {
            if (nvc == null) { return new WeeklyScheduleTime[0]; }
            List<WeeklyScheduleTime> output = new List<WeeklyScheduleTime>();
            // Indexes are taken from the period keys present, so gaps in numbering and indexes
            // above the key count are tolerated; gaps are skipped rather than ending the loop.
            foreach (var num in WebApiHelper.GetIndicesFromNvc(nvc, "WeeklySchedule_Period_"))
            {
                var periodKey = $"WeeklySchedule_Period_{num}";
                var daysKey = $"WeeklySchedule_Days_{num}";
                var timesKey = $"WeeklySchedule_Times_{num}";

                // Only the first value of each key is used. When no value comes back,
                // FirstOrDefault gives null, which ParseDays and ParseTimes treat as empty.
                var periodVal = WebApiHelper.GetValuesFromNvc(nvc, periodKey).FirstOrDefault();
                var daysVal = WebApiHelper.GetValuesFromNvc(nvc, daysKey).FirstOrDefault();
                var timesVal = WebApiHelper.GetValuesFromNvc(nvc, timesKey).FirstOrDefault();

                int period = -1;
                // TryParse writes 0 on failure and overwrites the -1, so a missing or non-numeric
                // period reaches the check below as 0.
                int.TryParse(periodVal, out period);
                var days = ParseDays(daysVal);
                var times = ParseTimes(timesVal);

                // Example: WeeklySchedule_Period_2=2, WeeklySchedule_Days_2=1,5 and
                // WeeklySchedule_Times_2=17:30,09:00 give Period 2, Days 1,5 and Times
                // 09:00,17:30. A zero period, or no valid day or time, drops the entry.
                if (period >= 1 && days.Length >= 1 && times.Length >= 1)
                {
                    // Id and ScheduleId are left null here.
                    var weeklyScheduleTime = new WeeklyScheduleTime() { Period = period, ArrayOfDays = days, ArrayOfTimes = times };
                    output.Add(weeklyScheduleTime);
                }
            }
            return output.ToArray();
        }
    }
}
