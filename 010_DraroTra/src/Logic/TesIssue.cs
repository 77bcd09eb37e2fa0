using System.Web;

namespace DraroTra.Logic
{
    /// <summary>
    /// Describes an issue a class wants to report to the front-end.
    /// Should contian basic info. If required for things like TPM problems this could include guides
    /// as to recitify the problem.
    /// </summary>
    public class TesIssue
    {
        /// <summary>
        /// The name of the issue.
        /// </summary>
        public string Name;

        /// <summary>
        /// A breif description of what the issue is.
        /// </summary>
        public string Description;

        /// <summary>
        /// Any repercussions to the user as a result of this.
        /// </summary>
        public string Repercussions;

        /// <summary>
        /// Any suggestions as to resolve the issue.
        /// </summary>
        public string Resolution;

        /// <summary>
        /// Create default issue object.
        /// </summary>
        public TesIssue()
        {
        }

        /// <summary>
        /// Create issue object with basic info.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="resolution"></param>
        /// <param name="repercussions"></param>
        public TesIssue(string name, string description, string resolution, string repercussions)
        {
            // The argument order is name, description, resolution, repercussions, which differs
            // from the field order. Watch this when calling positionally.
            Name = name;
            Description = description;
            Repercussions = repercussions;
            Resolution = resolution;
        }
    }
}
