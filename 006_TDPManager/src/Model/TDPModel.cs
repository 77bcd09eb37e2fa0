using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

using TDPManager.Services;
using TDPManager.TDP;

namespace TDPManager.Model
{
    /// <summary>
    /// Model that contains the so-far opened package, either in a tdp file or manifest format.
    /// Also supports publishing the package to a test location.
    /// We abstract from any type so that we can look at it independent of its storage.
    /// </summary>
    class TDPModel
    {
        #region Constructor

        private const string PublishEnvVar = "TDP_PUBLISH_PATH"; //< Env variable for test services.

        readonly IDispatcherService _dispatcher; //< Dispatcher interface for UI thread access
        readonly bool _isPublishMode;       //< True if test services are set.
        readonly string _publishPath;       //< Location to publish to for test services.

        /// <summary>
        /// Constructs new model  to work with.
        /// Gets the environment to see if there are any test environment variables.
        /// </summary>
        public TDPModel(IDispatcherService dispatcher)
        {
            _dispatcher = dispatcher;

            _publishPath = Environment.GetEnvironmentVariable(PublishEnvVar);

            // Publish mode needs the variable set and the folder present at construction; a folder
            // created later is not noticed until restart.
            _isPublishMode = !string.IsNullOrEmpty(_publishPath) && Directory.Exists(_publishPath);

            var path = ConfigurationManager.AppSettings["defaultFilepath"];
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // A missing or unset defaultFilepath setting falls back to the user's Documents
            // folder, since Directory.Exists returns false for null.
            if (Directory.Exists(path))
                docs = path;

            // The initial package is assigned to the field directly, so UpdateContents does not
            // run and ActiveContents starts empty.
            _activePackage = new PackageModel(Path.Combine(docs, "NewPackage.tdp"), true);

            // This subscription must match the unsubscribe in the ActivePackage setter, or the old
            // package would keep pushing changes into ActiveContents.
            _activePackage.Contents.CollectionChanged += SynchronizePackageChanges;
        }

        #endregion // Constructor


        #region Properties

        /// <summary>
        /// Getter to get whether or not test services are flagged on.
        /// </summary>
        public bool IsPublishMode
        {
            get { return _isPublishMode; }
        }

        /// <summary>
        /// Property exposes the currently opened package file.
        /// </summary>
        public PackageModel ActivePackage
        {
            get { return _activePackage; }
            set
            {
                // Manage synchronization.
                if (_activePackage != null)
                    _activePackage.Contents.CollectionChanged -= SynchronizePackageChanges;

                _activePackage = value;
                
                if (_activePackage != null)
                    _activePackage.Contents.CollectionChanged += SynchronizePackageChanges;

                // Updates the UI.
                UpdateContents();
            }
        }

        private PackageModel _activePackage;

        /// <summary>
        /// Property to get last package opened as a list for display.
        /// </summary>
        public ObservableCollection<PackageEntryVM> ActiveContents
        {
            get { return _activeContents; }
        }

        private ObservableCollection<PackageEntryVM> _activeContents = new ObservableCollection<PackageEntryVM>();

        #endregion // Properties


        #region Access

        /// <summary>
        /// Creates a new package
        /// </summary>
        public void NewPackage()
        {
            var path = ConfigurationManager.AppSettings["defaultFilepath"];
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            
            if (Directory.Exists(path))
                docs = path;

            ActivePackage = new PackageModel(Path.Combine(docs, "NewPackage.tdp"), true);
        }

        /// <summary>
        /// Called when adding a set of files to the contents.
        /// </summary>
        /// <param name="files">Names of files to add.</param>
        /// <returns>True if all files were added.</returns>
        public bool AddFilesToContents(string[] files)
        {
            // Throws if ActivePackage is null; callers are expected to check CanSaveContents or
            // otherwise ensure a package exists.
            return ActivePackage.AddFiles(files);
        }

        /// <summary>
        /// Checks to see if the contents can be ssved.
        /// </summary>
        /// <returns>True if active package exists and has some contents.</returns>
        public bool CanSaveContents()
        {
            return _activePackage != null && _activePackage.Contents.Count > 0;
        }

        /// <summary>
        /// Simply tells the model to extract its contents into a new directory.
        /// </summary>
        public void ExtractActiveContents(string path)
        {
            ActivePackage.ExtractFiles(path);
        }

        /// <summary>
        /// Simple call to remove entry from package
        /// </summary>
        public void DeleteEntry(PackageEntryVM entry)
        {
            ActivePackage.Remove(entry.Name);
        }

        /// <summary>
        /// Publish the contents as TDP.
        /// </summary>
        public string PublishContents()
        {
            // Only meaningful when IsPublishMode is true; with no publish path, Path.Combine
            // throws outside the try block.
            var dstName = Path.Combine(_publishPath, Path.GetFileName(ActivePackage.FileName));

            try
            {
                // Copy does not overwrite, so publishing a package whose name already exists in
                // the publish folder returns the IO error message.
                File.Copy(ActivePackage.FileName, dstName);
            }
            catch (Exception ex)
            {
                // Errors are returned as text rather than thrown; an empty string means success.
                return ex.Message;
            }

            return string.Empty;
        }

        #endregion // Access


        #region Privates/internals

        /// <summary>
        /// Refreshes contents with the active package affects change against observable.
        /// </summary>
        void UpdateContents()
        {
            // The rebuild is queued on the UI thread because ObservableCollection bound to WPF
            // must be changed there.
            _dispatcher.BeginInvoke(() =>
            {
                _activeContents.Clear();

                if (_activePackage != null)
                {
                    foreach (var packageEntry in _activePackage.Contents)
                    {
                        // The root and attached flags are read once here; the callbacks write back
                        // through ActivePackage, so edits always go to whatever package is active
                        // when they fire.
                        _activeContents.Add(new PackageEntryVM(packageEntry,
                            ActivePackage.IsRoot(packageEntry.Name), 
                            ActivePackage.IsAttached(packageEntry.Name),
                            (name, value) => { ActivePackage.SetRoot(name, value); },
                            (name, value) => { ActivePackage.SetAttached(name, value); }
                            ));
                    }
                }

            });
        }

        /// <summary>
        /// Keeps the active contents synchronized with the contents of the active package.
        /// </summary>
        void SynchronizePackageChanges(object s, NotifyCollectionChangedEventArgs e)
        {
            // Runs later on the UI thread, so indexes in e refer to the source collection at event
            // time; the bounds checks below guard against the lists drifting apart.
            _dispatcher.BeginInvoke(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        {
                            var count = e.NewItems.Count;

                            for (var i = 0; i < count; i++)
                            {
                                var destIdx = e.NewStartingIndex + i;

                                var newEntry = new PackageEntryVM(
                                    (IPackageEntry) e.NewItems[i], 
                                    ActivePackage.IsRoot(((IPackageEntry)e.NewItems[i]).Name), 
                                    ActivePackage.IsAttached(((IPackageEntry)e.NewItems[i]).Name), 
                                    (name, value) => { ActivePackage.SetRoot(name, value); },
                                    (name, value) => { ActivePackage.SetAttached(name, value); });

                                // An index past the end is appended instead of inserted, so an add
                                // never throws on a shorter display list.
                                if (destIdx >= _activeContents.Count)
                                    _activeContents.Add(newEntry);
                                else
                                    _activeContents.Insert(destIdx, newEntry);
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        {
                            var count = e.OldItems.Count;
                            var idx = e.OldStartingIndex;

                            // If the range does not fit, the removal is skipped entirely rather
                            // than partially applied.
                            if ((idx + count) > _activeContents.Count)
                                break;

                            // Removing from the highest index down keeps the lower indexes valid
                            // during the loop.
                            for (var i = idx + count - 1; i >= idx; i--)
                                _activeContents.RemoveAt(i);
                        }
                        break;

                    case NotifyCollectionChangedAction.Reset:
                        _activeContents.Clear();
                        break;

                    // Replace and Move are ignored, so such changes leave ActiveContents out of
                    // step until the next full rebuild.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Move:
                    default:
                        break;
                }
            });
        }

        #endregion // Privates/internals

    }
}
