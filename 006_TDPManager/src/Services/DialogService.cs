/*
 * Singleton that performs the modal UI for view models: message boxes, windows created from view
 * model types, a progress dialog, and open, save and folder pickers. Every one of these is owned
 * by the application's main window. A view model type must first be registered with AddViewMapping
 * before ShowDialog can find its window. The file dialogs share one pattern. The ref path argument
 * seeds the starting folder and file name, and after the dialog closes the dialog's path is
 * written back through that same ref argument along with the dialog's result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using TDPManager.ViewModels;
using TDPManager.Views;

namespace TDPManager.Services
{
    class DialogService : IDialogService
    {
        #region Private Members

        /// <summary>
        /// Maps a view model type to the Window type that is created for it. Filled only through
        /// AddViewMapping.
        /// </summary>
        private readonly Dictionary<Type, Type> _viewMappings;

        /// <summary>
        /// Adapts a WPF Window to the WinForms owner interface so the WinForms folder dialog can be
        /// parented to the main window's handle.
        /// </summary>
        private class WinFormsWrapper : System.Windows.Forms.IWin32Window
        {
            public WinFormsWrapper(Window owner)
            {
                Handle = new WindowInteropHelper(owner).Handle;
            }

            public IntPtr Handle { get; private set; }
        }

        #endregion
        private static DialogService _instance = new DialogService();

        private DialogService()
        {
            _viewMappings = new Dictionary<Type, Type>();
        }

        public static IDialogService Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same view model type is registered twice.
        /// </summary>
        public void AddViewMapping(Type vmType, Type vType)
        {
            _viewMappings.Add(vmType, vType);
        }

        #region IDialogService Members

        public void ShowErrorMessage(string message, string title)
        {
            MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowMessage(string message, string title)
        {
            MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the window's dialog result when shown modally. A modeless window returns true as
        /// soon as it is shown. Returns null if anything fails, including an unmapped view model
        /// type or a view that cannot be created.
        /// </summary>
        public bool? ShowDialog(object viewModel, object ownerViewModel = null, bool isDialog = true)
        {
            try
            {
                // An unregistered view model type throws KeyNotFoundException here, and the empty
                // catch turns that into a null return.
                Type viewType = _viewMappings[viewModel.GetType()];
                if (viewType != null)
                {
                    // The mapped type must derive from Window and have a public parameterless
                    // constructor, otherwise the cast or CreateInstance throws and the method
                    // returns null.
                    Window window = (Window) System.Activator.CreateInstance(viewType);
                    window.Owner = Application.Current.MainWindow;
                    window.DataContext = viewModel;
                    if (isDialog)
                        return window.ShowDialog();
                    else
                    {
                        window.Show();
                        return true;
                    }
                }
            }
            catch
            {
                
            }
            return null;
        }

        /// <summary>
        /// Blocks until the progress window closes. The window's DataContext is built from message
        /// and worker rather than from the viewModel argument.
        /// </summary>
        public bool? ShowProgressDialog(object viewModel, string message, BackgroundWorker worker)
        {
            Window window = (Window) System.Activator.CreateInstance(typeof(ProgressDialogView));
            window.Owner = Application.Current.MainWindow;
            window.DataContext = new ProgressDialogViewModel(message, worker);
            return window.ShowDialog();
        }

        public bool? ShowOpenFileDialog(string title, string filter, ref string fileName)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = title;
            dialog.CheckFileExists = true;
            // Only a non-blank name seeds the dialog. For example, C:\gone\a.step with no C:\gone
            // folder starts in the defaultFilepath app setting if that folder exists, otherwise in
            // the user's Documents folder, with a.step as the suggested name.
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    string dir = Path.GetDirectoryName(fileName);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    {
                        dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        string defaultDir = ConfigurationManager.AppSettings["defaultFilepath"];
                        if (Directory.Exists(defaultDir))
                            dir = defaultDir;
                    }

                    dialog.InitialDirectory = dir;
                    dialog.FileName = Path.GetFileName(fileName);
                }
                catch
                {
                    // The Path methods throw on illegal characters. In that case the whole string
                    // becomes the file name and no starting folder is set.
                    dialog.FileName = fileName;
                }
            }
            if (filter != null)
                dialog.Filter = filter;

            bool? retValue = dialog.ShowDialog(Application.Current.MainWindow);
            // fileName is overwritten even when the user cancels, so callers should check the
            // returned value before trusting it.
            fileName = dialog.FileName;
            return retValue;
        }

        public bool? ShowOpenFilesDialog(string title, string filter, ref string[] fileNames)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = title;
            dialog.Multiselect = true;
            dialog.CheckFileExists = true;
            // Only the first name is used to pick the starting folder and suggested name.
            if (fileNames != null && fileNames.Length > 0 && !string.IsNullOrWhiteSpace(fileNames[0]))
            {
                try
                {
                    string dir = Path.GetDirectoryName(fileNames[0]);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    {
                        dir = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        string defaultDir = ConfigurationManager.AppSettings["defaultFilepath"];
                        if (System.IO.Directory.Exists(defaultDir))
                            dir = defaultDir;
                    }

                    dialog.InitialDirectory = dir;
                    dialog.FileName = Path.GetFileName(fileNames[0]);
                }
                catch
                {
                    dialog.FileName = fileNames[0];
                }
            }
            if (filter != null)
                dialog.Filter = filter;

            bool? retValue = dialog.ShowDialog(Application.Current.MainWindow);
            // Receives every selected path. The caller's array is replaced, not filled in.
            fileNames = dialog.FileNames;
            return retValue;
        }

        public bool? ShowBrowsePathDialog(string title, ref string pathName)
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                SelectedPath = pathName,
                ShowNewFolderButton = true
            };

            // WinFormsWrapper supplies the main window's handle as the owner of the folder dialog.
            System.Windows.Forms.DialogResult result = folderDialog.ShowDialog(new WinFormsWrapper(Application.Current.MainWindow));

            pathName = folderDialog.SelectedPath;
            // Only OK maps to true. Cancel and every other WinForms result give false, so this
            // method never returns null.
            return result == System.Windows.Forms.DialogResult.OK ? true : false;
        }

        public bool? ShowSaveFileDialog(string title, ref string fileName, string filter = null)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = title;
            // Set before the blank check so an empty name still reaches the dialog. No
            // CheckFileExists, because a save target may not exist yet.
            dialog.FileName = fileName;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    string dir = Path.GetDirectoryName(fileName);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    {
                        dir = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        string defaultDir = ConfigurationManager.AppSettings["defaultFilepath"];
                        if (System.IO.Directory.Exists(defaultDir))
                            dir = defaultDir;
                    }

                    dialog.InitialDirectory = dir;
                    dialog.FileName = Path.GetFileName(fileName);
                }
                catch
                {
                    dialog.FileName = fileName;
                }
            }
            if (filter != null)
                dialog.Filter = filter;

            bool? retValue = dialog.ShowDialog(Application.Current.MainWindow);
            // As with the open dialog, the ref argument is overwritten whatever the user chose.
            fileName = dialog.FileName;
            return retValue;
        }

        
        #endregion
    }
}
