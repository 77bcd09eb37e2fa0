using System;

namespace DraroTra.EFModels.Licensing
{
    /// <summary>
    /// A customer machine that licences are issued for.
    /// </summary>
    public class Machine
    {
        public string Id { get; set; }
        public string CustomerId { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }
}
