/*
 * Named category item row with an integer id and a free-text type.
 */
namespace DraroTra.EFModels.WebData
{
    public class CategoryItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
