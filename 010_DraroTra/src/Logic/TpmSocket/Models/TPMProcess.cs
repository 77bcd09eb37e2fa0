namespace DraroTra.Logic.TpmSocket.Models
{
    /// <summary>
    /// Use this class to represent a Process (Industrial or User) to which a job may be submitted.
    /// </summary>
    public class TPMProcess
    {
        public TPMProcess(string name, string stage, int priority, int options, bool isLocked)
        {
            Name = name;
            Stage = stage;
            Priority = priority;
            Options = options;
            IsLocked = isLocked;
        }

        /// <summary>
        /// The Name or unique ID for a Process.
        /// </summary>
        public string Name { get; }

        public string Stage { get; }

        public int Priority { get; }

        public int Options { get; }

        public bool IsLocked { get; }
    }
}
