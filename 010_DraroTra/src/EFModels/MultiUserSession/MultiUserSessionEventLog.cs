/*
 * Logs one named event for a session instance, with a Category, raw SuppliedData text, a time and
 * a UserId; IsUserAction separates user actions from other events.
 */
using System;

namespace DraroTra.EFModels.MultiUserSession
{
    public class MultiUserSessionEventLog
    {
        public string Id { get; set; }
        public string SessionInstanceId { get; set; }
        public string SessionName { get; set; }
        public DateTime DateTime { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string SuppliedData { get; set; }
        public bool IsUserAction { get; set; }
        public string UserId { get; set; }
    }
}
