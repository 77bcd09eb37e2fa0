/*
 * Links a ModelId and Name to an item's ItemUID, ItemID, ItemRev, ItemRevUID and ImanFileUID on a
 * SiteUrl.
 */
namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterModel
    {
        public int Id { get; set; }
        public string ModelId { get; set; }
        public string Name { get; set; }
        public string ItemUID { get; set; }
        public string ItemID { get; set; }
        public string ItemRev { get; set; }
        public string ItemRevUID { get; set; }
        public string ImanFileUID { get; set; }
        public string SiteUrl { get; set; }
    }
}
