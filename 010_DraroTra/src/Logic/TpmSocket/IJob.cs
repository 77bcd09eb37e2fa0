/*
 * Contract for one job record: identity and owner, process name and stage, timing, priority,
 * source and output files, status and failure details, and CPU usage figures. Every member is a
 * read-write property, so an implementation can be filled in field by field.
 */
using System;

namespace DraroTra.Logic.TpmSocket
{
    /// <summary>
    /// Encapsulates the information about a job.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Job ID
        /// </summary>
        int Id { get; set; }
        string UserName { get; set; }
        int ClientId { get; set; }
        string Name { get; set; }
        string Stage { get; set; }
        int TimesFailed { get; set; }
        /// <summary>
        /// The timestamps are nullable, so an unset time is null rather than a default DateTime.
        /// </summary>
        DateTime? TimeSubmitted { get; set; }
        int TimeInQueue { get; set; }
        DateTime? TimeStarted { get; set; }
        int Duration { get; set; }
        DateTime? TimeCompleted { get; set; }
        int Priority { get; set; }
        string Protect { get; set; }
        string SourceFileName { get; set; }
        int SourceFileSize { get; set; }
        string OutputFileName { get; set; }
        int OutputFileSize { get; set; }
        int Options { get; set; }
        bool IsLocked { get; set; }
        string Notes { get; set; }
        bool IsPriorityScheduled { get; set; }

        string Status { get; set; }
        DateTime? TimeAttemptStart { get; set; }
        DateTime? TimeAttemptFinished { get; set; }
        int ShutdownCount { get; set; }
        int TimesPreempted { get; set; }
        string ReasonFailed { get; set; }
        string HostServer { get; set; }
        string Accelerators { get; set; }
        string Error { get; set; }
        float CpuUsageMin { get; set; }
        float CpuUsageRecentAvg { get; set; }
        float CpuUsageTotalAvg { get; set; }

    }
}
