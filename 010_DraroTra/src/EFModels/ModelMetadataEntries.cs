/*
 * One metadata row for a model, keyed by ModelId, holding part, part instance, category, name,
 * value and type as strings.
 */
namespace DraroTra.EFModels
{
    public class ModelMetadataEntries
    {
        public int Id { get; set; }
        public string ModelId { get; set; }
        public string Part { get; set; }
        public string PartInstance { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }
}
