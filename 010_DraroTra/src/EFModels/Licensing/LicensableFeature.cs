/*
 * Names and describes one feature under a nullable string Id.
 */
namespace DraroTra.EFModels.Licensing
{
    public class LicensableFeature
    {
        public string? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
