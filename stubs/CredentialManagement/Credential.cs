// Stand-in for CredentialManagement's Credential: Windows Credential Manager is not here, so no stored credential is found.
using System;

namespace CredentialManagement
{
    public class Credential : IDisposable
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }

        /// <summary>Reads the credential stored for Target; none is stored on this machine.</summary>
        public bool Load() { return false; }

        public void Dispose() { }
    }
}
