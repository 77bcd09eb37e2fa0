using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace TDPManager.TDP
{
    /// <summary>
    /// Implementation of IPackageManifest.
    /// </summary>
    class PackageManifest: IPackageManifest
    {
        public const string NAME = "manifest.xml";

        /// <summary>
        /// Raised after any change to the entries, except AddEntry calls made with save set to
        /// false.
        /// </summary>
        public event Action ModifiedHandler;

        private TDP_Contents _contents;

        /// <summary>
        /// Constructor for a new package manifest
        /// </summary>
        public PackageManifest()
        {
            _contents = new TDP_Contents();
            _contents.FileEntries = new List<FileEntry>();
        }

        /// <summary>
        /// Construct a package manifest from a read stream.
        /// </summary>
        /// <param name="readStream">Read-only stream</param>
        public PackageManifest(Stream readStream)
        {
            // Load swallows every exception, so any read or XML failure surfaces here only as an
            // ArgumentException.
            if(!Load(readStream))
            {
                throw new ArgumentException("The read stream could not be processed.");
            }
        }

        /// <summary>
        /// Construct a package manifest from a manifest file.
        /// </summary>
        /// <param name="file">Path to the file</param>
        public PackageManifest(String file)
        {
            if (!Load(file))
            {
                throw new ArgumentException("The manifest file could not be processed.");
            }
        }

        /// <summary>
        /// True if the file is a root file.
        /// </summary>
        public bool IsRoot(string name)
        {
            // Any lookup failure, such as a null name, is treated as "not a root file".
            try
            {
                var entry = GetEntry(name);
                if (entry != null)
                {
                    return entry.IsRoot;
                }
            }
            catch
            {
            }
            return false;
        }

        public bool IsAttached(string name)
        {
            try
            {
                var entry = GetEntry(name);
                if (entry != null)
                {
                    return entry.isAttached;
                }
            }
            catch
            {
            }
            return false;
        }

        public void Save(Stream writeStream)
        {
            // The writer is not disposed, so the caller's stream is left open; nothing here
            // flushes it.
            TextWriter textWriter = new StreamWriter(writeStream);
            XmlSerializer serializer = new XmlSerializer(typeof(TDP_Contents));
            serializer.Serialize(textWriter, _contents);
        }

        public void Save(String file)
        {
            // FileMode.Create overwrites an existing manifest file.
            using (Stream writeStream = new FileStream(file, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TDP_Contents));
                serializer.Serialize(writeStream, _contents);
            }
        }

        public void Remove(string name)
        {
            // Names are tried in both slash styles before giving up; a missing name is ignored and
            // raises no change event.
            var fileEntry = GetEntry(name.Replace('\\', '/'));
            if (fileEntry == null)
            {
                fileEntry = GetEntry(name.Replace('/', '\\'));
            }
            if (fileEntry != null)
            {
                _contents.FileEntries.Remove(fileEntry);
                if (ModifiedHandler != null)
                {
                    ModifiedHandler();
                }
            }
        }


        public void AddEntry(string name, bool isRoot, bool save = true)
        {
            // No duplicate check; adding a name that already exists creates a second entry, and
            // GetEntry only ever finds the first.
            _contents.FileEntries.Add(new FileEntry() { Name = name, IsRoot = isRoot });

            if(save && ModifiedHandler != null)
            {
                ModifiedHandler();
            }
        }

        /// <summary>
        /// Mark the file as a root file.
        /// </summary>
        public void SetRoot(string name, bool isRoot)
        {
            var entry = GetEntry(name);
            if (entry == null)
            {
                // An unknown name is added with the requested flag, which raises the change event
                // once through AddEntry.
                AddEntry(name, isRoot);
                return;
            }

            // The event fires only when the flag actually changes.
            if (entry.IsRoot != isRoot)
            {
                entry.IsRoot = isRoot;
                if (ModifiedHandler != null)
                {
                    ModifiedHandler();
                }
            }
        }

        public void SetAttached(string name, bool isAttached)
        {
            var entry = GetEntry(name);
            if (entry == null)
            {
                // A new entry is added as non-root and then its attached flag is set; that can
                // raise the change event twice.
                AddEntry(name, false);
                entry = GetEntry(name);
            }
               
            if (entry.isAttached != isAttached)
            {
                entry.isAttached = isAttached;
                if (ModifiedHandler != null)
                {
                    ModifiedHandler();
                }
            }
        }


        /// <summary>
        /// Return an array of all root file paths.
        /// </summary>
        public string[] GetRootFiles()
        {
            List<String> rootFiles = new List<String>();
            foreach(FileEntry fileEntry in _contents.FileEntries)
            {
                if(fileEntry.IsRoot)
                {
                    rootFiles.Add(fileEntry.Name);
                }
            }
            return rootFiles.ToArray();
        }

        /// <summary>
        /// Retreive  the file entry for a given file path.
        /// </summary>
        private FileEntry GetEntry(string name)
        {
            // Stored and requested names are both compared with forward slashes turned into
            // backslashes, so either slash style matches. The comparison is exact and
            // case-sensitive.
            for (int i = 0; i < _contents.FileEntries.Count; i++)
            {
                if (_contents.FileEntries[i].Name.Replace('/', '\\') == name.Replace('/', '\\'))
                {
                    return _contents.FileEntries[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Load a package manifest from the read stream.
        /// </summary>
        /// <param name="readStream">Read-only stream</param>
        /// <returns>True if succuessful, else false.</returns>
        private bool Load(Stream readStream)
        {
            try
            {
                // Disposing the reader also closes the caller's stream.
                using (TextReader textReader = new StreamReader(readStream))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TDP_Contents));
                    _contents = (TDP_Contents)serializer.Deserialize(textReader);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Load a package manifest from a manifest file.
        /// </summary>
        /// <param name="file">Path to the file</param>
        /// <returns>True if succuessful, else false.</returns>
        private bool Load(String file)
        {
            try
            {
                // FileShare.ReadWrite lets the manifest be read while another process has it open
                // for writing.
                using (Stream readStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TDP_Contents));
                    _contents = (TDP_Contents)serializer.Deserialize(readStream);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
