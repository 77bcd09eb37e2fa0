using System;

namespace DraroTra.EFModels.Azure
{
    /// <summary>
    /// A model converted for remote rendering and the blob it is stored in.
    /// </summary>
    public class RemoteRenderableModel
    {
        public string Id { get; set; }
        public string ModelId { get; set; }
        public string StorageAccountName { get; set; }
        public string ContainerName { get; set; }
        public string BlobName { get; set; }
        public string SasUrl { get; set; }
        public DateTime? SasUrlExpiryDate { get; set; }
    }
}
