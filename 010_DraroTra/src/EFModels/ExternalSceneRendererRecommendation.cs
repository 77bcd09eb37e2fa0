/*
 * Link row joining an external scene id to a renderer recommendation id.
 */
namespace DraroTra.EFModels
{
    public class ExternalSceneRendererRecommendation
    {
        public int Id { get; set; }
        public string ExternalSceneId { get; set; }
        public string RendererRecommendationId { get; set; }
    }
}
