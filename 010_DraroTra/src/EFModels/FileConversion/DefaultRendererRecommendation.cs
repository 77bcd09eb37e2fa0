/*
 * Holds a Name and Value string pair under a string Id.
 */
namespace DraroTra.EFModels.FileConversion
{
    public class DefaultRendererRecommendation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
