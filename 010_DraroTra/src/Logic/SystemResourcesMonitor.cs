/*
 * Samples four Windows performance counters (total CPU time, percentage of committed memory in
 * use, available megabytes, total disk idle time) on a BackgroundWorker thread and keeps three
 * rolling histories: raw samples, averages of every 30 raw samples, and averages of every 60 of
 * those averages. The worker loop reads the counters, computes the averages, and passes each value
 * through ReportProgress, where the progress number 0, 1 or 2 names the target history. The
 * ProgressChanged handler then appends the value and drops the oldest entry once the list is full.
 * Start must run before LastResult or GetHistory return data, and Stop only requests cancellation,
 * which the loop notices at its next check. Locks on _history0 and _history1 are taken both where
 * values are appended and where they are averaged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DraroTra.Logic
{
    public class SystemResourcesMonitor
    {
        public struct SystemResourceValues
        {
            public DateTime MeasuredAt;
            public float CpuLoad;
            public float RamCommitted;
            public float RamFreeMb;
            public float DiskIdle;
        }

        /// <summary>
        /// Becomes true once the worker thread has created the counters; nothing resets it, so it
        /// stays true after Stop.
        /// </summary>
        public bool Ready
        {
            get
            {
                return _countersInitialized;
            }
        }
        /// <summary>
        /// Mirrors IsBusy, so it stays true after Stop until the loop finishes its current pass and
        /// exits.
        /// </summary>
        public bool Running
        {
            get
            {
                return _backgroundWorker.IsBusy;
            }
        }

        /// <summary>
        /// Returns the newest raw sample; Last() throws InvalidOperationException while no sample
        /// has been stored yet.
        /// </summary>
        public SystemResourceValues LastResult
        {
            get
            {
                return _history0.Last();
            }
        }

        private bool _countersInitialized;
        private BackgroundWorker _backgroundWorker;
        private TimeSpan _refreshTimeSpan;
        /// <summary>
        /// _history0 holds raw samples, _history1 holds averages of 30 raw samples, and _history2
        /// holds averages of 60 _history1 entries.
        /// </summary>
        List<SystemResourceValues> _history0;
        List<SystemResourceValues> _history1;
        List<SystemResourceValues> _history2;
        /// <summary>
        /// These caps also set how many values each average covers. At the default 2 s refresh, 30
        /// samples span about a minute, 60 minute averages span about an hour, and 336 hourly
        /// values span two weeks.
        /// </summary>
        private int maxHistory0Values = 30;
        private int maxHistory1Values = 60;
        private int maxHistory2Values = 336;

        public SystemResourcesMonitor()
        {
            _countersInitialized = false;
            _history0 = new List<SystemResourceValues>(maxHistory0Values);
            _history1 = new List<SystemResourceValues>(maxHistory1Values);
            _history2 = new List<SystemResourceValues>(maxHistory2Values);
            _refreshTimeSpan = new TimeSpan(0, 0, 2);

            // ProgressChanged is raised on the synchronization context of the thread that calls
            // RunWorkerAsync, if it has one, so list updates can happen on a different thread from
            // the sampling loop.
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            _backgroundWorker.RunWorkerCompleted += _backgroundWorker_RunWorkerCompleted;
        }

        public void Start()
        {
            // RunWorkerAsync throws InvalidOperationException if the worker is already busy.
            _backgroundWorker.RunWorkerAsync();
        }
        public void Stop()
        {
            // Sets CancellationPending only; the loop exits after its current sleep and any
            // averaging due on that pass.
            _backgroundWorker.CancelAsync();
        }
        public void SetRefreshTimeSpan(TimeSpan span)
        {
            // The loop reads the field on every pass, so a new span applies from the next sleep
            // and also stretches the time each average covers.
            _refreshTimeSpan = span;
        }

        /// <summary>
        /// Get the monitor history, at most the given amount of the latest values.
        /// </summary>
        /// <param name="span">0, 1 or 2 (30/min, 60/hr, 336/2 weeks)</param>
        public SystemResourceValues[] GetHistory(int max, sbyte span)
        {
            List<SystemResourceValues> hist = null;
            switch (span)
            {
                case 0:
                    hist = _history0;
                    break;
                case 1:
                    hist = _history1;
                    break;
                case 2:
                    hist = _history2;
                    break;
                default:
                    hist = _history0;
                    break;
            }
            // Returns the newest entries, oldest first. For example, with 30 stored and max 10,
            // amt is 10 and skipAmt is 20, giving entries 20 to 29.
            int amt = Math.Min(hist.Count, max);
            int skipAmt = hist.Count - amt;
            return hist.Skip(skipAmt).Take(amt).ToArray();
        }

        private List<PerformanceCounter> CreatePerformanceCounters()
        {
            // DoWork reads these by index, so the order (CPU, committed, available MB, disk idle)
            // must stay fixed.
            return new List<PerformanceCounter>{
                new PerformanceCounter("Processor", "% Processor Time", "_Total"), new PerformanceCounter("Memory", "% Committed Bytes in Use"), new PerformanceCounter("Memory", "Available MBytes"), new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total")
            };
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            List<PerformanceCounter> counters = CreatePerformanceCounters();
            // Counters are built on the worker thread, so Ready turns true only after Start has
            // run for a moment.
            _countersInitialized = true;

            int i = 0;
            int j = 0;
            while (!_backgroundWorker.CancellationPending)
            {
                SystemResourceValues liveValues = new SystemResourceValues();
                liveValues.MeasuredAt = DateTime.Now;
                // Rate counters such as processor time need two reads, so the first CpuLoad sample
                // is typically 0.
                liveValues.CpuLoad = counters[0].NextValue();
                liveValues.RamCommitted = counters[1].NextValue();
                liveValues.RamFreeMb = counters[2].NextValue();
                liveValues.DiskIdle = counters[3].NextValue();
                _backgroundWorker.ReportProgress(0, liveValues);
                Thread.Sleep(_refreshTimeSpan);
                // i counts raw samples since the last minute average; j counts minute averages
                // since the last hourly one.
                i++;

                // Averages whatever _history0 holds at this moment, which is the latest samples up
                // to its cap of 30.
                if (i == maxHistory0Values)
                {
                    SystemResourceValues averageValues = new SystemResourceValues();
                    averageValues.MeasuredAt = DateTime.Now;
                    lock (_history0)
                    {
                        averageValues.CpuLoad = _history0.Select(a => a.CpuLoad).Average();
                        averageValues.RamCommitted = _history0.Select(a => a.RamCommitted).Average();
                        averageValues.RamFreeMb = _history0.Select(a => a.RamFreeMb).Average();
                        averageValues.DiskIdle = _history0.Select(a => a.DiskIdle).Average();
                    }
                    _backgroundWorker.ReportProgress(1, averageValues);
                    i = 0;
                    j++;

                    // After 60 minute averages, their mean becomes one entry for _history2.
                    if (j == maxHistory1Values)
                    {
                        SystemResourceValues averageValuesAverage = new SystemResourceValues();
                        averageValuesAverage.MeasuredAt = DateTime.Now;
                        lock (_history1)
                        {
                            averageValuesAverage.CpuLoad = _history1.Select(a => a.CpuLoad).Average();
                            averageValuesAverage.RamCommitted = _history1.Select(a => a.RamCommitted).Average();
                            averageValuesAverage.RamFreeMb = _history1.Select(a => a.RamFreeMb).Average();
                            averageValuesAverage.DiskIdle = _history1.Select(a => a.DiskIdle).Average();
                        }
                        _backgroundWorker.ReportProgress(2, averageValuesAverage);
                        j = 0;
                    }
                }
            }
        }
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Each branch removes index 0 when the list is at its cap, so every list stays within
            // its cap and in time order.
            if (e.ProgressPercentage == 0)
            {
                SystemResourceValues val = (SystemResourceValues)e.UserState;
                lock (_history0)
                {
                    if (_history0.Count >= maxHistory0Values)
                    {
                        _history0.RemoveAt(0);
                    }
                    _history0.Add(val);
                }
            }
            else if (e.ProgressPercentage == 1)
            {
                SystemResourceValues val = (SystemResourceValues)e.UserState;
                lock (_history1)
                {
                    if (_history1.Count >= maxHistory1Values)
                    {
                        _history1.RemoveAt(0);
                    }
                    _history1.Add(val);
                }
            }
            else if (e.ProgressPercentage == 2)
            {
                SystemResourceValues val = (SystemResourceValues)e.UserState;
                if (_history2.Count >= maxHistory2Values)
                {
                    _history2.RemoveAt(0);
                }
                _history2.Add(val);
            }
        }
        /// <summary>
        /// Does nothing, so neither cancellation nor an exception from DoWork produces any
        /// follow-up here.
        /// </summary>
        private void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
    }
}
