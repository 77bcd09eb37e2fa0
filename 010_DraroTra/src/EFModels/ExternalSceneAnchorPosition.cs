/*
 * Entity row for a named anchor in an external scene, linked by ExternalSceneId, holding an X/Y/Z
 * position and an X/Y/Z rotation as doubles.
 */
namespace DraroTra.EFModels
{
    public class ExternalSceneAnchorPosition
    {
        public string Id { get; set; }
        public string ExternalSceneId { get; set; }
        public string Name { get; set; }
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
        public double RotX { get; set; }
        public double RotY { get; set; }
        public double RotZ { get; set; }
    }
}
