/*
 * Records when the file with an ImanFileUID was downloaded from a SiteUrl, under a string Id.
 */
using System;

namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterNodeDownload
    {
        public string Id { get; set; }
        public string SiteUrl { get; set; }
        public string ImanFileUID { get; set; }
        public DateTime DownloadDateTime { get; set; }
    }

}
