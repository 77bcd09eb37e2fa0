using System;

namespace DraroTra.EFModels.Teamcenter
{
    /// <summary>
    /// A root node (by uid) of a Teamcenter server.
    /// </summary>
    public class TeamcenterServerRootUid
    {
        public string Id { get; set; }
        public string TeamcenterServerId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Uid { get; set; }
    }
}
