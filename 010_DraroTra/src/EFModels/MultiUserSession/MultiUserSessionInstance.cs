using System;

namespace DraroTra.EFModels.MultiUserSession
{
    /// <summary>
    /// One run of a multi-user session; EndTime stays null while it runs.
    /// </summary>
    public class MultiUserSessionInstance
    {
        public string Id { get; set; }
        public string SessionName { get; set; }
        public string Type { get; set; }
        public int Port { get; set; }
        public string CreatorName { get; set; }
        public string CreatorUserId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
