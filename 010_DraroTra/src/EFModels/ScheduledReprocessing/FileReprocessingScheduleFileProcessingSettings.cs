/*
 * Holds the Tpm process, option string, user-supplied options and server options for one
 * ScheduleId; FileConversionLog records the same four fields.
 */
namespace DraroTra.EFModels.ScheduledReprocessing
{
    public class FileReprocessingScheduleFileProcessingSettings
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }
        public string TpmProcess { get; set; }
        public string TpmOptionString { get; set; }
        public string UserSuppliedOptions { get; set; }
        public string ServerOptions { get; set; }
    }
}
