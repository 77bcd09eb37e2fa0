/*
 * Link row attaching a data value to a part by their ids.
 */
namespace DraroTra.EFModels.WebData
{
    public class PartDataValueEnrollment
    {
        public int Id { get; set; }
        public int PartId { get; set; }
        public int DataValueId { get; set; }
    }
}
