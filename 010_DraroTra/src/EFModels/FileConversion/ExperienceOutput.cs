/*
 * Pairs an ExperienceId with an OutputId under an int Id; null! leaves both null until set.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ExperienceOutput
    {
        public int Id { get; set; }
        public string ExperienceId { get; set; } = null!;
        public string OutputId { get; set; } = null!;
    }
}
