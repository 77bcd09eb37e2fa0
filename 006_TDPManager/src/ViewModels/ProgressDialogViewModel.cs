/*
 * Progress-dialog view-model for a BackgroundWorker that the caller passes in. The constructor
 * hooks the worker's progress and completion events and then starts the worker at once, so the
 * caller must not start it. Progress reports update PercentCompleted and, if UserState is set,
 * Message. The bar stays indeterminate until the first change in percentage. On completion
 * DialogResult becomes true, or false if the worker was cancelled.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using TDPManager.MVVM;

namespace TDPManager.ViewModels
{
    internal class ProgressDialogViewModel : PropertyNotifyBase
    {
        readonly BackgroundWorker _worker;

        bool? _dialogResult;
        string _message;
        bool _isIndeterminate;
        int _percentComplete;

        public ProgressDialogViewModel(string message, BackgroundWorker worker)
        {
            _worker = worker;
            _message = message;
            _isIndeterminate = true;
            _percentComplete = 0;

            // WorkerReportsProgress is checked only here. A worker that is not marked to report
            // progress at construction keeps an indeterminate bar.
            if (worker.WorkerReportsProgress)
            {
                worker.ProgressChanged += (s, a) =>
                {
                    PercentCompleted = a.ProgressPercentage;
                    if (a.UserState != null)
                    {
                        Message = a.UserState.ToString();
                    }
                };
            }

            // Both handlers are attached before RunWorkerAsync, so the completion of a worker that
            // finishes quickly is not missed.
            worker.RunWorkerCompleted += (s, a) => { DialogResult = !a.Cancelled; };
            worker.RunWorkerAsync();
        }

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                OnPropertyChanged("DialogResult");
            }
        }

        public string Message
        {
            get { return _message; }
            private set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public bool IsIndeterminate
        {
            get { return _isIndeterminate; }
            private set
            {
                _isIndeterminate = value;
                OnPropertyChanged("IsIndeterminate");
            }
        }

        public int PercentCompleted
        {
            get { return _percentComplete; }
            private set
            {
                // A report equal to the stored value changes nothing. For example, reports of 0, 0
                // and 25 are ignored until 25, which stores the value and turns the indeterminate
                // mode off.
                if (_percentComplete != value)
                {
                    _percentComplete = value;
                    if (_isIndeterminate)
                    {
                        IsIndeterminate = false;
                    }
                    OnPropertyChanged("PercentCompleted");
                }
            }
        }

        public bool CanCancel
        {
            get
            {
                return _worker.WorkerSupportsCancellation;
            }
        }

        RelayCommand _cancelCommand;

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // CancelAsync only requests cancellation, and DoWork has to check
                    // CancellationPending. The button is disabled for a worker that does not support
                    // cancellation (CancelAsync would throw) and once a request is pending.
                    _cancelCommand = new RelayCommand(param => _worker.CancelAsync(), param => CanCancel && !_worker.CancellationPending);
                }
                return _cancelCommand;
            }
        }
    }
}
