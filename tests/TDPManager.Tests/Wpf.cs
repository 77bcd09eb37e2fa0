// Stands in, for the tests only, for the WPF parts (PresentationFramework, PresentationCore) that Mono lacks
// and that the package classes and MainWindowViewModel name; the message box answers None.
namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text) => Show(text, "");
        public static MessageBoxResult Show(string text, string caption) => Show(text, caption, MessageBoxButton.OK);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) => MessageBoxResult.None;
    }
    public class DragEventArgs { }
}
