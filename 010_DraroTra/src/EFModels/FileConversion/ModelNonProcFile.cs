/*
 * Pairs a ModelId with a NonProcFileId under an int Id; null! leaves both null until set.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ModelNonProcFile
    {
        public int Id { get; set; }
        public string ModelId { get; set; } = null!;
        public string NonProcFileId { get; set; } = null!;
    }

}
