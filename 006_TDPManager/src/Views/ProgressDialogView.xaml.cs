using System.Windows;
using TDPManager.ViewModels;

namespace TDPManager.Views
{
    /// <summary>
    /// Interaction logic for ProgressDialogView.xaml
    /// </summary>
    public partial class ProgressDialogView : Window
    {
        /// <summary>
        /// Only loads the XAML. Message, progress and cancel all come from bindings.
        /// </summary>
        public ProgressDialogView()
        {
            InitializeComponent();
        }
    }
}
