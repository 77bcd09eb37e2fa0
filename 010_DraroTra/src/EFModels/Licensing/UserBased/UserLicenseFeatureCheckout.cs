/*
 * Records that a UserId checked out a Feature on a MachineId at DateTime; CheckinKey is optional,
 * and UserLicenseFeatureRetainedCheckout derives from this type.
 */
using System;

namespace DraroTra.EFModels.Licensing.UserBased
{
    public class UserLicenseFeatureCheckout
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Feature { get; set; }
        public string MachineId { get; set; }
        public DateTime DateTime { get; set; }

        public string? CheckinKey { get; set; }
    }
}
