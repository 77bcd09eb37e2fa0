/*
 * Polls a request file every half second and turns its first entry into one model conversion.
 * Update finds the request file from the -input argument or from StreamingAssets. It reads either
 * an XML parameter document or a comma-separated first line into the settings behind the read-only
 * properties, opens the conversion log through ConversionLoggerScript, checks the license through
 * LicenseCheck and hands the input to ModelLoader. WrapStarted and LastCheck gate polling while a
 * job runs; once the load callback finishes, the processed line is cut from a text request file
 * and polling resumes. Messages produced before the log exists wait in _queuedMessages.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using UnityEngine.UI;

using XR.Utility;

public class FBXFileParser : MonoBehaviour
{
    public static FBXFileParser Instance;

    [SerializeField] private Text _screenText;

    public AutodeskType AutodeskExportType = AutodeskType.NONE;
    public bool Continue = true;
    public string AutodeskExportFileName;
    public float ModelUnits = 0.001f;

    /// <summary>
    /// Default used until a request sets it; both readers replace any value below 1 with 300.
    /// </summary>
    private float _accuracy = 1000;
    public bool WrapStarted { get; set; }
    private Quaternion _axisRotation = Quaternion.identity;

    private VREDSettingsFileReader vredSettingsReader;

    // configuration filename and command-line tag (if needed)
    private string _configFile = "InputFile.xml";
    private bool _transparency;
    private bool _excludeSlivers;
    private float _maximumSliverVolume;
    /// <summary>
    /// Set when -input is found; while true the config path is used as given instead of being
    /// placed under StreamingAssets.
    /// </summary>
    private bool commandLineConfigFilePath = false;
    private float _floorLevel;
    private bool _excludeSurfacesUnderFloor;
    private bool _usingXMLInputFile;

    // read from config file
    private string _inputFile = "";
    public string InputFileName => _inputFileName;

    public string ConfigFile => _configFile;

    public bool Transparency => _transparency;
    public bool ExcludeSlivers => _excludeSlivers;
    public float MaximumSliverVolume => _maximumSliverVolume;

    public float Accuracy => _accuracy;

    public bool ExcludeSurfacesUnderFloor => _excludeSurfacesUnderFloor;
    public float FloorLevel => _floorLevel;

    public Quaternion AxisRotation => _axisRotation;

    private string[] _configData;
    private string _currentLine;

    public string Output { get; private set; }
    public VREDSettings VredSettings { get; private set; }

    private List<string> fileOut;

    /// <summary>
    /// Counts consecutive polls whose text request line has an empty first field; reset to 0 when a
    /// request arrives.
    /// </summary>
    private int _countWithoutFile = 0;

    // CMP-64046: read from config file during file read operation
    private string _inputFileName = "";

    [Tooltip("Editor override for config file path")]
    [SerializeField] private string _overrideInputFilePath = "";
    private string _logPath = "";
    private string _materialFile = "";
    private string _animationFile = "";
    private string _autodeskType = "";
    private string _autodeskFile = "";

    private enum FBXType
    {
        FBX_DEFAULT = 0,
        FBX_UNREAL,
    }

    /// <summary>
    /// Reset to FBX_DEFAULT at the start of every job; UnrealFormat reports it.
    /// </summary>
    private FBXType FBXFileType = FBXType.FBX_DEFAULT;

    public bool UnrealFormat()
    {
        return FBXFileType == FBXType.FBX_UNREAL;
    }

    public enum AutodeskType
    {
        NONE = 0,
        VRED = 1,
        MAYA = 2,
        ALIAS = 3
    }

    void Start()
    {
        if (Instance == null)
        {
            Instance = this;
        }

        vredSettingsReader = new VREDSettingsFileReader();
        ModelLoader.Instance.Initialise();
    }

    /// <summary>
    /// Settings messages gathered while parsing, before the log file exists;
    /// SetUpInitialLogSettings writes them after the log header.
    /// </summary>
    List<string> _queuedMessages = new List<string>();

    /// <summary>
    /// Earliest time Update may poll again; each poll and each finished job push it half a second
    /// ahead.
    /// </summary>
    public DateTime LastCheck
    {
        get;
        set;
    }

    /// <summary>
    /// Runs one poll when polling is on, no job is running and LastCheck has passed. The order
    /// matters. The license is checked first, then the request is parsed, which opens the log. Next
    /// the input file and the license are checked again, and only then does the model load start.
    /// The missing-input and missing-license exits remove the request line so the next poll moves
    /// on to the following request.
    /// </summary>
    void Update()
    {
        if (Continue && !WrapStarted && DateTime.Now > LastCheck)
        {
            // No license at the start of a poll ends the application.
            if (!LicenseCheck.Instance.CheckForUnityLicense())
            {
                Debug.Log("Could not Find FBX_Default License");
                Application.Quit();
                
            }

            _screenText.text = "Waiting For File";
            LastCheck = DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
            AutodeskExportType = AutodeskType.NONE;
            // CMP-64046: get command-line config file path
            // if using built file from elsewhere, because of dll permissions, we should rather use commandline argument for input file
            // let it use the default StreaminAssets path if no commandline argument specified
            _configFile = "InputFile.xml"; // default input file
            _configData = null;
            // Scans for -input and takes the argument after it as the request file path, e.g.
            // "-input req.txt" gives req.txt.
            string[] arguments = Environment.GetCommandLineArgs();
            int index = 0;
            foreach (string ARG in arguments)
            {
                if (ARG == "-input")
                {
                    commandLineConfigFilePath = true;
                    _configFile = arguments[index+1];
                    break;
                }
                index++;
            }

            if(commandLineConfigFilePath == false)
            {
                    _configFile = Application.streamingAssetsPath + "/" + _configFile;
            }

            // Check our config file exists or else throw error
            if (!File.Exists(_configFile))
            {
                Debug.Log("FAILED TO LOCATE CONFIG FILE, CLOSING APPLICATION");
                Application.Quit();
                return;
            }

            // Setting this here in case we wrote this in a previous loop and were unable to write to the config file
            _usingXMLInputFile = false;
            // Read data from config file
            using (FileStream FileStream = new FileStream(_configFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(FileStream))
            {
                // Only the first line is read here. For a path ending in lowercase .xml it just
                // marks XML mode, and the whole document is parsed later. Otherwise quotes are
                // stripped and the line is split on commas, e.g. "a.bin","out",500 becomes a.bin,
                // out, 500. An empty file leaves _configData null.
                if ((_currentLine = reader.ReadLine()) != null)
                {
                    if (Path.GetExtension(_configFile) == ".xml")
                    {
                        _usingXMLInputFile = true;
                    }
                    else
                    {
                        _configData = _currentLine.Replace("\"", "").Split(',');
                    }
                }
            }

            // Read from our xml File
            if (_usingXMLInputFile)
            {
                ReadXMLInputFile();
            }
            else
            {
                ReadTextInputFile();
                // An empty request file leaves nothing to do this poll.
                if (_configData == null)
                {
                    return;
                }
            }

            // Check our input file finally
            if (!File.Exists(_inputFile))
            {
                // Missing input file: drop the request line, retrying until the file can be
                // rewritten, then log the error and close the log so the next poll can take the
                // following request.
                bool deleted = false;
                while (deleted == false)
                {
                    try
                    {
                        RemoveFirstLineFromTextFile();
                        deleted = true;
                        Instance.LastCheck = DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
                    }
                    catch
                    {
                    }
                }

                ConversionLoggerScript.Instance.WriteToLog("\nError: Failed to find input file, check file exists before trying again\n");
                ConversionLoggerScript.Instance.CloseFile();
                WrapStarted = false;
                return;
            }
            // Second license check, now with the log open. A non-zero stored error pointer from
            // the failed checkout makes the application quit; otherwise the request line is
            // dropped and polling continues.
            if (!LicenseCheck.Instance.CheckForUnityLicense())
            {
                bool isValid = LicenseCheck.Instance.LicenseServerError();

                if(isValid)
                {
                    Debug.Log("\nError From License Server");
                    ConversionLoggerScript.Instance.CloseFile();
                    Application.Quit();
                }
                else
                {
                    bool deleted = false;
                    while (deleted == false)
                    {
                        try
                        {
                            RemoveFirstLineFromTextFile();
                            Instance.WrapStarted = false;
                            deleted = true;
                            Instance.LastCheck = DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
                        }
                        catch
                        {
                        }
                    }

                }
                return;
            }

            // reset our element data, in case we've been through once before.
            FBXFileType = FBXType.FBX_DEFAULT;
            _materialFile = "";
            _animationFile = "";
            _autodeskType = "";
            _autodeskFile = "";
            _screenText.text = "";
            VredSettings = null;
            AutodeskExportType = AutodeskType.NONE;

            AutodeskExportType = AutodeskType.NONE;
            FBXExporter.Instance.SetFBXRoot();

            // Cleanup passed to LoadModel as its callback. It clears exporter, loader and assembly
            // state and removes the finished request line, retrying and logging each failure. It
            // then clears WrapStarted and pushes LastCheck so Update resumes polling.
            ModelLoader.Instance.LoadModel(_inputFile, _materialFile, _animationFile,() =>
            {
                FBXExporter.Instance.BeginFBXClear();
                ModelLoader.Instance.ClearData();
                AssemblyManager.Instance.Clear();
                bool deleted = false;
                while (deleted == false)
                {
                    try
                    {
                        RemoveFirstLineFromTextFile();
                        Instance.WrapStarted = false;
                        ConversionLoggerScript.Instance.CloseFile();
                        deleted = true;
                        Instance.LastCheck = DateTime.Now.Add(TimeSpan.FromSeconds(0.5));
                    }
                    catch
                    {
                        Debug.Log("Couldn't delete line from input file");
                    }
                }
                Debug.Log("Attempting to close log");
                ConversionLoggerScript.Instance.CloseFile();
                _screenText.text = "Waiting For File";
            });
        }
    }

    /// <summary>
    /// Deserializes the whole request file as RequestInputData with root element FBXParameters.
    /// DTDs are rejected and no XmlResolver is set, so nothing outside the stream is fetched.
    /// </summary>
    void ReadXMLInputFile()
    {
        // CMP-64046: modify application to read input from xml parameter passed
        RequestInputData configInput = null;
        System.Xml.Serialization.XmlSerializer serializer =
            new(typeof(RequestInputData), new System.Xml.Serialization.XmlRootAttribute() { ElementName = "FBXParameters" });
        using (Stream reader = new FileStream(_configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader,
                   new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
        {
            configInput = (RequestInputData)serializer.Deserialize(xmlReader);
        }

        ProcessXMLInput(configInput);
    }

    /// <summary>
    /// Copies the XML fields into the settings and applies defaults. Its messages go to the queue
    /// because the log is only opened at the end, by SetUpInitialLogSettings.
    /// </summary>
    void ProcessXMLInput(RequestInputData xmlInput)
    {
        _inputFile = xmlInput.BinFilePath;
        Output = xmlInput.FbxFilePath;
        _accuracy = xmlInput.Accuracy;
        _transparency = xmlInput.Transparancy || xmlInput.Transparency;
        _excludeSlivers = xmlInput.KeepSmallSolids;
        _maximumSliverVolume = xmlInput.KeepSmallSolidVolume;
        _logPath = xmlInput.LogFilePath;
        // The AxisRotation text is turned into a vector by ToVector3 and used as Euler angles in
        // degrees.
        _axisRotation = Quaternion.Euler(xmlInput.AxisRotation.ToVector3());

        // FloorCullingHeight decides floor culling. Absent disables it, and unparsable text
        // disables it with a message. A negative value such as -2 is clamped to 0 with culling
        // kept on, and 1.5 enables culling at 1.5.
        if (xmlInput.FloorCullingHeight != null)
        {
            if (float.TryParse(xmlInput.FloorCullingHeight, out _floorLevel))
            {
                _excludeSurfacesUnderFloor = true;

                if (_floorLevel < 0)
                {
                    _floorLevel = 0;
                    _queuedMessages.Add("No valid floor level setting found, defaulting to floor level 0");
                }

                else
                {
                    _queuedMessages.Add("Floor Level: " + _floorLevel);
                }
            }

            else
            {
                _excludeSurfacesUnderFloor = false;
                _queuedMessages.Add("Could not Read defined floor level, disabling exclusion of surfaces only visible under the floor");

            }
        }

        else
        {
            _excludeSurfacesUnderFloor = false;
        }

        // A missing Accuracy element deserializes as 0, which is below 1 and so becomes 300; 0.5
        // likewise becomes 300, while 500 is kept.
        if (_accuracy < 1)
        {
            _accuracy = 300;
            _queuedMessages.Add("No valid accuracy setting found, defaulting to 300");
        }

        else
        {
            _queuedMessages.Add("Accuracy: " + _accuracy);
        }



        // Any positive volume turns sliver exclusion on, even when KeepSmallSolids is false.
        if (_maximumSliverVolume > 0)
        {
            _excludeSlivers = true;
        }

        // Missing paths default to the StreamingAssets folder with a trailing backslash.
        if (Output == null)
        {
            Output = Application.streamingAssetsPath + "\\";
        }

        if (_logPath == null)
        {
            _logPath = Application.streamingAssetsPath + "\\";
        }
        // Any failure while deriving the file name or opening the log quits the application.
        try
        {
            _inputFileName = Path.GetFileNameWithoutExtension(_inputFile);
            SetUpInitialLogSettings();
        }catch(Exception e)
        {
            Debug.Log("XML Exception caught: " + e);
            Debug.Log("Could not read config data application closed");
            Application.Quit();
        }
    }

    /// <summary>
    /// Fills the settings from comma-separated fields: 0 input file, 1 output, 2 accuracy, 3
    /// transparency and 4 sliver exclusion. Then come either 5 sliver volume and 6 log path, or 5
    /// log path when exclusion is off. Transparency and exclusion are on only for the exact text
    /// "true".
    /// </summary>
    void ReadTextInputFile()
    {
        if (_configData == null)
        {
            return;
        }

        // An empty first field means no request yet. Once 61 empty polls have been counted, the
        // next empty one quits the application.
        if (_configData[0] == string.Empty)
        {
            if (_countWithoutFile > 60)
            {
                Debug.Log("Config data not supplied after one minute, Application closing");
                Application.Quit();
                return;
            }

            _countWithoutFile++;

            return;
        }

        WrapStarted = true;

        _countWithoutFile = 0;

        try
        {
            // Pads short rows to 7 entries so missing trailing fields read as null instead of
            // throwing. For example, a 3-field row gets null at indexes 3 to 6, so transparency
            // and exclusion are off and the log path falls back to StreamingAssets.
            if (_configData.Length <= 7)
            {
                var expandedArray = new string[7];
                for (var i = 0; i < _configData.Length; i++)
                {
                    expandedArray[i] = _configData[i];
                }

                _configData = expandedArray;
            }

            _inputFile = _configData[0];
            if (_configData[1] != null)
            {
                Output = _configData[1];
            }
            else
            {
                Output = Application.streamingAssetsPath + "\\";
            }

            // read transparency settings (bool)
            _transparency = _configData[3] == "true";

            // read slivere control settings (bool)
            _excludeSlivers = _configData[4] == "true";

            if (_excludeSlivers)
            {
                // An unparsable volume turns exclusion off, but the log path is still read from
                // index 6.
                if (!float.TryParse(_configData[5], out _maximumSliverVolume))
                {
                    _excludeSlivers = false;

                    _queuedMessages.Add("Could not Read defined sliver voluming. Disabling Sliver Exception");
                }

                if (_configData[6] != null)
                {
                    _logPath = _configData[6];
                }
                else
                {
                    _logPath = Application.streamingAssetsPath + "\\";
                }
            }
            else
            {
                if (_configData[5] != null)
                {
                    _logPath = _configData[5];
                }
                else
                {
                    _logPath = Application.streamingAssetsPath + "\\";
                }
            }
            // CMP-64046: read input filename from input line
            _inputFileName = Path.GetFileNameWithoutExtension(_configData[0]);
            
            SetUpInitialLogSettings();
        }
        catch(Exception e)
        {
            Debug.Log("XML Exception caught: " + e);
            Debug.Log("Could not read config data application closed");
            Application.Quit();
        }
        // Accuracy is parsed only after SetUpInitialLogSettings has opened the log, so its
        // messages go straight to the log. Null gives 300, and text that float.Parse rejects lands
        // in the catch and also gives 300. A parsed value below 1, such as 0.5, is logged first
        // and then replaced by 300.
        if(_usingXMLInputFile == false)
        {
            try
            {
                if (_configData[2] != null)
                {
                    _accuracy = float.Parse(_configData[2]);
                    ConversionLoggerScript.Instance.WriteToLog("Accuracy: " + Accuracy);
                }
                else
                {
                    _accuracy = 300;
                    ConversionLoggerScript.Instance.WriteToLog("No accuracy setting found, defaulting to 300");
                }

                if (Accuracy < 1)
                {
                    ConversionLoggerScript.Instance.WriteToLog("Invalid accuracy setting found, defaulting to 300. Please ensure accuracy is greater than 1");
                    _accuracy = 300;
                }
            }
            catch
            {
                _accuracy = 300;
                ConversionLoggerScript.Instance.WriteToLog("Invalid accuracy setting found, defaulting to 300. Please ensure accuracy is greater than 1");
            }
        }
    }

    /// <summary>
    /// Opens the log at _logPath, deleting any older file there, and writes the input, output and
    /// start time, then the queued messages.
    /// </summary>
    private void SetUpInitialLogSettings()
    {
        ConversionLoggerScript.Instance.CreateFile(_logPath);
        ConversionLoggerScript.Instance.WriteToLog("Input: " + _inputFile);
        ConversionLoggerScript.Instance.WriteToLog("Output: " + Output);
        ConversionLoggerScript.Instance.WriteToLog("Start Time: " + DateTime.Now.ToLongTimeString());

        foreach (string message in _queuedMessages)
        {
            ConversionLoggerScript.Instance.WriteToLog(message);
        }
    }
    /// <summary>
    /// Rewrites a text request file without its first line so the next poll sees the following
    /// request; XML requests are left as they are. Both opens use FileShare.None, so this throws
    /// while another process holds the file, which is why callers retry in a loop.
    /// </summary>
    public void RemoveFirstLineFromTextFile()
    {
        if (_usingXMLInputFile)
        {
            return;
        }
        fileOut = new List<string>();
        // remove data from our config file so that we are only left with our xml path

        using (var FileStream = new FileStream(_configFile, FileMode.Open, FileAccess.Read, FileShare.None))
        using (var reader = new StreamReader(FileStream))
        {
                while ((_currentLine = reader.ReadLine()) != null)
                {
                    fileOut.Add(_currentLine);
                }

                fileOut.RemoveAt(0);
        }

        using (var FileStream = new FileStream(_configFile, FileMode.Truncate, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(FileStream))
        {
            foreach (string lineToWite in fileOut)
                writer.WriteLine(lineToWite);
        }
    }
}

/// <summary>
/// XML shape of a request under root FBXParameters. Fields absent from the document keep their
/// defaults: null strings, 0 and false. Transparancy and Transparency are both accepted and
/// combined with OR.
/// </summary>
public class RequestInputData
{
    [System.Xml.Serialization.XmlElement]
    public string BinFilePath;
    [System.Xml.Serialization.XmlElement]
    public string FbxFilePath;
    [System.Xml.Serialization.XmlElement]
    public float Accuracy;
    [System.Xml.Serialization.XmlElement]
    public bool Transparancy;
    [System.Xml.Serialization.XmlElement]
    public bool Transparency;
    [System.Xml.Serialization.XmlElement]
    public bool KeepSmallSolids;
    [System.Xml.Serialization.XmlElement]
    public float KeepSmallSolidVolume;
    [System.Xml.Serialization.XmlElement(IsNullable = true)]
    public string FloorCullingHeight;
    [System.Xml.Serialization.XmlElement]
    public string LogFilePath;
    [System.Xml.Serialization.XmlElement]
    public string AxisRotation;
}
