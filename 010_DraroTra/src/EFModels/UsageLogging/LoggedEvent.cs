/*
 * Logged usage event row: name, category, supplied data, integer importance, time, whether a user
 * acted, and that user's id.
 */
using System;

namespace DraroTra.EFModels.UsageLogging
{
    public class LoggedEvent
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public string SuppliedData { get; set; }

        public int Importance { get; set; }

        public DateTime DateTime { get; set; }

        public bool IsUserAction { get; set; }

        public string UserId { get; set; }
    }
}
