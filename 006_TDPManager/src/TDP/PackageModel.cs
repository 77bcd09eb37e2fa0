using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace TDPManager.TDP
{
    /// <summary>
    /// A model class for working with Technical Data Package (TDP) files.  This class abstracts
    /// the read and write behavior of .tdp files, allowing for a common view model usage
    /// regardless of it the package is opened from an existing file or created from an new file.
    /// </summary>
    class PackageModel
    {
        /// <summary>
        /// Delegate automatically invoked when setting a root file.
        /// </summary>
        public static Action OnAnyRootSet;

        /// <summary>
        /// Delegate automatically invoked when the first file is added to a package.
        /// </summary>
        public static Action OnFirstFilesAdded;

        /// <summary>
        /// Delegate automatically invoked when an file is removed from a package.
        /// </summary>
        public static Action OnEntryRemoved;


        /// <summary>
        /// Invoked by AddFiles when the package already had entries before the add;
        /// OnFirstFilesAdded covers the empty case.
        /// </summary>
        public static Action OnFilesAdded;


        /// <summary>
        /// Technical Data Package (.tdp) file extension.
        /// </summary>
        public const String TDP_EXT = ".tdp";

        private String _packageDir;      // path to the directory containing the backing package file
        private String _tdpFileName;     // path to the .tdp file
        private String _name;            // short name of the package (without an file extensions)

        TechnicalDataPackage _tdp;

        /// <summary>
        /// Extract all files from the given TDP file to the specified path.
        /// </summary>
        /// <param name="file">TDP file</param>
        /// <param name="path">Path to extract files</param>
        public static void ExtractTDPFile(String file, String path)
        {
            TechnicalDataPackage tdp = new TechnicalDataPackage(file);
            tdp.ExtractFiles(path);
        }

        /// <summary>
        /// Construct a new package model representing a .tdp file.
        /// </summary>
        /// <param name="file">Path to the package file</param>
        public PackageModel(String file, bool isNewPackage = false)
        {
            _packageDir = Path.GetDirectoryName(file);

            // If this is a new package file (that doesn't already exist),
            // figure out a unique name for it based on the given proposed name.
            //
            // Else, this is an existing package, so just set the path variables
            // and try to open it.
            if (isNewPackage)
            {
                // A new package never takes over an existing file; SetUniqueName picks a free name
                // in the same directory.
                SetUniqueName(Path.GetFileNameWithoutExtension(file));
            }
            else
            {
                _tdpFileName = file;
                _name = Path.GetFileNameWithoutExtension(file);
            }

            // The backing package is opened even for a new package whose file does not exist yet.
            Open();
        }

        /// <summary>
        /// Name for display in the UI (without the .tdp file extension or path)
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // Renaming goes through SetUniqueName, so the stored name can differ from the
                // value assigned, for example "Part" becoming "Part1".
                if (_name != value)
                {
                    SetUniqueName(value);
                }
            }
        }

        /// <summary>
        /// The full path and file name of the active package file.
        /// </summary>
        public string FileName
        {
            get { return _tdpFileName; }
            set
            {
                String name = value;
                // The extension check is case-sensitive, so "a.TDP" is changed to "a.tdp".
                if (Path.GetExtension(name) != TDP_EXT)
                {
                    name = Path.ChangeExtension(name, TDP_EXT.Substring(1));
                }

                if (_tdpFileName != name)
                {
                    try
                    {
                        // Renaming only changes the path fields; the open package and the file on
                        // disk are left untouched.
                        _tdpFileName = name;
                        _packageDir = Path.GetDirectoryName(_tdpFileName);
                        _name = Path.GetFileNameWithoutExtension(_tdpFileName);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// An observable collection of package file entries.
        /// </summary>
        public ObservableCollection<IPackageEntry> Contents
        {
            get { return _tdp.Contents; }
        }

        /// <summary>
        /// Aborts save and open actions.
        /// </summary>
        public bool Cancel
        {
            get { return _tdp.Cancel; }
            set { _tdp.Cancel = value; }
        }

        /// <summary>
        /// True if the package has been modified, else false.
        /// </summary>
        public bool IsModified { get { return _tdp.IsModified; } }

        /// <summary>
        /// True if the file name is a root file.
        /// </summary>
        public bool IsRoot(string name)
        {
            return _tdp.IsRoot(name);
        }

        public bool IsAttached(string name)
        {
            return _tdp.IsAttached(name);
        }

        /// <summary>
        /// Set the file name as a root file.
        /// </summary>
        public void SetRoot(string name, bool isRoot)
        {
            _tdp.SetRoot(name, isRoot);
            OnAnyRootSet?.Invoke();
        }

        public void SetAttached(string name, bool isAttached)
        {
            _tdp.SetAttached(name, isAttached);
        }

        /// <summary>
        /// Return an array of file names set as root files.
        /// </summary>
        /// <returns>Non-null but zero-length array if there are no root files.</returns>
        public string[] GetRootFiles()
        {
            return _tdp.GetRootFiles();
        }

        /// <summary>
        /// Return the original path of a file
        /// </summary>
        public string GetFileOriginalPath(string filename)
        {
            return _tdp.GetFileOriginalPath(filename);
        }

        /// <summary>
        /// Add an file or directory to the package file.
        /// </summary>
        public bool AddFiles(String[] files)
        {
            // The count is taken before the add so the first-add event can be told apart; the
            // event fires even when the add fails.
            int preSize = Contents.Count;
            bool success = _tdp.AddToPackage(files, string.Empty);

            if(preSize == 0)
            {
                OnFirstFilesAdded?.Invoke();
            }
            else
            {
                OnFilesAdded?.Invoke();
            }

            return success;
        }

        /// <summary>
        /// Extract all files from the archive.
        /// </summary>
        public void ExtractFiles(string path)
        {
            _tdp.ExtractFiles(path);
        }

        public void ExtractToStream(string name, Stream outputStream)
        {
            _tdp.ExtractFile(name, outputStream);
        }

        public void Remove(string entryName)
        {
            _tdp.Remove(entryName);
            OnEntryRemoved?.Invoke();
        }

        /// <summary>
        /// Save the backing package file.
        /// </summary>
        public bool Save(string path, bool overwrite = true)
        {
            // An existing file at a different path needs confirmation before being overwritten;
            // the path comparison ignores case.
            if (File.Exists(path) && path.ToLower() != _tdp.FilePath.ToLower() && MessageBoxResult.Yes != MessageBox.Show("A file already exists with the active name. Do you want to overwrite it?", "Save", MessageBoxButton.YesNo))
                return false;

            return _tdp.Save(path, overwrite);
        }

        /// <summary>
        /// Set the package to a unique name based on the proposed name.
        /// </summary>
        public void SetUniqueName(String name)
        {
            if(String.IsNullOrWhiteSpace(name))
            {
                // An empty or whitespace name becomes "_" so there is always a valid file name.
                name = "_";
            }

            foreach (Char c in Path.GetInvalidFileNameChars())
            {
                if (name.Contains(c.ToString()))
                {
                    name = name.Replace(c, '_');
                }
            }

            // A number is appended only on a clash, for example "Pkg.tdp" existing gives "Pkg1",
            // then "Pkg2" if that is also taken.
            if (File.Exists(Path.Combine(_packageDir, name + TDP_EXT)))
            {
                int i = 1;
                while (File.Exists(Path.Combine(_packageDir, name + i.ToString() + TDP_EXT)))
                {
                    i++;
                }
                name += i.ToString();
            }

            _name = name;
            _tdpFileName = Path.Combine(_packageDir, _name + TDP_EXT);
        }

        /// <summary>
        /// Open the backing package file.
        /// </summary>
        private void Open()
        {
            _tdp = new TechnicalDataPackage(_tdpFileName);
        }

        /// <summary>
        /// Remove the backing package file.
        /// </summary>
        private void RemoveFile()
        {
            // Clearing the file name after the delete leaves FileName null until it is set again.
            File.Delete(_tdpFileName);
            _tdpFileName = null;
        }
    }
}
