// Stand-in for TpmLib's TPM master models: the TPM job server is not here; 010 names the type and calls none of its members.
namespace TPM.MiddleLayer.TPMMaster.Models
{
    /// <summary>A user process defined on the TPM server.</summary>
    public class Process
    {
    }
}
