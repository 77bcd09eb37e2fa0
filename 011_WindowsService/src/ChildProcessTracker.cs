using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WindowsService
{
    /// <summary>
    /// Keeps the helper processes the service starts, and kills those still running when the
    /// service's own process exits, so no helper outlives it.
    /// </summary>
    public static class ChildProcessTracker
    {
        private static readonly List<Process> processes = new List<Process>();

        static ChildProcessTracker()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                lock (processes)
                {
                    foreach (Process process in processes)
                    {
                        // A process already exited or disposed by OnStop throws here: nothing to kill.
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    }
                }
            };
        }

        public static void AddProcess(Process process)
        {
            lock (processes)
            {
                // A restarted helper is the same Process object, so it is kept once.
                if (!processes.Contains(process)) processes.Add(process);
            }
        }
    }
}
