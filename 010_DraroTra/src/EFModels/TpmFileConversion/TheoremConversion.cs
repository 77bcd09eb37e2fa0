using System;

namespace DraroTra.EFModels.TpmFileConversion
{
    /// <summary>
    /// A conversion from the Input format to the Output format.
    /// </summary>
    public class TheoremConversion
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }
    }
}
