/*
 * Keeps the LastHeartbeat time seen for one CheckoutId.
 */
using System;

namespace DraroTra.EFModels.Licensing.UserBased
{
    public class UserLicenseFeatureCheckoutHeartbeat
    {
        public string CheckoutId { get; set; }
        public DateTime LastHeartbeat { get; set; }
    }
}
