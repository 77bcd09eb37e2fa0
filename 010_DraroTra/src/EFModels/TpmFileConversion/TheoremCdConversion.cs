/*
 * Links a TheoremCdId with a TheoremConversionId under an int Id.
 */
namespace DraroTra.EFModels.TpmFileConversion
{
    public class TheoremCdConversion
    {
        public int Id { get; set; }
        public string TheoremCdId { get; set; }
        public string TheoremConversionId { get; set; }
    }
}
