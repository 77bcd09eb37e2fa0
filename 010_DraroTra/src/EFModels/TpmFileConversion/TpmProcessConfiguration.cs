using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    /// <summary>
    /// A named set of options for a TPM process.
    /// </summary>
    public class TpmProcessConfiguration
    {
        public string Id { get; set; }
        public string TpmProcessId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string OptionsString { get; set; }
    }
}
