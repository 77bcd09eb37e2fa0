/*
 * Names and describes a tag key, which TagValue refers to by TagKeyId.
 */
namespace DraroTra.EFModels.OrganizationalTag
{
    public class TagKey
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
