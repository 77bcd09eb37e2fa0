/*
 * Carries four settable string properties, Name, Email, MachineType and MachineId, with no logic
 * of its own.
 */
using System.Web;

namespace DraroTra.Logic
{
    public class MultiUserSessionConnectedUser
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string MachineType { get; set; }
        public string MachineId { get; set; }

    }
}
