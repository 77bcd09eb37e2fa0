/*
 * Named category row for web data, keyed by an integer id.
 */
namespace DraroTra.EFModels.WebData
{
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
