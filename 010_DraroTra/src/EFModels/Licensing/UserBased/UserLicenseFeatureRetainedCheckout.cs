/*
 * Extends a checkout with an Expiry time and a SaveFileLocation string, and inherits every
 * checkout property.
 */
using System;

namespace DraroTra.EFModels.Licensing.UserBased
{
    public class UserLicenseFeatureRetainedCheckout : UserLicenseFeatureCheckout
    {
        public DateTime Expiry { get; set; }
        public string SaveFileLocation { get; set; }
    }
}
