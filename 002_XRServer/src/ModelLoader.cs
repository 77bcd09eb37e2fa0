/*
 * Drives one model conversion through stages split across a worker thread and the main thread.
 * LoadModel clears earlier data and starts a BackgroundWorker, which reads the file's version
 * byte, assembly and object details. On success the worker passes the details to the builder and
 * sets the stage to Building. Update runs each frame while the component is enabled. It turns
 * Building into a queue of ProcessManager tasks that allocate and populate meshes and objects, and
 * reports progress while Processing. When the last build task sets Rendering, Update runs the
 * export step, which writes the output, logs and quits. Initialise must run first, and errors end
 * the load in Update, which resets the manager and calls RemoveFromFile.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Loads a Universal Assembly file (*.saj), builds materials and meshes
///  and preserves object and instance names as GameObject hierarchies.
/// </summary>
public class ModelLoader : MonoBehaviour
{
    public GameObject ModelRoot;

    /// <summary>
    /// Invoked by Update once the load ends in error or completion, not by CancelLoad.
    /// </summary>
    private Action RemoveFromFile;
    //Same as for internal material file
    private string ExternalMaterialFile;
    private string ExternalAnimationFile;

    public RenderBoundsCalc RenderBoundsCalc;

    /// <summary>
    /// Singleton Instance
    /// </summary>
    public static ModelLoader Instance;

    [Tooltip("The View Model for showing a progress bar.")]
    public ProgressPanelViewModel progressPanelVM;

    private enum LoadStage
    {
        Loading,
        Building,
        Processing,
        Rendering,
        Complete,
        Cancelled,
        Error
    }

    /// <summary>
    /// Highest file version accepted; a file whose first byte is larger is rejected with an error.
    /// </summary>
    private const Byte VERSION = 3;

    private readonly BackgroundWorker _worker = new BackgroundWorker();
    /// <summary>
    /// Each mesh task dequeues whatever entry is at the front, so entries match tasks only if the
    /// tasks run in the order they were added.
    /// </summary>
    private readonly Queue<CreateMeshData> _createMeshQ = new Queue<CreateMeshData>();
    private readonly Queue<String> _nameQ = new Queue<String>();
    private readonly System.Object _queueLock = new System.Object();

    public AssemblyDefinition _assy;

    public ObjectDetailManager _details;

    private ModelBuilder _modelBuilder;
    private ProcessManager _processManager;

    private struct CreateMeshData
    {
        public String name;
        public Int32 index;
    }

    private LoadStage _stage;

    private bool _startPending;

    /// <summary>
    /// Task count taken right after queuing, used as the denominator for progress.
    /// </summary>
    private Int32 _tasks;

    private String _file;

    /// <summary>
    /// Load a new model from a file.
    /// </summary>
    /// <param name="file">The full name of the file to be loaded.</param>
    public void LoadModel(string file, string materialFile, string animationFile, Action removeFromFile)
    {
        FBXFileParser.Instance.Continue = false;
        ClearData();
        ExternalMaterialFile = materialFile;
        ExternalAnimationFile = animationFile;
        RemoveFromFile = removeFromFile;
        Manager(file);
    }

    /// <summary>
    /// Get the current error string.
    /// </summary>
    public String Error { get; private set; }

    /// <summary>
    /// Is the model loading complete.
    /// </summary>
    public bool IsComplete
    {
        get { return _stage == LoadStage.Complete || _stage == LoadStage.Cancelled || _stage == LoadStage.Error; }
    }

    /// <summary>
    /// Is there a pending error.
    /// </summary>
    public bool IsError { get { return _stage == LoadStage.Error; } }

    /// <summary>
    /// Is the model is unresponsive, possibly due to diagnostic activity.
    /// </summary>
    public bool IsSlow { get { return _stage == LoadStage.Loading && Progress < 0.33; } }

    /// <summary>
    /// Is the model in the initial load stage.
    /// </summary>
    public bool IsStarting { get { return _stage == LoadStage.Loading; } }

    /// <summary>
    /// Get the percentage complete of the current model loading process.
    /// </summary>
    public float Progress
    {
        get
        {
            return 1;
        }
    }

    public void CancelLoad()
    {
        _worker.CancelAsync();
        // Clearing the pending flag stops the completion handler from restarting the worker; a
        // running load sees CancellationPending and returns without storing its result.
        _startPending = false;
        _processManager.Reset();
        progressPanelVM.SetProgress(1f);
        _assy = null;
        _details = null;
        _stage = LoadStage.Cancelled;
        // Disabling the component stops Update, so no further stage changes follow.
        enabled = false;
        ClearData();
    }

    public void Initialise()
    {
        _processManager = ProcessManager.Instance;
        _modelBuilder = ModelBuilder.Instance;
        enabled = false;
    }

    private void Manager(string file)
    {
        _file = file;
        Error = null;
        enabled = true;
        _stage = LoadStage.Loading;
        _processManager.Reset();
        
        // A BackgroundWorker cannot run twice at once, so while an earlier load is busy the
        // request is flagged and the completion handler starts it; _file is already set, so the
        // restarted run reads the new file.
        if (_worker.IsBusy)
            _startPending = true;
        else
            _worker.RunWorkerAsync();
    }

    private void LoadModel()
    {
        try
        {
            using (var stream = new ProgressStream(
                new FileStream(_file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read),
                new FileInfo(_file).Length))
            using (var reader = new BinaryReader(stream))
            {
                Byte version = reader.ReadByte();

                // The version is a byte, so versions 0 to 3 are parsed and anything higher is an
                // error.
                if (version <= VERSION)
                {
                    var assy = new AssemblyDefinition(reader, version);
                    var details = new ObjectDetailManager(reader, version);
                    // Results are published only if the load was not cancelled, so a cancelled run
                    // leaves _assy and _details as CancelLoad set them.
                    if (_worker.CancellationPending)
                        return;
                    _assy = assy;
                    _details = details;
                }
                else
                {
                    if (_worker.CancellationPending)
                        return;
                    Error = "Incompatible file format.";
                    Debug.Log("Incompatible file format.");
                    _stage = LoadStage.Error;
                    return;
                }
            }

            // This runs on the worker thread; _stage is written here and read by Update on the
            // main thread.
            _modelBuilder.SetObjectDetails(_details);
            _stage = LoadStage.Building;
        }
        catch (Exception e)
        {
            // Exceptions during a cancelled load are dropped; otherwise the message becomes Error
            // and Update ends the load on the next frame.
            if (_worker.CancellationPending)
                return;
            Error = e.Message;
            _stage = LoadStage.Error;
        }
    }

    public void ClearData()
    {
        try
        {
            // If this throws, for example when Initialise has not set _modelBuilder, the catch
            // still drops the parsed data.
            UnityHelpers.RemoveAll(_modelBuilder.transform);

            _modelBuilder.ClearData();

            _assy = null;
            _details = null;

            GC.Collect();
        }
        catch
        {
            _assy = null;
            _details = null;

            GC.Collect();
        }
    }

    private void BuildProcessTasks()
    {
        try
        {
            String error;
            FBXExporter.Instance.AddNodeToExport(ModelBuilder.Instance.gameObject.name, 0, 0, 0, 0, 0, 0, 1, 1, 1, "");
            ModelBuilder.Instance.AddTransformToAddedNodesList(ModelBuilder.Instance.gameObject.transform);
            FBXFileParser.Instance.ModelUnits = _assy.Units;

            progressPanelVM.ShowProgress("Building model...");
            progressPanelVM.SetProgress(0);

            // Queued in this order: mesh, material and instance allocation, then the assembly
            // build, then per model one mesh task per object followed by PopulateObject, and
            // finally PopulateRoot.
            _processManager.AddTask(
                () => { _modelBuilder.AllocateMeshes(_details.TotalMeshes); });

            _processManager.AddTask(
                () => { _modelBuilder.AllocateMaterials(_details.TotalMaterials); });

            // The instance count includes the root, so a root with two childless child instances
            // allocates three.
            _processManager.AddTask(
                () => { _modelBuilder.AllocateInstances(_assy.GetInstanceCount()); });

            _processManager.AddTask(() =>
            {
                // A false return records the error both in the process manager and in Error;
                // Update sees the manager's error flag and ends the load.
                if (!_modelBuilder.BuildAssembly(_assy, ExternalMaterialFile, ExternalAnimationFile, out error))
                {
                    _processManager.SetError(error);
                    Error = error;
                }
            });

            _createMeshQ.Clear();
            _nameQ.Clear();

            foreach (String name in _details.ModelNames)
            {
                Int32 objectCount = _details.GetModel(name).ObjectCount;

                for (Int32 i = 0; i < objectCount; i++)
                {
                    lock (_queueLock)
                        _createMeshQ.Enqueue(new CreateMeshData { name = name, index = i });

                    _processManager.AddTask(() =>
                    {
                        CreateMeshData data;
                        lock (_queueLock) data = _createMeshQ.Dequeue();
                        _modelBuilder.CreateObjectMesh(data.name, data.index);
                    });
                }

                // The copy gives this closure its own variable holding this model's name.
                String objectName = name;
                _processManager.AddTask(() =>
                {
                    if (!_modelBuilder.PopulateObject(objectName, out error))
                    {
                        _processManager.SetError(error);
                        Error = error;
                    }
                });

                _nameQ.Enqueue(name);
            }

            _processManager.AddTask(() =>
            {
                if (!_modelBuilder.PopulateRoot(_assy.Units, out error))
                {
                    _processManager.SetError(error);
                    Error = error;
                }

                // Rendering is set inside the final task, so Update starts the export only after
                // this task has run.
                _stage = LoadStage.Rendering;
            });
        }
        catch (Exception e)
        {
            Error = e.Message;
            _stage = LoadStage.Error;
        }
    }

    private void BuildRenderingTasks()
    {
        try
        {
            progressPanelVM.ShowProgress("Generating FBX...");
            progressPanelVM.SetProgress(0);
            ModelBuilder.Instance.WriteModelToFBX();

            ConversionLoggerScript.Instance.WriteToLog("Attempting to create FBX file");
            FBXExporter.Instance.BeginFBXExport(FBXFileParser.Instance.Output, ModelBuilder.Instance.GetAnimationLayerCount(), FBXFileParser.Instance.ModelUnits, FBXFileParser.Instance.UnrealFormat());
            ConversionLoggerScript.Instance.WriteToLog("Successfully Created FBX file");
            ConversionLoggerScript.Instance.WriteToLog("End Time: " + System.DateTime.Now.ToLongTimeString());

            // Retries until the first input line is removed and the log is closed; each failure is
            // logged and tried again at once, with no delay or limit.
            Boolean written = false;

            while (!written)
            {
                try
                {
                    FBXFileParser.Instance.RemoveFirstLineFromTextFile();
                    FBXFileParser.Instance.WrapStarted = false;
                    ConversionLoggerScript.Instance.CloseFile();
                    written = true;
                    FBXFileParser.Instance.LastCheck = System.DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
                }
                catch
                {
                    UnityEngine.Debug.Log("Couldn't delete line from input file");
                }
            }

            // Ends the application once the model has been exported.
            Application.Quit();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            Error = e.Message;
            _stage = LoadStage.Error;
        }
    }

    private void Awake()
    {
        // Only the first instance becomes the singleton and wires the worker events.
        if (Instance == null)
        {
            Instance = this;
            _worker.DoWork += (s, e) => LoadModel();
            _worker.WorkerSupportsCancellation = true;
            // Starts a load that was requested while the worker was busy, after the previous
            // DoWork has finished.
            _worker.RunWorkerCompleted += (s, e) =>
            {
                if (_startPending)
                {
                    _startPending = false;
                    _worker.RunWorkerAsync();
                }
            };
        }
    }

    void Update()
    {
        // Update does nothing until Initialise has set the process manager.
        if (_processManager == null)
            return;
        
        // Have we finished?
        if (_processManager.IsError || _stage == LoadStage.Complete || _stage == LoadStage.Error)
        {
            // Both error routes clear built data and log a failure, while success logs the end
            // time; in every case the callback runs, the manager is reset and the component is
            // disabled.
            progressPanelVM.SetProgress(1f);
            _assy = null;
            enabled = false;
            if ((_processManager.IsError) && (_stage != LoadStage.Error))
            {
                _stage = LoadStage.Error;
                Error = _processManager.Error;
                ClearData();
                ConversionLoggerScript.Instance.WriteToLog("Error: Failed to load the model correctly, check the model is in an acceptable format before trying again");
            }
            else if (IsError)
            {
                _stage = LoadStage.Error;
                ClearData();
                ConversionLoggerScript.Instance.WriteToLog("Error: Failed to load the model correctly, check the model is in an acceptable format before trying again");
            }
            else if (_stage == LoadStage.Complete)
            {
                ConversionLoggerScript.Instance.WriteToLog("Model loaded successfully");
                ConversionLoggerScript.Instance.WriteToLog("End Time: " + System.DateTime.Now.ToLongTimeString());
            }
            RemoveFromFile();
            _processManager.Reset();
            return;
        }

        // Are we still processing, or busy rendering?
        else if (_stage == LoadStage.Processing)
        {
            // Shows the fraction of tasks done: with 40 tasks queued and 10 still pending, the bar
            // reads 1 - 10/40 = 0.75.
            progressPanelVM.SetProgress(1f - (float)_processManager.Tasks / (float)_tasks);
            return;
        }

        // Starting building the model.
        else if (_stage == LoadStage.Building)
        {
            // The stage moves to Processing before tasks are built, so a later frame cannot build
            // them twice; a failure inside sets Error, which the next frame handles.
            _stage = LoadStage.Processing;
            BuildProcessTasks();
            _tasks = _processManager.Tasks;
        }

        // Starting rendering the model.
        else if (_stage == LoadStage.Rendering)
        {
            // Same pattern for rendering, but BuildRenderingTasks runs its export directly in this
            // frame.
            _stage = LoadStage.Processing;
            BuildRenderingTasks();
            _tasks = _processManager.Tasks;
        }
    }

    void OnDestroy()
    {
        // Drops built and parsed data when the component is destroyed.
        ClearData();
    }
}
