/*
 * Subscribes a ModelId to one node on a SiteUrl, named by UID and item fields, for a TcUserId. It
 * keeps who added it and when, an active window with an Enabled flag, and the latest scheduled
 * check with its result text.
 */
using System;

namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterNodeSubscription
    {
        public string Id { get; set; }
        public string TcUserId { get; set; }
        public DateTime AddedDateTime { get; set; }
        public string AddedBy { get; set; }
        public string SiteUrl { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string ItemUID { get; set; }
        public string ItemID { get; set; }
        public string ItemRev { get; set; }
        public string ItemRevUID { get; set; }
        public string ModelId { get; set; }
        public DateTime StartDate { get; set; }
        /// <summary>
        /// EndDate is nullable, so the window may have no end, while StartDate always holds a
        /// value.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LatestScheduledCheck { get; set; }
        public string LatestScheduledCheckResult { get; set; }
    }
}
