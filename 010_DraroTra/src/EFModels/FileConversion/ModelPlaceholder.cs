using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// A model entry that stands for an input file not yet converted.
    /// </summary>
    public class ModelPlaceholder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
