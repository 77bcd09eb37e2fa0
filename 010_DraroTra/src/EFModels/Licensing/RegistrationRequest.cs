/*
 * Records a request made at RequestDate by a UserName for a CustomerId, with optional MachineId,
 * LicenceType, MachineType and LicenseId values that may stay null.
 */
using System;

namespace DraroTra.EFModels.Licensing
{
    public class RegistrationRequest
    {
        public int Id { get; set; }
        public DateTime RequestDate { get; set; }
        public string? MachineId { get; set; }
        public string? LicenceType { get; set; }
        public string? MachineType { get; set; }
        public string UserName { get; set; } = null!;
        public string CustomerId { get; set; } = null!;
        public string? LicenseId { get; set; } = null!;
        

    }
}
