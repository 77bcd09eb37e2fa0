/*
 * Ties an OutputId to both a ModelId and a SliceUid under a string Id; all three links start null.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ModelSliceOutputs
    {
        public string Id { get; set; }
        public string SliceUid { get; set; } = null!;
        public string ModelId { get; set; } = null!;
        public string OutputId { get; set; } = null!;
    }
}
