/*
 * Wraps ServiceController to check, start, pause, stop and forcibly end Windows services by name.
 * It calls QueryServiceStatusEx from advapi32 to learn the ID of a service's hosting process. The
 * start, pause and stop methods send their command only from a suitable state, then wait up to ten
 * seconds and return whether the target state was reached. KillService and
 * StopServiceAndWaitForExit both read the process ID through the native status struct.
 * StopServiceAndWaitForExit starts a helper thread that waits on that process, sends the stop, and
 * then blocks on a monitor until the helper signals that the process has exited.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

    namespace DraroTra.Logic {
        public static class WindowsServiceHelper {
            /// <summary>
            /// This info level makes QueryServiceStatusEx fill a SERVICE_STATUS_PROCESS.
            /// </summary>
            private const int SC_STATUS_PROCESS_INFO = 0;
            /// <summary>
            /// This dwServiceType value marks a service that is alone in its process; only then can
            /// waiting for the process stand in for waiting for the service.
            /// </summary>
            private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
            /// <summary>
            /// A bit in dwServiceFlags; when it is set, the hosting process will not exit, so
            /// waiting for it is refused.
            /// </summary>
            private const int SERVICE_RUNS_IN_SYSTEM_PROCESS = 0x00000001;

            /// <summary>
            /// Shared between StopServiceAndWaitForExit and the waiter thread; HasExited is set and
            /// Sync is pulsed under the lock once the process wait ends.
            /// </summary>
            private class ProcessWaitForExitData {
                public Process Process;
                public volatile bool HasExited;
                public object Sync = new object();
            }

            [DllImport("advapi32")]
            private static extern bool QueryServiceStatusEx(IntPtr hService, int InfoLevel, ref SERVICE_STATUS_PROCESS lpBuffer, int cbBufSize, out int pcbBytesNeeded);

            /// <summary>
            /// Sequential layout keeps the fields in native order, and Marshal.SizeOf of this
            /// struct is the buffer size passed as cbBufSize.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct SERVICE_STATUS_PROCESS {
                public int dwServiceType;
                public int dwCurrentState;
                public int dwControlsAccepted;
                public int dwWin32ExitCode;
                public int dwServiceSpecificExitCode;
                public int dwCheckPoint;
                public int dwWaitHint;
                public int dwProcessId;
                public int dwServiceFlags;
            }

            public static bool DoesWindowsServiceExist(string serviceName) {

                try
                {
                    // Names are compared with ==, so a name with different casing reports false.
                    return ServiceController.GetServices().Where(s => s.ServiceName == serviceName).Any();
                }
                catch (NotImplementedException)
                {
                    // Mono on Linux has no Windows service manager, so no such service exists.
                    return false;
                }
            }
            /// <summary>
            /// Turns the current status into a display string; ContinuePending and PausePending
            /// fall through to "Status Changing".
            /// </summary>
            public static string GetWindowsServiceStatus(string serviceName) {
                ServiceController s = new ServiceController(serviceName);
                switch (s.Status) {
                    case ServiceControllerStatus.Running: {
                            return "Running";
                        }
                    case ServiceControllerStatus.Stopped: {
                            return "Stopped";
                        }
                    case ServiceControllerStatus.Paused: {
                            return "Paused";
                        }
                    case ServiceControllerStatus.StopPending: {
                            return "Stopping";
                        }
                    case ServiceControllerStatus.StartPending: {
                            return "Starting";
                        }
                    default: {
                            return "Status Changing";
                        }
                }
            }
            /// <summary>
            /// Starts a stopped service or continues a paused one; in any other state nothing is
            /// sent and the result is just whether the service is Running.
            /// </summary>
            public static bool StartService(string serviceName) {

                bool fStart = false;
                ServiceController service = new ServiceController(serviceName);

                try {
                    if (service.Status == ServiceControllerStatus.Stopped) {
                        service.Start();
                        fStart = true;
                    } else if (service.Status == ServiceControllerStatus.Paused) {
                        service.Continue();
                        fStart = true;
                    }
                } catch (Exception fEx) {
                    // A failed Start or Continue returns false at once, without waiting.
                    return false;
                }

                // When no command was sent, for example because the service was already Running,
                // this value is the result.
                bool fServiceStarted = (service.Status == ServiceControllerStatus.Running);

                if (fStart) {
                    try {
                        // Waits at most ten seconds; a timeout gives false even though the service
                        // may still reach Running later.
                        service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                        fServiceStarted = true;
                    } catch (System.ServiceProcess.TimeoutException fTimeoutEx) {
                        fServiceStarted = false;
                    }
                }
                return fServiceStarted;
            }
            /// <summary>
            /// Pauses only a Running service that accepts pause and continue; otherwise it reports
            /// whether the service is already Paused.
            /// </summary>
            public static bool PauseService(string serviceName) {

                bool fStart = false;
                ServiceController service = new ServiceController(serviceName);

                if (service.CanPauseAndContinue && service.Status == ServiceControllerStatus.Running) {
                    try {
                        service.Pause();
                        fStart = true;
                    } catch (Exception fEx) {
                        return false;
                    }
                }

                bool fPaused = (service.Status == ServiceControllerStatus.Paused);

                if (fStart) {
                    try {
                        // Same ten-second limit as StartService; a timeout yields false.
                        service.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 0, 10));
                        fPaused = true;
                    } catch (System.ServiceProcess.TimeoutException fTimeoutEx) {
                        fPaused = false;
                    }
                }
                return fPaused;
            }
            /// <summary>
            /// Stops only a Running service that can stop; a Paused service gets no command and
            /// returns false, since it is not Stopped.
            /// </summary>
            public static bool StopService(string serviceName) {

                bool fStart = false;
                ServiceController service = new ServiceController(serviceName);

                if (service.CanStop && service.Status == ServiceControllerStatus.Running) {
                    try {
                        service.Stop();
                        fStart = true;
                    } catch (Exception fEx) {
                        return false;
                    }
                }

                bool fStopped = (service.Status == ServiceControllerStatus.Stopped);

                if (fStart) {
                    try {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                        fStopped = true;
                    } catch (System.ServiceProcess.TimeoutException fTimeoutEx) {
                        fStopped = false;
                    }
                }
                return fStopped;
            }
            /// <summary>
            /// Acts only on a service stuck in a pending state, by killing its hosting process; any
            /// other state returns without action.
            /// </summary>
            public static void KillService(string serviceName) {
                ServiceController service = new ServiceController(serviceName);
                if (service.Status == ServiceControllerStatus.StartPending ||
                    service.Status == ServiceControllerStatus.StopPending ||
                    service.Status == ServiceControllerStatus.ContinuePending ||
                    service.Status == ServiceControllerStatus.PausePending
                  ) {
                    SERVICE_STATUS_PROCESS stat = new SERVICE_STATUS_PROCESS();
                    int bytesNeeded;
                    // Returns quietly if the query fails or no process ID is reported, which is 0.
                    if (!QueryServiceStatusEx(service.ServiceHandle.DangerousGetHandle(), SC_STATUS_PROCESS_INFO, ref stat, Marshal.SizeOf(stat), out bytesNeeded) || stat.dwProcessId == 0)
                        return;
                    // GetProcessById throws ArgumentException when no process has that ID, and the
                    // exception reaches the caller.
                    using (var p = Process.GetProcessById(stat.dwProcessId)) {
                        if (p != null)
                            p.Kill();
                    }
                }
            }
            /// <summary>
            /// Unlike StartService, this throws when the start fails or the wait times out, and it
            /// disposes the controller.
            /// </summary>
            public static void StartServiceAndWaitForRunning(string serviceName, TimeSpan wait) {
                using (var sc = new ServiceController(serviceName)) {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, wait);
                }
            }
            public static void StopServiceAndWaitForExit(string serviceName) {
                using (var sc = new ServiceController(serviceName)) {
                    var scHandle = sc.ServiceHandle.DangerousGetHandle();
                    var stat = new SERVICE_STATUS_PROCESS();
                    int bytesNeeded;
                    if (!QueryServiceStatusEx(scHandle, SC_STATUS_PROCESS_INFO, ref stat, Marshal.SizeOf(stat), out bytesNeeded))
                        throw new Exception("Couldn't obtain service process information.");
                    // Only a service that is alone in its process is accepted, because a shared
                    // host can keep running after one of its services stops.
                    if (stat.dwServiceType != SERVICE_WIN32_OWN_PROCESS)
                        throw new Exception("Can't wait for the service's hosting process to exit because there may be multiple services in the process (dwServiceType is not SERVICE_WIN32_OWN_PROCESS");
                    if ((stat.dwServiceFlags & SERVICE_RUNS_IN_SYSTEM_PROCESS) != 0)
                        throw new Exception("Can't wait for the service's hosting process to exit because the hosting process is a critical system process that will not exit (SERVICE_RUNS_IN_SYSTEM_PROCESS flag set)");
                    if (stat.dwProcessId == 0)
                        throw new Exception("Can't wait for the service's hosting process to exit because the process ID is not known.");

                    using (var ph = Process.GetProcessById(stat.dwProcessId)) {
                        var wfeData = new ProcessWaitForExitData();
                        wfeData.Process = ph;
                        // The waiter thread is started before Stop so it is already waiting when
                        // the process ends; it copies the caller's background flag so it keeps the
                        // application alive only when the caller would.
                        var thread = new Thread(ProcessWaitForExitThreadProc);
                        thread.IsBackground = Thread.CurrentThread.IsBackground;
                        thread.Start(wfeData);

                        sc.Stop();

                        // The loop covers an exit that happened before the lock was taken, and it
                        // also covers spurious wakeups; HasExited is set under the same lock, so
                        // no pulse is missed. There is no timeout, so the caller waits for as long
                        // as the process runs.
                        lock (wfeData.Sync) {
                            while (!wfeData.HasExited)
                                Monitor.Wait(wfeData.Sync);

                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Runs on the waiter thread; an exception from WaitForExit is swallowed and still
            /// counts as exit, so the waiting caller is always released.
            /// </summary>
            private static void ProcessWaitForExitThreadProc(object state) {
                var d = (ProcessWaitForExitData)state;
                try {
                    d.Process.WaitForExit();
                } catch {
                    // suppressed
                } finally {
                    lock (d.Sync) {
                        d.HasExited = true;
                        Monitor.PulseAll(d.Sync);
                    }
                }
            }
        }
    }
