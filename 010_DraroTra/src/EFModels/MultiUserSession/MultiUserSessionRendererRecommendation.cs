/*
 * Links a session, by both name and instance id, to a RendererRecommendationId under an int Id.
 */
namespace DraroTra.EFModels.MultiUserSession
{
    public class MultiUserSessionRendererRecommendation
    {
        public int Id { get; set; }
        public string SessionName { get; set; }
        public string SessionInstanceId { get; set; }
        public string RendererRecommendationId { get; set; }
    }
}
