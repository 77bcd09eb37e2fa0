/*
 * Holds the same pair of ids as TheoremCdConversion, kept as a separate preference record.
 */
namespace DraroTra.EFModels.TpmFileConversion
{
    public class TheoremConversionCdPreference
    {
        public int Id { get; set; }
        public string TheoremCdId { get; set; }
        public string TheoremConversionId { get; set; }
    }
}
