using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// Input file of a TPM conversion request: who asked, when, and what the file is.
    /// </summary>
    public class TpmInputInfo
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string RequestedBy { get; set; }
        public DateTime? RequestDateTime { get; set; }
    }
}
