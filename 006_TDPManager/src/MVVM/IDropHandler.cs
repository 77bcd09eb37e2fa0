using System.Windows;

namespace TDPManager.MVVM
{
    /// <summary>
    /// Interface to support drag and drop commands.
    /// </summary>
    public interface IDropHandler
    {
        /// <summary>
        /// In order to get drag-drop, register these with 
        /// allow-drop in the window.
        /// </summary>
        void DragOverEvent(object sender, DragEventArgs e);

        /// <summary>
        /// Handles the drop itself, after DragOverEvent has set the allowed effects.
        /// </summary>
        void DropEvent(object sender, DragEventArgs e);
    }
}
