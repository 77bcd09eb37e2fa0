/*
 * Handles application startup and unhandled errors. OnStartup installs an AppDomain-wide handler
 * for unhandled exceptions, then pairs SignInDialogViewModel with SignInDialogView in the dialog
 * service, and only then runs the base startup. ApplicationExit signs the experience server model
 * out if a session is still active.
 */
using System;
using System.Windows;
using TDPManager.Services;
using TDPManager.Experience;
using TDPManager.ViewModels;


namespace TDPManager
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            (DialogService.Instance as DialogService).AddViewMapping(typeof(SignInDialogViewModel), typeof(Views.SignInDialogView));
            base.OnStartup(e);
        }

        void ApplicationExit(object sender, ExitEventArgs e)
        {
            if (ExperienceServerModel.Instance.IsSignedIn)
            {
                ExperienceServerModel.Instance.SignOut();
            }
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The message from the exception is shown in an error box. The finally block shuts
                // the application down even if reading the message or showing the box throws.
                string msg = ((Exception)e.ExceptionObject).Message;
                MessageBox.Show("Exception detected - Please contact the developers with the following information:\n\n" + msg, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Current.Shutdown();
            }
        }
    }
}
