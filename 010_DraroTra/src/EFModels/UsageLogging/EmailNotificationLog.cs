/*
 * Log row for one notification email: recipient user id and address, category, name, supplied data
 * and send time.
 */
using System;

namespace DraroTra.EFModels.UsageLogging
{
    public class EmailNotificationLog
    {
        public int Id { get; set; }

        public string ToUserId { get; set; }

        public string ToEmailAddress { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public string SuppliedData { get; set; }

        public DateTime SentDateTime { get; set; }
    }
}
