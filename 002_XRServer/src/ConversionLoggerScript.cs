/*
 * Keeps one append-mode log writer open per conversion, reached through the static Instance.
 * CreateFile replaces any old file at the path, WriteToLog adds lines while it is open, and
 * CloseFile ends it so the next CreateFile can start afresh.
 */
using System.IO;
using UnityEngine;

public class ConversionLoggerScript : MonoBehaviour
{

    public static ConversionLoggerScript Instance;
    /// <summary>
    /// Null while no log is open, so WriteToLog drops lines silently until CreateFile runs.
    /// </summary>
    StreamWriter currentFile;

    void Start()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public void CreateFile(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
            {
                FileInfo fileRead = new FileInfo(fileName);
                Debug.Log("Time now is " + System.DateTime.Now.ToString("R"));
                Debug.Log(string.Format("In ConversionLoggerScript.CreateFile, file info = {0}, Size = {1}B", fileRead.CreationTimeUtc.ToString("R")  , fileRead.Length));
                File.Delete(fileName);
            }
        }
        catch
        {
            Debug.Log("Unable to delete existing log file");
        }
        // FileShare.ReadWrite lets other processes read the log while it is being written, and
        // AutoFlush pushes each line out as soon as it is written.
        Stream stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        currentFile = new StreamWriter(stream);
        currentFile.AutoFlush = true;
    }

    public void WriteToLog(string info)
    {
        if (currentFile != null)
        {
            currentFile.WriteLine(info);
        }
    }

    public void CloseFile()
    {
        try
        {
            currentFile.Close();
            currentFile = null;
        }
        catch
        {
            Debug.Log("Unable to close existing log file");
        }
    }
}
