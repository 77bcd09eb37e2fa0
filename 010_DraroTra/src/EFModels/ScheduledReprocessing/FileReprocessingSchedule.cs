/*
 * Schedules repeated reprocessing for an UploadedFileId and a ModelId between StartDate and an
 * optional EndDate, with an Enabled flag, the latest run's start and end times, and a
 * ModelRotationCount.
 */
using System;

namespace DraroTra.EFModels.ScheduledReprocessing
{
    public class FileReprocessingSchedule
    {
        public string Id { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string? ModifiedBy { get; set; }
        public string UploadedFileId { get; set; }
        public string ModelId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LatestRunStart { get; set; }
        public DateTime? LatestRunEnd { get; set; }
        public int ModelRotationCount { get; set; }
    }
}
