/*
 * A licence issued to a CustomerId for a MachineId, with issue and expiry times, an issuer, an
 * Enabled flag and optional request details.
 */
using System;

namespace DraroTra.EFModels.Licensing
{
    public class CustomerMachineLicence
    {
        public string Id { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string IssuedBy { get; set; }
        public string CustomerId { get; set; }
        public string MachineId { get; set; }
        public string? RequestId { get; set; }
        public string? Description { get; set; }
        public string? RequestAcceptedReason { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Nullable, unlike IssueDate and ExpiryDate, so either of these may be absent.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }
        public DateTime? LastCheckoutDate { get; set; }
    }
}
