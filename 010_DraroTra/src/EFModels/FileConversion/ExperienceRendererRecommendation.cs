/*
 * Pairs an ExperienceId with a RendererRecommendationId under an int Id; both are nullable strings
 * and start null.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ExperienceRendererRecommendation
    {
        public int Id { get; set; }
        public string? ExperienceId { get; set; } = null!;
        public string? RendererRecommendationId { get; set; } = null!;
    }
}
