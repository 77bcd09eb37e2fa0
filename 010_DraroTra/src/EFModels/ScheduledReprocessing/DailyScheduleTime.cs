/*
 * Adds an int Period to the comma-separated Times handling inherited from ScheduleTimes.
 */
namespace DraroTra.EFModels.ScheduledReprocessing
{
    public class DailyScheduleTime : ScheduleTimes
    {
        public int Period { get; set; }
    }
}
