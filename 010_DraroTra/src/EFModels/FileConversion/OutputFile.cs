using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// A conversion output file stored on disk.
    /// </summary>
    public class OutputFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Filepath { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
