/*
 * Pairs a ModelId with an OutputId under an int Id, both starting null.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ModelOutput
    {
        public int Id { get; set; }
        public string ModelId { get; set; } = null!;
        public string OutputId { get; set; } = null!;
    }
}
