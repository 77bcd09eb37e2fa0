/*
 * Names one format revision by its family display and internal names, its own display and internal
 * names, a TsInstName and a Date.
 */
using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    public class TheoremFormatRevisionName
    {
        public string Id { get; set; }
        public string FamilyDisplayName { get; set; }
        public string FamilyInternalName { get; set; }
        public string DisplayName { get; set; }
        public string TsInstName { get; set; }
        public string InternalName { get; set; }
        public DateTime Date { get; set; }
    }
}
