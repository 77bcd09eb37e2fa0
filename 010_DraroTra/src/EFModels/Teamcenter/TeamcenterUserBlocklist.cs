/*
 * One UserId entry of the blocklist, under an int Id.
 */
namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterUserBlocklist
    {
        public int Id { get; set; }
        public string UserId { get; set; } = null!;
    }
}
