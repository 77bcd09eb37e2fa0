/*
 * Holds one Name and Value string pair belonging to a QrCodeImageTargetId.
 */
namespace DraroTra.EFModels.QrCodes
{
    public class QrCodeImageTargetProperty
    {
        public string Id { get; set; }
        public string QrCodeImageTargetId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
