using System;

namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// A preference value that a client application of the given type reads.
    /// </summary>
    public class ClientApplicationPreference
    {
        public string Id { get; set; }
        public string ClientType { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
