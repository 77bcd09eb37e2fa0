/*
 * Describes a Cd by Id, Name and InstallationPath, with a non-nullable ReleaseDate.
 */
using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    public class TheoremCd
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string InstallationPath { get; set; }
        public DateTime ReleaseDate { get; set; }
    }
}
