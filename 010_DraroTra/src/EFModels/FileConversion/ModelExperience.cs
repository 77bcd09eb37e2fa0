/*
 * Pairs a ModelId with an ExperienceId under an int Id; null! leaves both null until set.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ModelExperience
    {
        public int Id { get; set; }
        public string ModelId { get; set; } = null!;
        public string ExperienceId { get; set; } = null!;
    }
}
