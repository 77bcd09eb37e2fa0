/*
 * Singleton that runs a delegate on the WPF UI thread. When called from that thread the delegate
 * runs at once. From any other thread it is queued asynchronously on the application dispatcher.
 */
using System;
using System.Windows;

namespace TDPManager.Services
{
    class DispatcherService : IDispatcherService
    {
        private static DispatcherService _instance = new DispatcherService();

        private DispatcherService()
        {
            
        }

        public static IDispatcherService Instance 
        {
            get { return _instance; }
        }

        #region IDispatcherService Members

        public void BeginInvoke(Action method, params object[] args)
        {
            // On the UI thread the delegate finishes before this method returns. From other
            // threads it runs later, so callers cannot rely on it having completed.
            if (IsUIThread())
                method.DynamicInvoke(args);
            else
                Application.Current.Dispatcher.BeginInvoke(method, args);
        }

        #endregion

        #region Private methods

        private bool IsUIThread()
        {
            return Application.Current.Dispatcher.CheckAccess();
        }

        #endregion
    }
}
