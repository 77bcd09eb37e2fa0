using System.ComponentModel;
using System.Windows.Controls;
using TDPManager.Experience;
using TDPManager.MVVM;
using TDPManager.Services;

namespace TDPManager.ViewModels
{
    /// <summary>
    /// View model for the sign-in dialog; setting DialogResult to true is how a successful sign-in
    /// is reported to the view.
    /// </summary>
    class SignInDialogViewModel : PropertyNotifyBase
    {
        private readonly IDialogService _dialogService;
        private readonly ExperienceServerModel _experienceServer;
        private bool? _dialogResult = null;
        private RelayCommand _loginCommand;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="dialogService">Reference to the dialog service</param>
        public SignInDialogViewModel(
            IDialogService dialogService,
            ExperienceServerModel experienceServer)
        {
            _dialogService = dialogService;
            _experienceServer = experienceServer;
        }

        /// <summary>
        /// The active login user.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The dialog's result.
        /// </summary>
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                OnPropertyChanged(nameof(DialogResult));
            }
        }

        /// <summary>
        /// The command executed by the View to sign-in to the Experience Server.
        /// </summary>
        public RelayCommand LoginCommand
        {
            get
            {
                if (_loginCommand == null)
                {
                    // Created lazily once; the can-execute check assumes the command parameter is
                    // the dialog's PasswordBox.
                    _loginCommand = new RelayCommand((p) => OnLogin(p),
                        (p) => { return !string.IsNullOrWhiteSpace(UserName) && (p as PasswordBox).SecurePassword.Length > 0; });
                }

                return _loginCommand;
            }
        }

        private void OnLogin(object p)
        {
            bool isAuthenticated = false;
            string error = string.Empty;

            var password = (p as PasswordBox).SecurePassword;
            var worker = new BackgroundWorker();
            worker.DoWork += (s, a) =>
            {
                // Runs on the background worker, so UserName is read off the UI thread; the password
                // was copied on the UI thread; error is filled through the out parameter.
                isAuthenticated = _experienceServer.SignIn(UserName, password, out error);
            };

            // Blocks until the progress dialog closes; both the dialog result and the sign-in
            // outcome must be true to accept the login.
            var result = _dialogService.ShowProgressDialog(null, "Authenticating user. Please wait...", worker);
            if (result == true && isAuthenticated)
            {
                (p as PasswordBox).Clear();
                DialogResult = true;
            }
            else
            {
                // A failed sign-in with no error text closes nothing and shows no message.
                if (!string.IsNullOrEmpty(error))
                {
                    _dialogService.ShowErrorMessage("Failed to sign-in to the Experience Server\n\n" + error, "Experience Server");
                }
            }
        }
    }
}
