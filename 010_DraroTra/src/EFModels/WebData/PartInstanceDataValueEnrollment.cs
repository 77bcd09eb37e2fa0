/*
 * Link row attaching a data value to a part instance by their ids.
 */
namespace DraroTra.EFModels.WebData
{
    public class PartInstanceDataValueEnrollment
    {
        public int Id { get; set; }
        public int PartInstanceId { get; set; }
        public int DataValueId { get; set; }
    }
}
