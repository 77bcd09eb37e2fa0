/*
 * Read-only settings contract giving web and data paths, the separator characters used to join
 * message fields, the master host and port, and process directories.
 */
namespace DraroTra.Logic.TpmSocket.Models
{
    public interface ISettings
    {
        string WebUrl { get; }
        string WebPath { get; }
        string DataPath { get; }

        char ItemSeparator { get; }
        string ItemSeparators { get; }
        char ListSeparator { get; }
        char SubItemSeparator { get; }

        string Host { get; }
        int Port { get; }

        string ProcessInPath { get; }
        string TPMProcessOutput { get; }
        string TPMDir { get; }
        string MasterDir { get; }
    }
}
