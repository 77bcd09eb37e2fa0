using System;

namespace TDPManager.TDP
{
    /// <summary>
    /// Implementation of IPackageEntry.
    /// </summary>
    class PackageEntry: IPackageEntry
    {
        readonly private string _name;
        readonly private string _size;
        readonly private string _lastModified;
        readonly private bool _isDirectory;

        public PackageEntry(string name, long size, DateTime modified, bool isDirectory)
        {
            _name = name;
            // Sizes are whole kilobytes rounded down, with anything under 1024 bytes shown as 1
            // KB; for example 1500 bytes gives "1 KB" and 5000 gives "4 KB". Directories get an
            // empty size.
            _size = isDirectory ? "" : ((size < 1024) ? 1 : size / 1024).ToString() + " KB";
            // Formatted once at construction using the current culture's short date and time
            // patterns.
            _lastModified = modified.ToShortDateString() + " " + modified.ToShortTimeString();
            _isDirectory = isDirectory;
        }

        /// <summary>
        /// The entry's name.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// The entry's size in bytes.
        /// </summary>
        public string Size
        {
            get { return _size; }
        }

        /// <summary>
        /// The entry's last modify date.
        /// </summary>
        public string LastModified
        {
            get { return _lastModified; }
        }

        public bool IsDirectory
        {
            get { return _isDirectory; }
        }
    }
}
