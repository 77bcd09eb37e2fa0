using System;

namespace DraroTra.EFModels.Teamcenter
{
    /// <summary>
    /// A Teamcenter server that models are taken from.
    /// </summary>
    public class TeamcenterServerDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SiteUrl { get; set; }
        public bool UseFsc { get; set; }
        public string FscUrl { get; set; }
    }
}
