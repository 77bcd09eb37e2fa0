/*
 * One Name and Value environment variable for a CadApplicationId; null! leaves all three null
 * until set.
 */
namespace DraroTra.EFModels.TpmFileConversion
{
    public class CadApplicationEnvironmentVariable
    {
        public int Id { get; set; }
        public string CadApplicationId { get; set; } = null!;
        public string Name { get; set; } = null!;

        public string Value { get; set; } = null!;
    }
}
