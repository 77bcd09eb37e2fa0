/*
 * Logs one scheduled check of a SubscriptionId at CheckDateTime, under a string Id.
 */
using System;

namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterNodeSubscriptionScheduledCheckLog
    {
        public string Id { get; set; }
        public string SubscriptionId { get; set; }
        public DateTime CheckDateTime { get; set; }
    }
}
