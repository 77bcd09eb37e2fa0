/*
 * Assigns an int Number to one ModelId within a ScheduleId.
 */
namespace DraroTra.EFModels.ScheduledReprocessing
{
    public class FileReprocessingScheduleModelRotation
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }
        public string ModelId { get; set; }
        public int Number { get; set; }
    }
}
