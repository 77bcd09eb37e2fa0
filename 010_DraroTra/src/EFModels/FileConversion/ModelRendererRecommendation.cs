/*
 * Pairs a ModelId with a RendererRecommendationId under an int Id; both are nullable strings and
 * start null.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class ModelRendererRecommendation
    {
        public int Id { get; set; }
        public string? ModelId { get; set; } = null!;
        public string? RendererRecommendationId { get; set; } = null!;
    }
}
