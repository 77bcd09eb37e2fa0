/*
 * Immutable description of a user process: local and global names, priority, private flag and
 * options value, all set once through the constructor.
 */
namespace DraroTra.Logic.TpmSocket.Models
{
    public class UserProcess
    {
        public UserProcess(string name, string globalName, int priority, bool isPrivate, int options)
        {
            Name = name;
            GlobalName = globalName;
            Priority = priority;
            IsPrivate = isPrivate;
            Options = options;
        }

        public string Name { get; }
        public string GlobalName { get; }
        public int Priority { get; }
        public bool IsPrivate { get; }
        public int Options { get; }
    }
}
