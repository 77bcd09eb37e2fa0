/*
 * Wraps an IPackageEntry for display: name, size and date pass through unchanged, while the root
 * and attach flags are held locally from the constructor. Setting either flag stores it and then
 * reports it, with the entry name, through the matching callback.
 */
using System;

namespace TDPManager.TDP
{
    /// <summary>
    /// Decorator of IPackageEntry for tracking package manifest changes.
    /// </summary>
    class PackageEntryVM
    {
        readonly private IPackageEntry _packageEntry;
        /// <summary>
        /// Both callbacks receive the entry name and the new flag value; neither setter checks for
        /// a change first, so every set calls them.
        /// </summary>
        Action<string, bool> _setRoot;
        Action<string, bool> _setAttached;

        bool _isRoot;
        bool _isAttached;

        public PackageEntryVM(IPackageEntry packageEntry, bool isRoot, bool isAttached, Action<string,bool> setRoot, Action<string,bool> setAttached)
        {
            _packageEntry = packageEntry;
            _isRoot = isRoot;
            _isAttached = isAttached;
            _setRoot = setRoot;
            _setAttached = setAttached;
        }

        /// <summary>
        /// The entry's name.
        /// </summary>
        public string Name
        {
            get { return _packageEntry.Name; }
        }

        /// <summary>
        /// The entry's size in bytes.
        /// </summary>
        public string Size
        {
            get { return _packageEntry.Size; }
        }

        /// <summary>
        /// The entry's last modify date.
        /// </summary>
        public string LastModified
        {
            get { return _packageEntry.LastModified; }
        }

        public bool IsRoot
        {
            get { return _isRoot; }
            set
            {
                _isRoot = value;
                // The local field changes before the callback runs, and stays changed whatever the
                // callback does.
                _setRoot(Name, _isRoot);
            }
        }

        public bool IsAttached
        {
            get { return _isAttached; }
            set
            {
                _isAttached = value;
                _setAttached(Name, _isAttached);
            }
        }
    }
}
