/*
 * Named part row belonging to the model identified by ModelId.
 */
namespace DraroTra.EFModels.WebData
{
    public class Part
    {
        public int Id { get; set; }
        public string ModelId { get; set; }
        public string Name { get; set; }
    }
}
