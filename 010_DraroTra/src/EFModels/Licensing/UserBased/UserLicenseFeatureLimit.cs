/*
 * Holds MaxDevices for one UserId and Feature pair; as an int, it reads 0 when unset.
 */
namespace DraroTra.EFModels.Licensing.UserBased
{
    public class UserLicenseFeatureLimit
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Feature { get; set; }
        public int MaxDevices { get; set; }
    }
}
