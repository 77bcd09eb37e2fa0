using System;
using System.IO;

namespace TDPManager.TDP
{
    /// <summary>
    /// A manifest that describes a given package.
    /// </summary>
    interface IPackageManifest
    {
        /// <summary>
        /// Addtional ways to acccess the columns.
        /// </summary>
        void AddEntry(string name, bool isRoot, bool save = true);
        /// <summary>
        /// Flags are looked up by entry name, so names act as keys and should be unique within a
        /// package.
        /// </summary>
        bool IsRoot(string name);
        /// <summary>
        /// Attached is kept separately from root; one name may hold either flag.
        /// </summary>
        bool IsAttached(string name);

        /// <summary>
        /// Removes an entry from the internal list.
        /// </summary>
        /// <param name="name">Name of the entry as required.</param>
        void Remove(string name);

        /// <summary>
        /// Saves the manifest to a given stream.
        /// </summary>
        /// <param name="writeStream">Faux stream intended for writing.</param>
        void Save(Stream writeStream);

        /// <summary>
        /// Save a file to a specified location. Save overload.
        /// </summary>
        /// <param name="file">Filename to write to.</param>
        void Save(string file);

        /// <summary>
        /// Sets the given named file as a root file.
        /// </summary>
        /// <param name="name">File name to set.</param>
        /// <param name="isRoot">True to ste as root, false to reset.</param>
        void SetRoot(string name, bool isRoot);

        /// <summary>
        /// Sets the given named file as an attached file.
        /// </summary>
        /// <param name="name">File name to set.</param>
        /// <param name="isAttached">True to ste as attached, false to reset.</param>
        void SetAttached(string name, bool isAttached);

        /// <summary>
        /// Obtains the root files as a string array.
        /// </summary>
        string[] GetRootFiles();

        /// <summary>
        /// A modified handler to support model operations.
        /// </summary>
        event Action ModifiedHandler;
    }
}
