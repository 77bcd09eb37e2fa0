/*
 * Code-behind for the sign-in window that only loads its XAML; App.OnStartup pairs
 * SignInDialogViewModel with it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security;

namespace TDPManager.Views
{
    /// <summary>
    /// Interaction logic for SignInDialogView.xaml
    /// </summary>
    public partial class SignInDialogView : Window
    {
        public SignInDialogView()
        {
            InitializeComponent();
        }
    }
}
