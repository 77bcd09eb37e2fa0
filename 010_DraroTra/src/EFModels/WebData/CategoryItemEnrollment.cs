/*
 * Link row enrolling a category item into a category by their ids.
 */
namespace DraroTra.EFModels.WebData
{
    public class CategoryItemEnrollment
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public int CategoryItemId { get; set; }
    }
}
