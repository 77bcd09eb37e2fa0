/*
 * Tracks whether the application's Entity Framework database can be reached, and raises events as
 * connections open, fail and close. The constructor creates a context kept for the helper's
 * lifetime, reads the provider of the DefaultConnection connection string and hooks the
 * StateChange and Disposed events of that context's connection. CheckConnection runs when called
 * directly or from the timer set by StartTimer; it resets the failure counter and tries to open
 * and close the shared connection. Callers report later failures through ReportConnectionError,
 * and IsConnectionOk combines the last check result with that counter. InitializeDatabase creates
 * and initializes the database with a separate context.
 */
using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Threading;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic
{
    public class DatabaseConnectionHelper
    {
        /// <summary>
        /// Shared context whose connection is tested by CheckConnection and watched by the handlers
        /// hooked in the constructor.
        /// </summary>
        ApplicationDbContext _Context;
        Timer _CheckDatabaseConnectionTimer = null;
        string _LastConnectionError;
        string _Provider;
        public bool IsConnectionOk
        {
            get
            {
                // True only when the last check passed and nothing has been reported since; for
                // example, a passing check followed by two ReportConnectionError calls reads false
                // until the next CheckConnection resets the counter.
                return _LastDbConnectionCheckResult && _DbFailuresSinceLastDbConnectionCheck == 0;
            }
        }
        DateTime? _LastDbConnectionCheck = default(DateTime?);
        bool _LastDbConnectionCheckResult = default(bool);

        int _DbFailuresSinceLastDbConnectionCheck;
        public int DbFailuresSinceLastDbConnectionCheck
        {
            get
            {
                return _DbFailuresSinceLastDbConnectionCheck;
            }
        }

        public string LastConnectionError
        {
            get
            {
                return _LastConnectionError;
            }
        }

        public bool IsConnectionRetryTimerRunning
        {
            get
            {
                return _CheckDatabaseConnectionTimer != null;
            }
        }

        public string Provider
        {
            get
            {
                return _Provider;
            }
        }

        public DatabaseConnectionHelper()
        {
            _Context = new ApplicationDbContext();
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["DefaultConnection"];
            if (cs != null)
            {
                // Provider stays null when DefaultConnection is not configured.
                _Provider = cs.ProviderName;
            }
            _Context.Database.Connection.StateChange += Connection_StateChange;
            _Context.Database.Connection.Disposed += Connection_Disposed;
        }

        public void StartTimer(TimeSpan dueTime, TimeSpan period)
        {
            // The callback runs on a thread-pool thread, first after dueTime and then every
            // period, with this instance as its state.
            _CheckDatabaseConnectionTimer = new Timer(RecheckDatabaseConnectionTimerCallback, this, dueTime, period);
        }

        public void StopTimer()
        {
            if (_CheckDatabaseConnectionTimer != null)
            {
                _CheckDatabaseConnectionTimer.Dispose();
                _CheckDatabaseConnectionTimer = null;
            }
        }

        /// <summary>
        /// Entity Framework accepts a DbConfiguration only before it first uses its configuration,
        /// so this call has to come before any context is used.
        /// </summary>
        public void SetDbConfiguration()
        {
            System.Data.Entity.DbConfiguration.SetConfiguration(new ApplicationDbConfiguration());
        }

        public bool InitializeDatabase()
        {
            bool result = false;
            _LastDbConnectionCheck = DateTime.Now;
            try
            {
                using (var Context = new ApplicationDbContext())
                {
                    Context.Database.CreateIfNotExists();
                    // Passing true forces the initializer to run even if it already ran for this
                    // context type in the app domain.
                    Context.Database.Initialize(true);
                    var Connection = Context.Database.Connection;
                    // If the connection is still closed, a brief open and close proves the server
                    // is reachable.
                    if (Connection.State == System.Data.ConnectionState.Closed)
                    {
                        Connection.Open();
                        Connection.Close();
                    }
                    _LastDbConnectionCheckResult = true;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged, kept in LastConnectionError and announced through
                // ConnectionOpenFail; the failure counter is left untouched.
                string AggregatedMessage = ExceptionUtility.WriteExceptionToString(ex);
                ExceptionUtility.LogExceptionToFile(ex, nameof(InitializeDatabase));
                _LastConnectionError = AggregatedMessage;
                _LastDbConnectionCheckResult = false;
                OnConnectionOpenFail(EventArgs.Empty);
                result = false;
            }
            return result;
        }

        public event EventHandler ConnectionOpenOk;
        public event EventHandler ConnectionOpenFail;
        public event EventHandler ConnectionClose;

        public void CheckConnection() {
            string errorMessage = null;

            // Resetting the counter first means reports made before this check no longer affect
            // IsConnectionOk. On success errorMessage stays null, which clears
            // LastConnectionError.
            _DbFailuresSinceLastDbConnectionCheck = 0;
            _LastDbConnectionCheck = DateTime.Now;
            _LastDbConnectionCheckResult = TestConnectionToDatabase(_Context, ref errorMessage);
            _LastConnectionError = errorMessage;
        }

        public void ReportConnectionError()
        {
            _DbFailuresSinceLastDbConnectionCheck++;
        }
        private void RecheckDatabaseConnectionTimerCallback(Object state)
        {
            CheckConnection();
        }

        private bool TestConnectionToDatabase(ApplicationDbContext context, ref string errorMessage)
        {
            bool result = false;
            try
            {
                var Connection = context.Database.Connection;
                // An already-open connection is not touched and counts as a success.
                if (Connection.State == System.Data.ConnectionState.Closed)
                {
                    Connection.Open();
                    OnConnectionOpenOk(EventArgs.Empty);
                    Connection.Close();
                }
                result = true;
            }
            catch (Exception ex)
            {
                string AggregatedMessage = ExceptionUtility.WriteExceptionToString(ex);
                errorMessage = AggregatedMessage;
                OnConnectionOpenFail(EventArgs.Empty);
            }
            return result;
        }

        void Connection_StateChange(object sender, System.Data.StateChangeEventArgs e)
        {
            // Open is raised only on a transition into Open and close only on a transition into
            // Closed, so, for example, going from Broken to Closed raises ConnectionClose.
            if (e.CurrentState == System.Data.ConnectionState.Open && e.OriginalState != System.Data.ConnectionState.Open)
            {
                OnConnectionOpenOk(EventArgs.Empty);
            }
            else if (e.CurrentState == System.Data.ConnectionState.Closed && e.OriginalState != System.Data.ConnectionState.Closed)
            {
                OnConnectionClose(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disposal raises ConnectionClose whatever state the connection was in.
        /// </summary>
        void Connection_Disposed(object sender, EventArgs e)
        {
            OnConnectionClose(EventArgs.Empty);
        }

        /// <summary>
        /// The null-conditional call makes raising with no subscribers a no-op; the virtual On
        /// methods let derived classes intercept each event.
        /// </summary>
        protected virtual void OnConnectionOpenOk(EventArgs e)
        {
            ConnectionOpenOk?.Invoke(this, e);
        }

        protected virtual void OnConnectionOpenFail(EventArgs e)
        {
            ConnectionOpenFail?.Invoke(this, e);
        }

        protected virtual void OnConnectionClose(EventArgs e)
        {
            ConnectionClose?.Invoke(this, e);
        }
    }
}
