/*
 * Maps a UserId to a TcUserId under an int Id; both start null.
 */
namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterUserId
    {
        public int Id { get; set; }
        public string UserId { get; set; } = null!;
        public string TcUserId { get; set; } = null!;
    }

}
