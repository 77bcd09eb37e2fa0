/*
 * View-model for the main window. It wraps a TDPModel and the experience server model, exposes the
 * package contents, file name, status text and busy state to bindings, and maps lazily created
 * RelayCommands onto package operations. Open, save, remove, extract and dropped files first set
 * Status and IsBusy, then do their work on a thread-pool worker that clears IsBusy in a finally
 * block. The can-execute checks of Save, Save As, Add, Delete, Extract, Publish, Sign In and
 * Upload include !IsBusy, so those commands stay disabled while work runs. Handlers on static
 * PackageModel events rename the package file from its root files until the package has been
 * opened or saved, which _tdpExists records.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;


using TDPManager.MVVM;
using TDPManager.Services;
using TDPManager.Model;
using TDPManager.Experience;
using TDPManager.TDP;

namespace TDPManager.ViewModels
{
    /// <summary>
    /// Implements IDropHandler so that MainWindow can forward file drags and drops to this
    /// view-model.
    /// </summary>
    internal class MainWindowViewModel : PropertyNotifyBase, IDropHandler
    {
        IDialogService _dialogService;
        IDispatcherService _dispatcherService;
        TDPModel _model;
        ExperienceServerModel _experienceServer;

        bool _isBusy = false;
        /// <summary>
        /// Becomes true after a successful open or a successful save, and NewPackage resets it to
        /// false. While it is false, the PackageModel event handlers below keep renaming the
        /// package file.
        /// </summary>
        bool _tdpExists = false;
        string _status;

        /// <summary>
        /// Uses the singleton services and builds a new TDPModel on the dispatcher service. The
        /// second constructor accepts all four dependencies, so other instances can be passed in.
        /// </summary>
        public MainWindowViewModel()
            : this(DialogService.Instance, DispatcherService.Instance, new TDPModel(DispatcherService.Instance), ExperienceServerModel.Instance)
        { }

        public MainWindowViewModel(IDialogService dialogService, IDispatcherService dispatcherService, TDPModel model, ExperienceServerModel experienceServer)
        {
            _dialogService = dialogService;
            _dispatcherService = dispatcherService;
            _model = model;
            _experienceServer = experienceServer;
            // These events are static on PackageModel, so the handlers do not depend on one
            // package instance and still fire after OpenPackage replaces ActivePackage with a new
            // PackageModel.
            PackageModel.OnAnyRootSet += PackageModel_OnAnyRootSet;
            PackageModel.OnFirstFilesAdded += PackageModel_OnFirstFilesAdded;
            PackageModel.OnEntryRemoved += PackageModel_OnEntryRemoved;
            PackageModel.OnFilesAdded += PackageModel_OnFilesAdded;
        }

        public bool IsPublishMode
        {
            get { return _model.IsPublishMode; }
        }

        public bool IsExperienceMode
        {
            get { return _experienceServer.IsEnabled; }
        }

        /// <summary>
        /// Has no field of its own. The IsBusy setter raises the change for this property as well.
        /// </summary>
        public bool IsReady
        {
            get { return !_isBusy; }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                // This setter runs on thread-pool workers too, inside their finally blocks, so
                // both notifications can be raised from a worker thread.
                _isBusy = value;
                OnPropertyChanged("IsBusy");
                OnPropertyChanged("IsReady");
            }
        }

        public string Status
        {
            get { return _status; }
            private set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Returns the model's collection itself, so additions and removals made by the model show
        /// up in the bound list directly.
        /// </summary>
        public ObservableCollection<PackageEntryVM> PackageContents
        {
            get { return _model.ActiveContents; }
        }

        /// <summary>
        /// Raises no change notification. DeleteEntryCommand reads it both in its can-execute check
        /// and when it runs.
        /// </summary>
        public PackageEntryVM SelectedEntry { get; set; }

        public string FileName
        {
            // Read through ActivePackage on every get. Code that renames the package calls
            // OnPropertyChanged("FileName") itself, because changes inside the package are not
            // forwarded here.
            get { return _model.ActivePackage.FileName; }
        }

        #region Command Bindings

        RelayCommand _aboutCommand;
        public RelayCommand AboutCommand
        {
            // Every command follows this pattern: it is created on the first get and cached in its
            // field, so a binding always gets the same instance.
            get
            {
                if (_aboutCommand == null)
                {
                    _aboutCommand = new RelayCommand(p => { }, p => false);
                }
                return _aboutCommand;
            }
        }

        RelayCommand _exitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                if (_exitCommand == null)
                {
                    _exitCommand = new RelayCommand(p => Application.Current.Shutdown());
                }
                return _exitCommand;
            }
        }

        RelayCommand _newCommand;
        public RelayCommand NewCommand
        {
            get
            {
                if (_newCommand == null)
                {
                    _newCommand = new RelayCommand(p => NewPackage());
                }
                return _newCommand;
            }
        }

        RelayCommand _openCommand;
        public RelayCommand OpenCommand
        {
            get
            {
                if (_openCommand == null)
                {
                    _openCommand = new RelayCommand(p => OpenPackage());
                }
                return _openCommand;
            }
        }

        RelayCommand _saveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Saves to the current FileName without asking. For a package that has never
                    // been saved, this is the name built by the PackageModel handlers.
                    _saveCommand = new RelayCommand(p => SavePackage(), p => !IsBusy);
                }
                return _saveCommand;
            }
        }

        RelayCommand _saveAsCommand;
        public RelayCommand SaveAsCommand
        {
            get
            {
                if (_saveAsCommand == null)
                {
                    _saveAsCommand = new RelayCommand(p => SavePackageAs(), p => !IsBusy);
                }
                return _saveAsCommand;
            }
        }

        RelayCommand _addEntryCommand;
        public RelayCommand AddEntryCommand
        {
            get
            {
                if (_addEntryCommand == null)
                {
                    _addEntryCommand = new RelayCommand(p => AddEntry(), p => !IsBusy);
                }
                return _addEntryCommand;
            }
        }

        RelayCommand _deleteEntryCommand;
        public RelayCommand DeleteEntryCommand
        {
            get
            {
                if (_deleteEntryCommand == null)
                {
                    // With no selection the command is disabled, so RemoveEntry never receives a
                    // null entry through this binding.
                    _deleteEntryCommand = new RelayCommand(p => RemoveEntry(SelectedEntry), p => !IsBusy && SelectedEntry != null);
                }
                return _deleteEntryCommand;
            }
        }

        RelayCommand _extractCommand;
        public RelayCommand ExtractCommand
        {
            get
            {
                if (_extractCommand == null)
                {
                    // Extract, Publish and Upload share the CanSaveContents condition from the
                    // model.
                    _extractCommand = new RelayCommand(p => ExtractContents(), p => !IsBusy && _model.CanSaveContents());
                }
                return _extractCommand;
            }
        }

        RelayCommand _publishCommand;
        public RelayCommand PublishCommand
        {
            get
            {
                if (_publishCommand == null)
                {
                    _publishCommand = new RelayCommand(p => PublishContents(), p => !IsBusy && _model.CanSaveContents());
                }
                return _publishCommand;
            }
        }

        RelayCommand _signInCommand;
        public RelayCommand SignInCommand
        {
            get
            {
                if (_signInCommand == null)
                {
                    // SignIn needs !IsSignedIn and Upload needs IsSignedIn, so at most one of the
                    // two is enabled at any time.
                    _signInCommand = new RelayCommand(p => SignIn(), p => !IsBusy && !_experienceServer.IsSignedIn);
                }
                return _signInCommand;
            }
        }

        RelayCommand _uploadCommand;
        public RelayCommand UploadCommand
        {
            get
            {
                if (_uploadCommand == null)
                {
                    _uploadCommand = new RelayCommand(p => Upload(), p => !IsBusy && _model.CanSaveContents() && _experienceServer.IsSignedIn);
                }
                return _uploadCommand;
            }
        }

        RelayCommand _cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // Only sets the Cancel flag on the active package. Once the flag is set, the
                    // can-execute check fails and the command disables itself.
                    _cancelCommand = new RelayCommand(p => { _model.ActivePackage.Cancel = true; }, p => _model.ActivePackage != null && !_model.ActivePackage.Cancel);
                }
                return _cancelCommand;
            }
        }
        #endregion

        #region Drag and Drop Support
        public void DragOverEvent(Object sender, DragEventArgs e)
        {
            // Anything other than a file-drop string array is refused by setting Effects to None.
            // For file drops the effects chosen by WPF are left unchanged. Handled is set in both
            // cases.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[]))
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        public void DropEvent(Object sender, DragEventArgs e)
        {
            Object data = e.Data.GetData(DataFormats.FileDrop);
            if (data is string[])
            {
                string[] files = data as string[];
                // An empty drop does nothing and does not enter the busy state.
                if (files != null && files.Length > 0)
                {
                    Status = "Adding files to package...";
                    IsBusy = true;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            // A false result means that some files were not added. An exception
                            // gets its own message containing the exception text.
                            if (!_model.AddFilesToContents(files))
                            {
                                // BeginInvoke posts the dialog to the dispatcher and returns at
                                // once, so IsBusy may already be false before the message appears.
                                _dispatcherService.BeginInvoke(new Action(() => { _dialogService.ShowErrorMessage("There was an issue adding one or more files to the package.", "Technical Data Package"); }));
                            }
                        }
                        catch (Exception ex)
                        {
                            _dispatcherService.BeginInvoke(new Action(() => { _dialogService.ShowErrorMessage("One or more files could not be added to the package:\n" + ex.Message, "Technical Data Package"); }));
                        }
                        finally
                        {
                            IsBusy = false;
                        }
                    });
                }
            }
        }
        #endregion

        #region File Operations and Background Work
        void NewPackage()
        {
            // Resetting _tdpExists lets the PackageModel handlers name the new package again.
            _model.NewPackage();
            _tdpExists = false;
            OnPropertyChanged("FileName");
        }

        void OpenPackage()
        {
            // The dialog opens in the folder of the current package. For example, "C:\Pkgs\A.tdp"
            // gives the start value "C:\Pkgs\".
            string defaultPath = Path.GetDirectoryName(_model.ActivePackage.FileName) + Path.DirectorySeparatorChar;
            string fileName = defaultPath;
            if (_dialogService.ShowOpenFileDialog("Selected TDP", "TDP Files|*.tdp|All File|*.*", ref fileName) == true)
            {
                Status = "Loading package...";
                IsBusy = true;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        // The new PackageModel is built on the worker thread. If its constructor
                        // throws InvalidDataException, the user sees a size error and gets a fresh
                        // package. Other exceptions are not caught here and reach the handler
                        // installed in App.OnStartup.
                        _model.ActivePackage = new PackageModel(fileName);
                        // Set only after the constructor has succeeded, which stops automatic
                        // renaming for the opened file.
                        _tdpExists = true;
                        OnPropertyChanged("FileName");
                    }
                    catch (InvalidDataException)
                    {
                        MessageBox.Show(String.Format("Could not open {0}.\n\nMaximum file size exceeded.", fileName), "Error");
                        NewPackage();
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });
            }
        }

        void SavePackage()
        {
            Status = "Saving package...";
            IsBusy = true;
            ThreadPool.QueueUserWorkItem(o => 
            { 
                try
                {
                    // _tdpExists becomes true only when Save returns true, so a failed save leaves
                    // automatic naming active.
                    if (_model.ActivePackage.Save(_model.ActivePackage.FileName))
                        _tdpExists = true;
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// The dialog starts with the current file name. If the user confirms, the new name is
        /// stored before SavePackage runs, so the save writes to the chosen path. If the user
        /// cancels, nothing changes.
        /// </summary>
        void SavePackageAs()
        {
            string fileName = _model.ActivePackage.FileName;
            if (_dialogService.ShowSaveFileDialog("Save TDP", ref fileName, "TDP Files|*.tdp|All Files|*.*") == true)
            {
                _model.ActivePackage.FileName = fileName;
                OnPropertyChanged("FileName");
                SavePackage();
            }
        }

        /// <summary>
        /// Unlike dropped files, selected files are added on the calling thread without setting
        /// IsBusy or Status.
        /// </summary>
        void AddEntry()
        {
            string[] files = new string[0];
            if (_dialogService.ShowOpenFilesDialog("Select files to add to the package", "All Files|*.*", ref files) == true)
            {
                if (!_model.AddFilesToContents(files))
                {
                    _dialogService.ShowErrorMessage("There was an issue adding one or more files to the package.", "Technical Data Package");
                }
            }
        }

        void RemoveEntry(PackageEntryVM entry)
        {
            Status = "Removing entry from package...";
            IsBusy = true;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Root state is read before the entry is deleted. In publish mode, removing
                    // the root promotes the first remaining entry so that a root still exists. An
                    // emptied package keeps no root. The promotion is queued on the dispatcher
                    // after the deletion, which reaches ActiveContents through it.
                    bool publishRootRemoved = IsPublishMode && entry.IsRoot;
                    _model.DeleteEntry(entry);
                    if (publishRootRemoved)
                    {
                        _dispatcherService.BeginInvoke(new Action(() => { if (_model.ActiveContents.Count > 0) _model.ActiveContents[0].IsRoot = true; }));
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        void ExtractContents()
        {
            // For a modified package, any answer other than Yes stops the extraction before a
            // directory is chosen.
            if (_model.ActivePackage.IsModified)
            {
                if (MessageBox.Show("The active package has been modified. Do you wish to extract without saving?", "TDP Manager", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // Starts empty, so the browse dialog has no preset directory.
            string pathName = "";
            if (_dialogService.ShowBrowsePathDialog("Choose a directory to extract into", ref pathName) == true)
            {
                Status = "Extracting contents of package...";
                IsBusy = true;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        _model.ExtractActiveContents(pathName);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });
            }
        }

        void PublishContents()
        {
            // Runs on the calling thread. A null or empty response counts as success, and any
            // other text is the error shown to the user.
            string callResponse = _model.PublishContents();
            if (String.IsNullOrEmpty(callResponse))
            {
                _dialogService.ShowMessage("Package submitted to the Publish 3D Automated service.", "Submit to Publish 3D");
            }
            else
            {
                _dialogService.ShowErrorMessage("Failed to submit package:\n\n" + callResponse, "Submit to Publish 3D");
            }
        }

        void SignIn()
        {
            // The sign-in view-model gets the same dialog service and server model, so a
            // successful sign-in there enables UploadCommand here.
            SignInDialogViewModel vm = new SignInDialogViewModel(_dialogService, _experienceServer);
            _dialogService.ShowDialog(vm);
        }

        void Upload()
        {
            string callResponse = string.Empty;
            bool isUploaded = false;
            BackgroundWorker importFile = new BackgroundWorker();
            // DoWork writes isUploaded and callResponse through the closure on the worker thread.
            // They are read after ShowProgressDialog returns.
            importFile.DoWork += (s, a) => { isUploaded = _experienceServer.Upload(_model.ActivePackage.FileName, out callResponse); };
            importFile.WorkerReportsProgress = true;
            // Success needs both a true dialog result and a true upload result. In every other
            // case the error text is shown, with callResponse appended; it stays empty if the
            // upload never set it.
            if (_dialogService.ShowProgressDialog(null, "Uploading to the Experience Server. Please wait...", importFile) == true && isUploaded)
            {
                _dialogService.ShowMessage("Package Uploaded", "Upload to Experience Server");
            }
            else
            {
                _dialogService.ShowErrorMessage("Failed to upload file.\n" + callResponse, "Experience Server");
            }
        }

        /// <summary>
        /// Does nothing once the package has been opened or saved. Otherwise it names the package
        /// after the last root file. If the "defaultFilePath" app setting names an existing
        /// directory, the user counts as admin and the file keeps its current folder. Otherwise the
        /// folder and base name come from the root's original path, if one is known. Example: the
        /// root file "Part.step" has the original path "D:\Work\Part.step"; an end user gets
        /// "D:\Work\Part.tdp", and an admin gets the current folder plus "Part.tdp".
        /// </summary>
        private void PackageModel_OnAnyRootSet()
        {
            if (!_tdpExists)
            {
                string[] roots = _model.ActivePackage.GetRootFiles();
                
                // Is this an enduser or an admin?
                string settingsDefaultFilePath = ConfigurationManager.AppSettings["defaultFilePath"];
                bool adminUser = false;
                // Directory.Exists returns false for a missing or null setting, so without the
                // setting the user is treated as an end user.
                if (Directory.Exists(settingsDefaultFilePath))
                {
                    adminUser = true;
                }

                string newFileName = "NewPackage";
                if (roots.Length > 0)
                {
                    newFileName = Path.GetFileNameWithoutExtension(roots[roots.Length - 1]);
                    string newPath = Path.GetDirectoryName(FileName);
                
                    // Override .tdp output folder for end users
                    string originalFilePath = _model.ActivePackage.GetFileOriginalPath(roots[roots.Length - 1]);
                    if (!adminUser && !String.IsNullOrEmpty(originalFilePath))
                    {
                        newFileName = Path.GetFileNameWithoutExtension(originalFilePath);
                        newPath = Path.GetDirectoryName(originalFilePath);
                    }
                    // GetDirectoryName drops the trailing separator, so a backslash is added back
                    // before the name is joined on.
                    if (!newPath.EndsWith("\\")) newPath = newPath + "\\";
                    _model.ActivePackage.FileName = newPath + newFileName + ".tdp";
                }
                else
                {
                    // Without any root, a unique name based on "NewPackage" is given instead of a
                    // path built from a root file.
                    _model.ActivePackage.SetUniqueName(newFileName);
                }

                OnPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Uses the same admin and original-path rule as PackageModel_OnAnyRootSet. When there are
        /// no roots, however, the file name is left unchanged instead of being reset to
        /// "NewPackage".
        /// </summary>
        private void PackageModel_OnFirstFilesAdded()
        {
            if (!_tdpExists)
            {
                string[] roots = _model.ActivePackage.GetRootFiles();
                if (roots.Length > 0)
                {
                    // Is this an enduser or an admin?
                    string settingsDefaultFilePath = ConfigurationManager.AppSettings["defaultFilePath"];
                    bool adminUser = false;
                    if (Directory.Exists(settingsDefaultFilePath))
                    {
                        adminUser = true;
                    }
                
                    string newFileName = Path.GetFileNameWithoutExtension(roots[roots.Length - 1]);
                    string newPath = Path.GetDirectoryName(_model.ActivePackage.FileName);
                
                    // Override .tdp output folder for end users
                    string originalFilePath = _model.ActivePackage.GetFileOriginalPath(roots[roots.Length - 1]);
                    if (!adminUser && !String.IsNullOrEmpty(originalFilePath))
                    {
                        newFileName = Path.GetFileNameWithoutExtension(originalFilePath);
                        newPath = Path.GetDirectoryName(originalFilePath);
                    }
                    if (!newPath.EndsWith("\\")) newPath = newPath + "\\";
                    _model.ActivePackage.FileName = newPath + newFileName + ".tdp";
                    OnPropertyChanged("FileName");
                }
            }
        }

        private void PackageModel_OnEntryRemoved()
        {
            if (!_tdpExists)
            {
                string[] roots = _model.ActivePackage.GetRootFiles();
                // Ignores the admin and original-path rule. It only takes a unique name:
                // "NewPackage" when the package is empty or has no root, otherwise the base name
                // of the last root file.
                if (_model.ActivePackage.Contents.Count == 0 || roots.Length == 0)
                {
                    _model.ActivePackage.SetUniqueName("NewPackage");
                }
                else if (roots.Length > 0)
                {
                    _model.ActivePackage.SetUniqueName(Path.GetFileNameWithoutExtension(roots[roots.Length - 1]));
                }
                OnPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Same naming as PackageModel_OnFirstFilesAdded: nothing happens without roots or after
        /// the package has been opened or saved.
        /// </summary>
        private void PackageModel_OnFilesAdded()
        {
            if (!_tdpExists)
            {
                string[] roots = _model.ActivePackage.GetRootFiles();
                if (roots.Length > 0)
                {
                    // Is this an enduser or an admin?
                    string settingsDefaultFilePath = ConfigurationManager.AppSettings["defaultFilePath"];
                    bool adminUser = false;
                    if (Directory.Exists(settingsDefaultFilePath))
                    {
                        adminUser = true;
                    }

                    string newFileName = Path.GetFileNameWithoutExtension(roots[roots.Length - 1]);
                    string newPath = Path.GetDirectoryName(_model.ActivePackage.FileName);

                    // Override .tdp output folder for end users
                    string originalFilePath = _model.ActivePackage.GetFileOriginalPath(roots[roots.Length - 1]);
                    if (!adminUser && !String.IsNullOrEmpty(originalFilePath))
                    {
                        newFileName = Path.GetFileNameWithoutExtension(originalFilePath);
                        newPath = Path.GetDirectoryName(originalFilePath);
                    }
                    if (!newPath.EndsWith("\\")) newPath = newPath + "\\";
                    _model.ActivePackage.FileName = newPath + newFileName + ".tdp";
                
                    OnPropertyChanged("FileName");
                }
            }
        }
        #endregion
    }
}
