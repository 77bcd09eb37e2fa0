/*
 * Builds every setting once, in the constructor, from environment variables, with fallbacks for
 * the separators and the port. The port variable holds "port@host": the part before the first '@'
 * becomes Port, and any non-blank part after it becomes Host.
 */
using System;
using System.Linq;

namespace DraroTra.Logic.TpmSocket.Models
{
    /// <summary>
    /// Encapsulates the settings read from environment variables.
    /// </summary>
    public class Settings : ISettings
    {
        const string ENV_TPM_DIR = "TPM_DIR";
        const string ENV_MS_DIR = "TPM_MASTER_SERVER_DIR";
        const string ENV_ITEM_SEPARATOR = "TPM_ITEM_SEP";
        const string ENV_LIST_SEPARATOR = "TPM_LIST_SEP";
        const string ENV_MS_PROCESS_OUT = "TPM_PROC_OUT_DIR";
        const string ENV_MS_PORT_SERVER = "TPM_PORT_SERVER";

        public Settings()
        {
            int i;
            // The variable holds a character code, not the character itself: "44" gives ','. A
            // missing or non-numeric value falls back to 59.
            if (!int.TryParse(Environment.GetEnvironmentVariable(ENV_ITEM_SEPARATOR), out i))
                i = 59;     // ';'
            this.ItemSeparator = (char)i;
            if (!int.TryParse(Environment.GetEnvironmentVariable(ENV_LIST_SEPARATOR), out i))
                i = 10;     // NewLine
            this.ListSeparator = (char)i;
            string sPortServer = Environment.GetEnvironmentVariable(ENV_MS_PORT_SERVER);
            // Examples: "7010@mastersrv" gives Port 7010 and Host "mastersrv". "7010" alone has no
            // '@', so it falls back to 7007 and leaves Host null. "abc@mastersrv" keeps that host
            // but uses port 7007.
            if (string.IsNullOrEmpty(sPortServer) || !sPortServer.Contains("@"))
            {
                i = 7007;
            }
            else
            {
                if (!int.TryParse(sPortServer.Substring(0, sPortServer.IndexOf('@')), out i))
                    i = 7007;
            }
            Port = i;
            // Host stays null when nothing but whitespace follows the '@'; the socket classes then
            // fall back to the local machine name.
            if (!string.IsNullOrEmpty(sPortServer) && sPortServer.Contains("@"))
            {
                int ptr = sPortServer.IndexOf('@');
                if (ptr + 1 < sPortServer.Length)
                {
                    var host = sPortServer.Substring(ptr + 1);
                    if (!string.IsNullOrWhiteSpace(host))
                    {
                        Host = host;
                    }
                }
            }
            this.TPMProcessOutput = Environment.GetEnvironmentVariable(ENV_MS_PROCESS_OUT);
            this.MasterDir = Environment.GetEnvironmentVariable(ENV_MS_DIR);
            this.TPMDir = Environment.GetEnvironmentVariable(ENV_TPM_DIR);
        }

        public string WebUrl { get; }

        public string WebPath { get; }

        public string DataPath { get; }

        public char ItemSeparator { get; }
        /// <summary>
        /// The single item separator as a string, for use with string.Join.
        /// </summary>
        public string ItemSeparators => ItemSeparator.ToString();

        public char ListSeparator { get; }
        /// <summary>
        /// Fixed to a tab; unlike the other separators it is not read from the environment.
        /// </summary>
        public char SubItemSeparator => '\t';

        public string Host { get; }

        public int Port { get; }

        public string ProcessInPath { get; }

        public string TPMProcessOutput { get; }

        public string TPMDir { get; }

        public string MasterDir { get; }
    }
}
