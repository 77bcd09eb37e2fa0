/*
 * Main window code-behind: its drag-over and drop handlers pass the events to the DataContext
 * through MVVM.IDropHandler, which MainWindowViewModel implements, so all drag logic lives in the
 * view-model.
 */
using System.Windows;
using System.Windows.Controls;

namespace TDPManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void DragOverHandler(object sender, DragEventArgs e)
        {
            (DataContext as MVVM.IDropHandler).DragOverEvent(sender, e);
        }

        private void DropHandler(object sender, DragEventArgs e)
        {
            (DataContext as MVVM.IDropHandler).DropEvent(sender, e);
        }
    }
}
