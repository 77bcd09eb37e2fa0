/*
 * Records, for one SubscriptionId, the ImanFileUID seen and the DateTime of that change.
 */
using System;

namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterNodeSubscriptionFileChange
    {
        public string Id { get; set; }
        public string SubscriptionId { get; set; }
        public DateTime DateTime { get; set; }
        public string ImanFileUID { get; set; }
    }

}
