/*
 * Pairs an Input string with an Output string for one TpmProcessId, under an int Id.
 */
namespace DraroTra.EFModels.TpmFileConversion
{
    public class TpmProcessRequiredConversion
    {
        public int Id { get; set; }
        public string TpmProcessId { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }
    }
}
