/*
 * Entity record of a TPM conversion process, with its name, description and options kept as one
 * string.
 */
using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    /// <summary>
    /// A TPM conversion process.
    /// </summary>
    public class TpmProcess
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string OptionsString { get; set; }
    }
}
