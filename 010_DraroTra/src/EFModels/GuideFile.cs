/*
 * Entity row describing a guide file: name, description, size, created and modified times and
 * users, and the ProductionLayoutId it is tied to.
 */
using System;

namespace DraroTra.EFModels
{
    public class GuideFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string ProductionLayoutId { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
    }
}
