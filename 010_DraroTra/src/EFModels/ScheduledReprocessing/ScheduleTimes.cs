/*
 * Base for schedule time entries. The times are stored in Times as sorted HH:mm text joined by
 * commas, and ArrayOfTimes converts them on every get and set through ParseTimes and
 * GetTimesString. Each read builds a new array, so changing its elements leaves the stored text
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WindowsService")]
namespace DraroTra.EFModels.ScheduledReprocessing
{
    public abstract class ScheduleTimes
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }

        [Column]
        internal string Times { get; set; }

        [NotMapped]
        public TimeSpan[] ArrayOfTimes { get { return ParseTimes(Times); } set { Times = GetTimesString(value); } }

        internal static TimeSpan[] ParseTimes(string input)
        {
            List<TimeSpan> supportedTimes = new List<TimeSpan>();
            foreach(var possibleTimeString in (input ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TimeSpan time;
                if (TimeSpan.TryParse(possibleTimeString, out time))
                {
                    // Only times within one day are kept: -01:00, or 1.02:00 (26 hours), parses
                    // but is dropped. Text that fails to parse is skipped silently, and duplicates
                    // are kept.
                    if (time.TotalHours >= 0 && time.TotalHours < 24)
                    {
                        supportedTimes.Add(time);
                    }
                }
            }
            return supportedTimes.OrderBy(a => a.TotalSeconds).ToArray();
        }

        internal static string GetTimesString(TimeSpan[] times)
        {
            StringBuilder output = new StringBuilder();
            // A null array makes OrderBy throw here.
            foreach (TimeSpan time in times.OrderBy(a => a.TotalSeconds).ToArray())
            {
                if (time.TotalHours >= 0 && time.TotalHours < 24)
                {
                    if (output.Length > 0) { output.Append(","); }
                    // Seconds are not written, so 08:00:45 is stored as 08:00 and read back as
                    // 08:00. Input in the order 14:30, 08:05 becomes 08:05,14:30.
                    output.AppendFormat("{0:D2}:{1:D2}", time.Hours, time.Minutes);
                }
            }
            return output.ToString();
        }
    }
}
