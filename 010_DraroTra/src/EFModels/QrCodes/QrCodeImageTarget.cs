using System;

namespace DraroTra.EFModels.QrCodes
{
    /// <summary>
    /// A QR code image target placed at an offset and rotation from the model or experience it points at.
    /// </summary>
    public class QrCodeImageTarget
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string TargetType { get; set; }
        public string TargetId { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
    }
}
