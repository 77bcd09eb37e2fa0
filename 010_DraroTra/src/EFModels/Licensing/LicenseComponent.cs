/*
 * Links a LicenseId to a LicenseableFeatureId under an int Id; both start null.
 */
namespace DraroTra.EFModels.Licensing
{
    public class LicenseComponent
    {
        public int Id { get; set; }
        public string LicenseId {  get; set; } = null!;
        public string LicenseableFeatureId { get; set; } = null!;
    }
}
