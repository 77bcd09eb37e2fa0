/*
 * Entity row describing an external scene with its name, description, file size, and created and
 * modified times.
 */
using System;

namespace DraroTra.EFModels
{
    public class ExternalScene
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
