using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    /// <summary>
    /// An installed CAD application that conversions can run.
    /// </summary>
    public class CadApplication
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ApplicationFamilyName { get; set; }
        public string VendorName { get; set; }
        public string InstallationPath { get; set; }
        public DateTime? ReleaseDate { get; set; }
    }
}
