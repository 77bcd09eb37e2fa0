/*
 * Entity row for a 360 viewer file: name, size, description, image info text, and created and
 * modified times and users.
 */
using System;

namespace DraroTra.EFModels
{
    public class _360ViewerFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long FileSize { get; set; }
        public string Description { get; set; }
        public string ImageInfo { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
    }
}
