using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// One received chunk of a file uploaded in parts, with the form data sent beside it.
    /// </summary>
    public class UploadedFileChunk
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public long RangeFrom { get; set; }
        public long RangeTo { get; set; }
        public DateTime ReceiveDate { get; set; }
        public string UserId { get; set; }
        public string FormData { get; set; }
        public string UploadInstanceId { get; set; }
    }
}
