using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;

using Debug = UnityEngine.Debug;

/// <summary>
/// A utility class for managing the execution of long-running actions so as not to cause screen freezes/ANR
/// </summary>
public class ProcessManager : MonoBehaviour
{
    #region Singleton Handling
    public static ProcessManager Instance;
    #endregion Singleton Handling

    #region Member  Variables
    /// <summary>
    /// Not read by the code shown here.
    /// </summary>
    public int alertMS = 14;
    /// <summary>
    /// Length of time ticks should take before yielding
    /// </summary>
    public int thresholdMS = 2;

    private readonly Queue<Action> _taskQueue = new Queue<Action>(100);
    private readonly Stopwatch _timer = new Stopwatch();
    private int _count;
    #endregion Member  Variables
    #region Properties
    /// <summary>
    /// The error message at time of failure
    /// </summary>
    public string Error { get; private set; }
    /// <summary>
    /// Whether an error has occurred
    /// </summary>
    public bool IsError { get; private set; }

    /// <summary>
    /// The number of remaining tasks
    /// </summary>
    public int Tasks
    {
        get
        {
            return _taskQueue.Count;
        }
    }
    #endregion Properties
    #region Public Methods
    /// <summary>
    /// <para>Adds an Action delegate to the processing queue to be executed when processing resumes</para>
    /// </summary>
    /// <param name="task">The action method to execute</param>
    public void AddTask(Action task)
    {
        // After an error, new tasks are dropped until Reset clears the flag.
        if (IsError) return;
        _taskQueue.Enqueue(task);
        if (!enabled)
            enabled = true;
    }

    /// <summary>
    /// Clears out all tasks in the queue and sets IsError to false
    /// </summary>
    public void Reset()
    {
        // Clears the error flag but leaves Error holding the last message.
        _taskQueue.Clear();
        IsError = false;
    }

    /// <Name>SetError</Name>
    /// <param name="message">the error message to set</param>
    public void SetError(string message)
    {
        Error = message;
        IsError = true;
    }

    /// <summary>
    /// Stops further processing until a further task is added
    /// </summary>
    public void Stop() { enabled = false; }
    #endregion Public Methods
    #region Monobehaviour Methods
    private void Awake()
    {
        // The first instance wins; later instances leave Instance unchanged but still disable
        // themselves.
        if (Instance == null)
            Instance = this;
        enabled = false; // explicitly turn off processing by default
    }

    private void Update()
    {
        if (IsError) return;

        // Only tasks queued before this frame run, so tasks added during the frame wait for the
        // next Update and cannot extend it.
        _count = _taskQueue.Count;
        if (_count > 0)
        {
            _timer.Reset(); // ensure working case
            _timer.Start();
            do
            {
                // A failing task stops processing; the remaining tasks stay queued and Update does
                // nothing until Reset.
                try { _taskQueue.Dequeue()(); }
                catch (Exception e)
                {
                    Error = e.Message;
                    IsError = true;
                    break;
                }

            } while (--_count > 0 && _timer.ElapsedMilliseconds < thresholdMS);
            _timer.Stop();
        }
        else
            enabled = false; // turn off processing if the work queue is empty
    }
    #endregion Monobehaviour Methods
}
