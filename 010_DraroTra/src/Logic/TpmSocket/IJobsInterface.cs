using System;
using System.Linq;

namespace DraroTra.Logic.TpmSocket
{
    /// <summary>
    /// Job and process data for one client system, with its logon state.
    /// </summary>
    public interface IJobsInterface : IDisposable
    {
        /// <summary>
        /// Returns the jobs in the class system
        /// </summary>
        IJob[] Jobs { get; }

        /// <summary>
        /// IndustryProcesses and UserProcesses use different process types.
        /// </summary>
        TpmSocket.Models.TPMProcess[] IndustryProcesses { get; }

        TPM.MiddleLayer.TPMMaster.Models.Process[] UserProcesses { get; }

        /// <summary>
        /// Retrieves the jobs from the client system and then returns the jobs.
        /// </summary>
        /// <returns>Returns null on failure.</returns>
        IJob[] GetJobs();

        /// <summary>
        /// Get the name of the client machine being monitored.
        /// </summary>
        string MachineName { get; }

        /// <summary>
        /// Cancel the job.
        /// </summary>
        bool CancelJob();

        /// <summary>
        /// Log off the server.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Get the user's login status.
        /// </summary>
        /// <returns>bool whether the user is logged in or not.</returns>
        bool IsConnectedToServer();
    }
}
