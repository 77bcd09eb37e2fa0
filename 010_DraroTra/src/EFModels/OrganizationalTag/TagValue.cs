/*
 * Names and describes one value under a TagKey, linked by TagKeyId; ModelTag refers to it by
 * TagValueId.
 */
namespace DraroTra.EFModels.OrganizationalTag
{
    public class TagValue
    {
        public string Id { get; set; }
        public string TagKeyId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
