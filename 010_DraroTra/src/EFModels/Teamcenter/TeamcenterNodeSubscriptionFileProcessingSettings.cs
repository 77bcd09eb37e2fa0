/*
 * Holds the Tpm process, option string, user-supplied options and server options for one
 * SubscriptionId, the same fields as the schedule processing settings.
 */
namespace DraroTra.EFModels.Teamcenter
{
    public class TeamcenterNodeSubscriptionFileProcessingSettings
    {
        public string Id { get; set; }
        public string SubscriptionId { get; set; }
        public string TpmProcess { get; set; }
        public string TpmOptionString { get; set; }
        public string UserSuppliedOptions { get; set; }
        public string ServerOptions { get; set; }
    }
}
