/*
 * Named instance of a part, carrying both its PartId and its ModelId.
 */
namespace DraroTra.EFModels.WebData
{
    public class PartInstance
    {
        public int Id { get; set; }
        public string ModelId { get; set; }
        public int PartId { get; set; }
        public string Name { get; set; }
    }
}
