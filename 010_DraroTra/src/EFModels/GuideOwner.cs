/*
 * Link row recording that a user id owns a guide id.
 */
namespace DraroTra.EFModels
{
    public class GuideOwner
    {
        public int Id { get; set; }
        public string GuideId { get; set; }
        public string UserId { get; set; }
    }
}
