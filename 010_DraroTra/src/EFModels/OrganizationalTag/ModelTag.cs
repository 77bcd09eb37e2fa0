/*
 * Attaches one TagValueId to a ModelId; Id is a nullable string.
 */
namespace DraroTra.EFModels.OrganizationalTag
{
    public class ModelTag
    {
        public string? Id { get; set; }
        public string ModelId { get; set; }
        public string TagValueId { get; set; }
    }
}
