using System;

namespace TDPManager.Services
{
    /// <summary>
    /// Interface to a service that gives access to a thread that makes things work.
    /// </summary>
    interface IDispatcherService
    {
        /// <summary>
        /// Invoke a method on the UI thread, immediately returning.
        /// </summary>
        /// <param name="method">Method to execute on the vie thread.</param>
        /// <param name="args">Optional arguments to method.</param>
        void BeginInvoke(Action method, params object[] args);

    }
}
