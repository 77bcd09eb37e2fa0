using System;

namespace DraroTra.EFModels.Licensing
{
    /// <summary>
    /// A licensing customer and its contact.
    /// </summary>
    public class Customer
    {
        public string Id { get; set; }
        public string CompanyName { get; set; }
        public string ContactName { get; set; }
        public string EmailAddress { get; set; }
    }
}
