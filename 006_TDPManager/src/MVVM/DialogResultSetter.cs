/*
 * Lets a view model close a window through a binding. When the attached DialogResult value on a
 * Window changes, the change callback copies it into Window.DialogResult, which makes WPF close a
 * window opened with ShowDialog.
 */
using System.Windows;

namespace TDPManager.MVVM
{
    static class DialogResultSetter
    {
        public static readonly DependencyProperty DialogResultProperty =
          DependencyProperty.RegisterAttached(
             "DialogResult",
             typeof(bool?),
             typeof(DialogResultSetter),
             new PropertyMetadata(DialogResultChanged));

        public static void SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }

        static void DialogResultChanged(
             DependencyObject d,
             DependencyPropertyChangedEventArgs e)
        {
            // The property can be attached to any DependencyObject, but a change is only acted on
            // when the target is a Window.
            Window target = d as Window;

            if (target != null)
            {
                target.DialogResult = e.NewValue as bool?;
            }
        }
    }
}
