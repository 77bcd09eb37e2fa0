/*
 * Models a technical data package: a zip archive holding files, folders and a manifest.xml that
 * records root and attached flags for each entry. Two maps key package entries by archive name.
 * The value is empty for an entry already stored in the archive, or holds the disk path of a file
 * or folder added since. Contents is a lazily built observable list drawn from both maps. Edits
 * update the maps, Contents and the manifest. Only the manifest is written into the existing
 * archive straight away. Save either updates the archive in place or builds a new archive and
 * swaps it in. Extraction reads only the archive file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;

namespace TDPManager.TDP
{
    internal class TechnicalDataPackage
    {
        public TechnicalDataPackage(string packageFile)
        {
            _tdpPath = packageFile;
            _dirEntryMap = new Dictionary<string, string>();
            _fileEntryMap = new Dictionary<string, string>();
            IsModified = false;
            // A path that does not exist yet gives an empty package, with both maps empty and a
            // fresh manifest.
            if (File.Exists(packageFile))
            {
                using (ZipArchive archive = ZipFile.Open(packageFile, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Zip entries whose names end in a slash are folders. Every other entry,
                        // the manifest included, goes into the file map.
                        if (entry.FullName.EndsWith(@"\") || entry.FullName.EndsWith(@"/"))
                        {
                            // If an archive repeats a name, only the first occurrence is recorded.
                            if (!_dirEntryMap.ContainsKey(entry.FullName))
                                _dirEntryMap.Add(entry.FullName, string.Empty);
                        }
                        else
                        {
                            if (!_fileEntryMap.ContainsKey(entry.FullName))
                                _fileEntryMap.Add(entry.FullName, string.Empty);
                        }
                    }
                }
            }
            // Must run after both maps are filled. When no manifest can be read, it is rebuilt
            // from Contents, which is drawn from those maps.
            InitialiseManifest();
        }

        #region Properties

        public ObservableCollection<IPackageEntry> Contents
        {
            get
            {
                // Built once. Later additions and removals are applied directly to _contents by
                // AddToPackage, Remove and AddDirectoryContents.
                if (!_isContentsInitialised)
                {
                    _isContentsInitialised = true;
                    if (File.Exists(_tdpPath))
                    {
                        using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Read))
                        {
                            foreach (KeyValuePair<string, string> pair in _dirEntryMap)
                            {
                                // An empty value means the entry is stored in the archive. Entries
                                // with a disk source are listed in the second pass below.
                                if (string.IsNullOrWhiteSpace(pair.Value))
                                {
                                    ZipArchiveEntry entry = archive.GetEntry(pair.Key);
                                    if (entry != null)
                                    {
                                        //Directory
                                        _contents.Add(new PackageEntry(entry.FullName, entry.Length, entry.LastWriteTime.DateTime, true));
                                    }
                                }
                            }

                            foreach (KeyValuePair<string, string> pair in _fileEntryMap)
                            {
                                string name = pair.Key;
                                // The manifest is hidden from the listing. The name is lower-cased
                                // so that, for example, Manifest.XML is also skipped.
                                if (name.ToLower() != ManifestFileName)
                                {
                                    if (string.IsNullOrWhiteSpace(pair.Value))
                                    {
                                        ZipArchiveEntry entry = archive.GetEntry(pair.Key);
                                        if (entry != null)
                                        {
                                            //File
                                            _contents.Add(new PackageEntry(entry.FullName, entry.Length, entry.LastWriteTime.DateTime, false));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //Get the rest

                    foreach (KeyValuePair<string, string> pair in _dirEntryMap)
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Value))
                        {
                            //Directory
                            string path = pair.Value;
                            // Folders added from disk show their disk write time and a length of
                            // 0.
                            DateTime time = Directory.GetLastWriteTime(path);
                            _contents.Add(new PackageEntry(pair.Key, 0, time, true));
                        }
                    }

                    foreach (KeyValuePair<string, string> pair in _fileEntryMap)
                    {
                        string name = pair.Key;
                        if (name.ToLower() != ManifestFileName)
                        {
                            if (!string.IsNullOrWhiteSpace(pair.Value))
                            {
                                //File
                                FileInfo info = new FileInfo(pair.Value);
                                _contents.Add(new PackageEntry(name, info.Length, info.LastWriteTime, false));
                            }
                        }
                    }
                }

                return _contents;
            }
        }

        public bool Cancel
        {
            get { return _isCancelling; }
            set { _isCancelling = value; }
        }

        public string FilePath
        {
            get { return _tdpPath; }
        }

        /// <summary>
        /// Set by SetRoot, SetAttached, AddToPackage and Remove. Cleared only by a successful Save.
        /// </summary>
        public bool IsModified
        {
            get;
            private set;
        }

        #endregion

        #region Public Methods

        public bool IsRoot(string name)
        {
            return _manifest.IsRoot(name);
        }

        public bool IsAttached(string name)
        {
            return _manifest.IsAttached(name);
        }

        public void SetRoot(string name, bool isRoot)
        {
            _manifest.SetRoot(name, isRoot);
            IsModified = true;
        }

        public void SetAttached(string name, bool isAttached)
        {
            _manifest.SetAttached(name, isAttached);
            IsModified = true;
        }

        public string[] GetRootFiles()
        {
            return _manifest.GetRootFiles();
        }

        /// <summary>
        /// Case-insensitive lookup in the file map. Returns the disk source of an added file.
        /// Returns an empty string both for a file already stored in the archive and for a name
        /// that is not in the package.
        /// </summary>
        public string GetFileOriginalPath(string filename)
        {
            foreach (string name in _fileEntryMap.Keys)
            {
                if (name.Equals(filename, StringComparison.OrdinalIgnoreCase))
                {
                    return _fileEntryMap[name];
                }
            }
            return "";
        }

        public void ExtractFile(string name, Stream outputStream)
        {
            // Both sides are compared in lower case with forward slashes, so Docs\A.TXT matches
            // the key Docs/a.txt.
            name = name.Replace('\\', '/').ToLower();
            foreach (KeyValuePair<string, string> pair in _fileEntryMap)
            {
                if (pair.Key.ToLower() == name)
                {
                    // An archived entry is streamed out of the saved archive, while an added file
                    // is copied from its disk source. If the source or archive is missing, nothing
                    // is written and no error is raised.
                    if (string.IsNullOrWhiteSpace(pair.Value))
                    {
                        if (File.Exists(_tdpPath))
                        {
                            using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Read))
                            {
                                ZipArchiveEntry entry = archive.GetEntry(pair.Key);
                                if (entry != null)
                                {
                                    using (Stream stream = entry.Open())
                                    {
                                        stream.CopyTo(outputStream);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (File.Exists(pair.Value))
                        {
                            using (FileStream stream = new FileStream(pair.Value, FileMode.Open, FileAccess.Read))
                            {
                                stream.CopyTo(outputStream);
                            }
                        }
                    }
                    // Stops at the first match, so at most one entry is written to outputStream.
                    break;
                }
            }
        }

        /// <summary>
        /// Writes every archived entry except the manifest under path. Files added but not yet
        /// saved are not written. Errors are reported in message boxes instead of being thrown.
        /// </summary>
        public void ExtractFiles(string path)
        {
            if (!File.Exists(_tdpPath)) return;
            // The trailing separator makes GetExtractionPath's prefix test compare whole folder
            // names. With C:\out\ as the base, C:\outer\x does not pass.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                path += Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
            int failures = 0;

            try
            {
                using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Read))
                {
                    //We need to create directories first
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.EndsWith(@"\") || entry.FullName.EndsWith(@"/"))
                        {
                            //Directory
                            try
                            {
                                // Folder failures, including a name that resolves outside path,
                                // are ignored and not counted.
                                Directory.CreateDirectory(GetExtractionPath(path, entry.FullName));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (!entry.FullName.EndsWith(@"\") && !entry.FullName.EndsWith(@"/"))
                        {
                            if (entry.FullName.ToLower() != ManifestFileName)
                            {
                                try
                                {
                                    string filename = GetExtractionPath(path, entry.FullName);
                                    FileInfo info = new FileInfo(filename);
                                    // Creates the parent folder for files whose folder has no
                                    // entry of its own in the archive.
                                    if (!info.Directory.Exists) info.Directory.Create();
                                    entry.ExtractToFile(filename, true);
                                }
                                catch (Exception)
                                {
                                    // Each file that fails, including one rejected by
                                    // GetExtractionPath, adds one to the count reported below.
                                    failures++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failing to open or read the archive ends the extraction here, and no failure
                // count is shown.
                MessageBox.Show("Errors occured in reading from the TDP file", "Error");
                return;
            }

            if (failures > 0)
                MessageBox.Show(string.Format("Failed to extract {0} files from the TDP file", failures), "Error");
        }

        /// <summary>
        /// Registers the given files and folders under rootPath inside the package, then adds their
        /// Contents and manifest entries and writes the manifest into the saved archive. The files
        /// themselves go into the archive only on Save. Any exception returns false, and entries
        /// already added stay in place.
        /// </summary>
        public bool AddToPackage(string[] files, string rootPath)
        {
            try
            {
                // Fills the maps first, which the next step does not do. A first use of Contents
                // below can therefore already list the new entries from the maps.
                AddFilesAndDirectories(files, rootPath);

                foreach (string path in files)
                {
                    if (Directory.Exists(path))
                    {
                        //Directory
                        string directoryName = Path.Combine(rootPath, Path.GetFileName(path));
                        // Folder names get a trailing slash to match the zip convention used for
                        // folder entries.
                        string eName = directoryName.Replace('\\', '/') + "/";
                        IPackageEntry entry = GetEntryForName(eName);
                        if (entry == null)
                        {
                            Contents.Add(new PackageEntry(eName, 0, Directory.GetCreationTime(path), true));
                        }

                        AddDirectoryContents(path, directoryName);
                    }
                    else
                    {
                        //File
                        FileInfo info = new FileInfo(path);
                        string filename = Path.Combine(rootPath, info.Name);
                        IPackageEntry entry = GetEntryForName(filename.Replace('\\', '/'));
                        if (entry == null)
                        {
                            string ext = Path.GetExtension(filename);
                            // Top-level files are marked as root only when they have a .plmxml
                            // extension, and none are marked attached. The manifest receives the
                            // name as combined, while Contents receives the forward-slash form.
                            _manifest.AddEntry(filename, string.Equals(ext.ToLower(), ".plmxml", StringComparison.OrdinalIgnoreCase), false);
                            Contents.Add(new PackageEntry(filename.Replace('\\', '/'), info.Length, info.LastWriteTime, false));
                        }
                    }
                }

                // Puts the new manifest into the existing archive now, so the manifest and the
                // archive's content can differ until Save runs.
                SaveManifest();
                IsModified = true;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void Remove(IPackageEntry entry)
        {
            if (entry != null)
            {
                Contents.Remove(entry);
                _manifest.Remove(entry.Name);
                // Folder names are checked first. The loop ends right after the dictionary is
                // changed, so the enumerator is never advanced over a modified collection.
                foreach (string name in _dirEntryMap.Keys)
                {
                    if (name == entry.Name.Replace('\\', '/'))
                    {
                        _dirEntryMap.Remove(name);
                        // Returning early here skips the file map once a folder entry is removed.
                        IsModified = true;
                        return;
                    }
                }

                foreach (string name in _fileEntryMap.Keys)
                {
                    if (name == entry.Name.Replace('\\', '/'))
                    {
                        _fileEntryMap.Remove(name);
                        // break serves the same purpose here: the enumerator must not continue
                        // after Remove.
                        break;
                    }
                }
                IsModified = true;
            }
        }

        public void Remove(string entryName)
        {
            // A name not in Contents yields null, which the other overload ignores.
            Remove(GetEntryForName(entryName));
        }

        /// <summary>
        /// Serialises the manifest into the archive on disk and does nothing if that archive does
        /// not exist yet. Also runs whenever the manifest signals a modification, through the
        /// handler attached in InitialiseManifest. Failures are swallowed.
        /// </summary>
        public void SaveManifest()
        {
            if (!File.Exists(_tdpPath)) return;
            using (MemoryStream manifestStream = new MemoryStream())
            {
                try
                {
                    _manifest.Save(manifestStream);
                    manifestStream.Position = 0;

                    using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Update))
                    {
                        // Deleting and recreating the entry replaces it whole, so no bytes of a
                        // longer previous manifest remain.
                        ZipArchiveEntry manifest = archive.GetEntry(ManifestFileName);
                        if (manifest != null)
                        {
                            manifest.Delete();
                        }

                        Stream outputStream = archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal).Open();
                        manifestStream.CopyTo(outputStream);
                        outputStream.Flush();
                        outputStream.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public bool Save(string path, bool overwrite)
        {
            bool retValue = false;
            // Only .tdp targets are accepted, in any case. For example, pkg.zip returns false
            // without touching the disk.
            if (Path.GetExtension(path).ToLower() != ".tdp") return retValue;

            try
            {
                //See if a file exits
                if (File.Exists(path))
                {
                    // An existing file with overwrite false leaves retValue false, and nothing is
                    // written.
                    if (overwrite)
                    {
                        // Saving over the current archive updates it in place. The comparison
                        // ignores case.
                        if (path.ToLower() == _tdpPath.ToLower() && File.Exists(_tdpPath))
                        {
                            OverwriteExistingArchive();
                            retValue = true;
                        }
                        else
                        {
                            //Create the new file first
                            string tempFilename = Path.GetFileNameWithoutExtension(path) + Guid.NewGuid() + Path.GetExtension(path);
                            string tempFilePath = Path.Combine(Path.GetDirectoryName(path), tempFilename);
                            if (CreateTDP(tempFilePath))
                            {
                                try
                                {
                                    File.Delete(path);
                                }
                                catch (Exception e)
                                {
                                    string message = e.Message;
                                    //There is another file with the same name open by the user, so choose a different one
                                    if (File.Exists(tempFilePath))
                                    {
                                        int cnt = 1;
                                        string newPath = Path.GetDirectoryName(path) + "\\";
                                        string filename = Path.GetFileNameWithoutExtension(path);
                                        string ext = Path.GetExtension(path);

                                        // Tries pkg1.tdp, pkg2.tdp and so on until a name is free,
                                        // then moves the new archive there.
                                        do
                                        {
                                            path = newPath + filename + cnt + ext;
                                            cnt++;
                                        } while (File.Exists(path));

                                        File.Move(tempFilePath, path);
                                        MessageBox.Show(string.Format("Failed to overwrite existing file. New file saved as {0}.", path));
                                    }
                                }
                            }

                            // Reached after a successful delete of the old file, or after
                            // CreateTDP reports failure. In the failure case the old file still
                            // exists, so the partial temp file is deleted and false is returned.
                            if (File.Exists(tempFilePath))
                            {
                                if (!File.Exists(path))
                                {
                                    File.Move(tempFilePath, path);
                                    retValue = true;
                                }
                                else
                                {
                                    File.Delete(tempFilePath);
                                    retValue = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    retValue = CreateTDP(path);
                }
            }
            catch (Exception)
            {
                retValue = false;
            }

            // Only a successful save switches the package to the new path and clears IsModified.
            if (retValue)
            {
                _tdpPath = path;
                IsModified = false;
            }

            return retValue;
        }

        #endregion

        #region Private Methods

        private void InitialiseManifest()
        {
            if (File.Exists(_tdpPath))
            {
                // Opened for update so that a manifest entry can be added to an archive that has
                // no entries.
                using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Update))
                {
                    if (archive.Entries.Count == 0)
                    {
                        archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal);
                    }

                    ZipArchiveEntry entry = archive.GetEntry(ManifestFileName);
                    if (entry != null)
                    {
                        try
                        {
                            using (MemoryStream manifestStream = new MemoryStream())
                            {
                                // The entry is copied into a memory stream and rewound, so
                                // PackageManifest reads a complete, seekable stream from position
                                // 0.
                                Stream strm = entry.Open();
                                strm.CopyTo(manifestStream);
                                strm.Close();
                                manifestStream.Position = 0;
                                _manifest = new PackageManifest(manifestStream);
                            }
                        }
                        catch
                        {
                            // A manifest that cannot be read is treated like a missing one and
                            // rebuilt below.
                            _manifest = null;
                        }
                    }
                }
            }
            else
            {
                _manifest = null;
            }

            // When rebuilt, every listed entry is marked attached, and entries with a .plmxml
            // extension are marked as root. Reading Contents here triggers its one-time build.
            if (_manifest == null)
            {
                //Create the manifest file
                _manifest = new PackageManifest();
                //Add all the entries
                foreach (IPackageEntry entry in Contents)
                {
                    string name = entry.Name;
                    string ext = Path.GetExtension(name);
                    _manifest.AddEntry(name, string.Equals(ext.ToLower(), ".plmxml", StringComparison.OrdinalIgnoreCase), true);
                }
            }

            // From here on, every modification the manifest signals is written into the archive on
            // disk, independently of Save.
            _manifest.ModifiedHandler += SaveManifest;
        }

        /// <summary>
        /// Resolves an entry name below basePath and throws IOException if the result lies outside
        /// it. For example, a/b.txt under C:\out\ gives C:\out\a\b.txt, while ../x.txt resolves to
        /// C:\x.txt and throws.
        /// </summary>
        private static string GetExtractionPath(string basePath, string entryName)
        {
            string fullBase = Path.GetFullPath(basePath);
            string target = Path.GetFullPath(Path.Combine(fullBase, entryName.Replace('/', '\\')));
            if (!target.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format("Entry {0} lies outside the extraction folder", entryName));
            return target;
        }

        /// <summary>
        /// Exact, case-sensitive match on the Contents name. Reading Contents can trigger its
        /// one-time build.
        /// </summary>
        private IPackageEntry GetEntryForName(string entryName)
        {
            foreach (IPackageEntry entry in Contents)
            {
                if (entry.Name == entryName)
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Mirrors a disk folder into Contents and the manifest, recursing into subfolders. Nested
        /// files are never marked root, whatever their extension.
        /// </summary>
        private void AddDirectoryContents(string directory, string rootPath)
        {
            DirectoryInfo root = new DirectoryInfo(directory);
            foreach (FileInfo info in root.EnumerateFiles())
            {
                string filename = Path.Combine(rootPath, info.Name);
                if (GetEntryForName(filename.Replace('\\', '/')) == null)
                {
                    _manifest.AddEntry(filename, false, false);
                    Contents.Add(new PackageEntry(filename.Replace('\\', '/'), info.Length, info.LastWriteTime, false));
                }
            }

            foreach (DirectoryInfo info in root.EnumerateDirectories())
            {
                string subDir = Path.Combine(rootPath, info.Name);
                string eName = subDir.Replace('\\', '/') + "/";
                IPackageEntry entry = GetEntryForName(eName);
                if (entry == null)
                {
                    Contents.Add(new PackageEntry(eName, 0, info.CreationTime, true));
                }
                AddDirectoryContents(info.FullName, subDir);
            }
        }

        /// <summary>
        /// Fills the maps with archive names for the given paths, recursing into folders. Paths
        /// that are neither files nor folders are skipped. For example, rootPath docs\specs and
        /// folder C:\data\parts\ give the key docs/specs/parts/ with C:\data\parts\ as its source,
        /// and a file inside gives docs/specs/parts/x.step.
        /// </summary>
        private void AddFilesAndDirectories(string[] files, string rootPath)
        {
            List<string> fileList = new List<string>();
            List<string> folderList = new List<string>();

            foreach (string file in files)
            {
                if (Directory.Exists(file))
                    folderList.Add(file);
                else if (File.Exists(file))
                    fileList.Add(file);
            }

            rootPath = rootPath.Replace('\\', '/');
            // An empty rootPath stays empty, so top-level items land at the archive root.
            if (rootPath.Length > 0 && !rootPath.EndsWith("/"))
                rootPath += "/";

            foreach (string folder in folderList)
            {
                string dirPath = folder.Replace('\\', '/');
                if (dirPath.EndsWith("/"))
                    dirPath = dirPath.Substring(0, dirPath.Length - 1);
                dirPath = dirPath.Substring(dirPath.LastIndexOf('/') + 1);
                dirPath = rootPath + dirPath + "/";
                // An existing key keeps its first source, so re-adding a name does not replace the
                // file it points to.
                if (!_dirEntryMap.ContainsKey(dirPath))
                {
                    _dirEntryMap.Add(dirPath, folder);
                }

                string[] directories = Directory.GetDirectories(folder);
                string[] dirFiles = Directory.GetFiles(folder);
                if (directories.Length > 0 || dirFiles.Length > 0)
                {
                    List<string> dirList = new List<string>();
                    foreach (string dir in directories)
                    {
                        dirList.Add(dir);
                    }

                    foreach (string f in dirFiles)
                    {
                        dirList.Add(f);
                    }

                    // The folder's own key, with its trailing slash, becomes the root for its
                    // children.
                    AddFilesAndDirectories(dirList.ToArray(), dirPath);
                }
            }

            foreach (string file in fileList)
            {
                string filePath = file.Replace('\\', '/');
                filePath = filePath.Substring(filePath.LastIndexOf('/') + 1);
                filePath = rootPath + filePath;
                if (!_fileEntryMap.ContainsKey(filePath))
                {
                    _fileEntryMap.Add(filePath, file);
                }
            }
        }

        /// <summary>
        /// Writes one file entry into tdp. An empty filePath copies the entry out of the current
        /// saved archive, and otherwise the disk file is read. Returns false when the source is
        /// missing or any step throws.
        /// </summary>
        private bool AddFileToTDPArchive(string entryName, string filePath, ZipArchive tdp)
        {
            bool retValue = false;
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    if (File.Exists(_tdpPath))
                    {
                        using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Read))
                        {
                            ZipArchiveEntry entry = archive.GetEntry(entryName);
                            if (entry != null)
                            {
                                using (Stream outputStream = tdp.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                                {
                                    using (Stream inputStream = entry.Open())
                                    {
                                        // Position is set only when the stream supports seeking,
                                        // because setting it on a non-seekable stream throws.
                                        if (outputStream.CanSeek)
                                            outputStream.Position = 0;
                                        inputStream.CopyTo(outputStream);
                                        outputStream.Flush();
                                        retValue = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (File.Exists(filePath))
                    {
                        tdp.CreateEntryFromFile(filePath, entryName, CompressionLevel.Optimal);
                        retValue = true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return retValue;
        }

        /// <summary>
        /// Builds a complete archive at filePath from the manifest and both maps. Refuses a path
        /// that already exists. Returns true only if every file entry was written. A partially
        /// filled archive is still left on disk if some file fails.
        /// </summary>
        private bool CreateTDP(string filePath)
        {
            if (File.Exists(filePath)) return false;
            bool allAdded = true;

            using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    using (MemoryStream manifestStream = new MemoryStream())
                    {
                        _manifest.Save(manifestStream);
                        manifestStream.Position = 0;
                        Stream outputStream = archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal).Open();
                        manifestStream.CopyTo(outputStream);
                        outputStream.Flush();
                        outputStream.Close();
                    }

                    // Folder entries carry no data, and their names keep the trailing slash.
                    foreach (KeyValuePair<string, string> pair in _dirEntryMap)
                    {
                        archive.CreateEntry(pair.Key);
                    }

                    foreach (KeyValuePair<string, string> pair in _fileEntryMap)
                    {
                        if (!AddFileToTDPArchive(pair.Key, pair.Value, archive))
                            allAdded = false;
                    }
                }
            }
            return allAdded && File.Exists(filePath);
        }

        /// <summary>
        /// Updates the current archive in place to match the maps: replaces the manifest, deletes
        /// entries no longer listed and adds new folders and files. An entry already present is
        /// left as it is, even if its disk source has changed.
        /// </summary>
        private void OverwriteExistingArchive()
        {
            if (!File.Exists(_tdpPath)) return;
            using (ZipArchive archive = ZipFile.Open(_tdpPath, ZipArchiveMode.Update))
            {
                using (MemoryStream manifestStream = new MemoryStream())
                {
                    _manifest.Save(manifestStream);
                    manifestStream.Position = 0;
                    ZipArchiveEntry manifest = archive.GetEntry(ManifestFileName);
                    if (manifest != null)
                    {
                        manifest.Delete();
                    }
                    Stream outputStream = archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal).Open();
                    manifestStream.CopyTo(outputStream);
                    outputStream.Flush();
                    outputStream.Close();
                }

                //Delete any non-used entries
                List<ZipArchiveEntry> entriesToDelete = new List<ZipArchiveEntry>();
                // Entries to delete are collected first and removed in a second loop, because
                // deleting while enumerating archive.Entries would change the collection under the
                // enumerator.
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if ((entry.FullName != ManifestFileName && !_fileEntryMap.ContainsKey(entry.FullName)) && !_dirEntryMap.ContainsKey(entry.FullName))
                    {
                        entriesToDelete.Add(entry);
                    }
                }

                foreach (ZipArchiveEntry entry in entriesToDelete)
                {
                    entry.Delete();
                }

                //Add any additional entries

                //Directories
                foreach (KeyValuePair<string, string> pair in _dirEntryMap)
                {
                    if (archive.GetEntry(pair.Key) == null)
                    {
                        archive.CreateEntry(pair.Key, CompressionLevel.Optimal);
                    }
                }
                //Files
                foreach (KeyValuePair<string, string> pair in _fileEntryMap)
                {
                    // Entries with an empty source are already stored in this archive and are kept
                    // as they are.
                    if (!string.IsNullOrWhiteSpace(pair.Value))
                    {
                        //Have to create new entries
                        if (archive.GetEntry(pair.Key) == null)
                        {
                            archive.CreateEntryFromFile(pair.Value, pair.Key, CompressionLevel.Optimal);
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Lower-cased entry names are compared with this constant, so the manifest is recognised
        /// in any letter case when listing or extracting.
        /// </summary>
        private const string ManifestFileName = "manifest.xml";

        private string _tdpPath;
        private bool _isCancelling;
        private ObservableCollection<IPackageEntry> _contents = new ObservableCollection<IPackageEntry>();
        /// <summary>
        /// Archive folder name, ending in a slash, mapped to its disk source, or to an empty string
        /// if it is stored in the archive.
        /// </summary>
        private Dictionary<string, string> _dirEntryMap;
        /// <summary>
        /// Archive file name mapped to its disk source, or to an empty string if it is stored in
        /// the archive.
        /// </summary>
        private Dictionary<string, string> _fileEntryMap;
        private IPackageManifest _manifest;
        /// <summary>
        /// Set before the one-time build of _contents begins.
        /// </summary>
        private bool _isContentsInitialised;


        #endregion
    }
}
