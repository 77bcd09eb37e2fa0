using System.ComponentModel;

namespace TDPManager.Services
{
    /// <summary>
    /// Interface to a service that enables the view model to manage when to show
    /// a dialog or similar service.
    /// </summary>
    interface IDialogService
    {
        /// <summary>
        /// Ask view to display an error of some type.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="title">Message box title</param>
        void ShowErrorMessage(string message, string title);

        /// <summary>
        /// Ask view to display a message of some type.
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="title">Message box title</param>
        void ShowMessage(string message, string title);

        /// <summary>
        /// Ask view to display a dialog for given model, and possibly with a given owner.
        /// </summary>
        /// <param name="viewModel">View model to display</param>
        /// <param name="ownerViewModel">Owner view model</param>
        /// <param name="isDialog">True if is to be modal.</param>
        /// <returns>Returns result from view's ShowDialog()</returns>
        bool? ShowDialog(object viewModel, object ownerViewModel = null, bool isDialog = true);

        /// <summary>
        /// Ask view to display a modal progress view.
        /// </summary>
        /// <param name="viewModel">Associated view model</param>
        /// <param name="message">Message for display.</param>
        /// <param name="worker">Worker message to publish work with.</param>
        bool? ShowProgressDialog(object viewModel, string message, BackgroundWorker worker);

        /// <summary>
        /// Shows a simple open file dialog for one file.
        /// </summary>
        /// <param name="title">Title in dialog</param>
        /// <param name="filter">Filter to use: Eg. "Text documents (.txt)|*.txt|All Files (*.*)|*.*"</param>
        /// <param name="fileName">Out param. Filename selected.</param>
        /// <returns>True if dialog was closed.</returns>
        bool? ShowOpenFileDialog(string title, string filter, ref string fileName);

        /// <summary>
        /// Shows a simple open file dialog for multiple file.
        /// </summary>
        /// <param name="title">Title in dialog</param>
        /// <param name="filter">Filter to use: Eg. "Text documents (.txt)|*.txt|All Files (*.*)|*.*"</param>
        /// <param name="fileNames">Out param. Filename(s) selected.</param>
        /// <returns>True if the dialog was closed.</returns>
        bool? ShowOpenFilesDialog(string title, string filter, ref string[] fileNames);

        /// <summary>
        /// Show a simple dialog for browsing a path.
        /// </summary>
        bool? ShowBrowsePathDialog(string title, ref string pathName);

        /// <summary>
        /// Shows a simple save dialog for one file.
        /// </summary>
        /// <param name="title">Title in dialog</param>
        /// <param name="fileName">Out param. Filename selected.</param>
        /// <param name="filter">Filter to use: Eg. "Text documents (.txt)|*.txt|All Files (*.*)|*.*"</param>
        /// <returns>True if dialog was closed.</returns>
        bool? ShowSaveFileDialog(string title, ref string fileName, string filter = null);
    }
}
