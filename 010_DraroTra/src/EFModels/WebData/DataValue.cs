/*
 * String value row belonging to one category item through CategoryItemId.
 */
namespace DraroTra.EFModels.WebData
{
    public class DataValue
    {
        public int Id { get; set; }
        public int CategoryItemId { get; set; }
        public string Value { get; set; }
    }
}
