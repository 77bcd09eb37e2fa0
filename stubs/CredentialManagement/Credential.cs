// Stand-in for CredentialManagement's Credential (Windows Credential Manager): the user's credentials are lines of a plain file.
using System;
using System.IO;
using System.Linq;

namespace CredentialManagement
{
    public class Credential : IDisposable
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }

        /// <summary>The store: CredentialManagement/credentials.txt in the user's application data folder (%APPDATA%,
        /// ~/.config under Mono), one credential a line: target, user name and password, separated by tabs.</summary>
        static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialManagement", "credentials.txt");

        /// <summary>Reads the credential stored for Target (target names are matched ignoring case, as Windows does).</summary>
        public bool Load()
        {
            string[] found = File.Exists(StorePath) ? File.ReadAllLines(StorePath).Select(l => l.Split('\t')).FirstOrDefault(f => f.Length == 3 && string.Equals(f[0], Target, StringComparison.OrdinalIgnoreCase)) : null;
            if (found == null)
                return false;
            Username = found[1];
            Password = found[2];
            return true;
        }

        public void Dispose() { }
    }
}
