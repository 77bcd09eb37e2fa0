namespace TDPManager.TDP
{
    /// <summary>
    /// An entry in the package contents.
    /// </summary>
    public interface IPackageEntry
    {
        /// <summary>
        /// Props of an entry
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Exposed as display text rather than a number, so it cannot be used for size arithmetic.
        /// </summary>
        string Size { get; }
        string LastModified { get; }
        bool IsDirectory { get; }
    }
}
