using System.IO;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes the internal-object list to the output path; instance is set in Start, so it is null
/// before Start runs.
/// </summary>
public class XMLWrite : MonoBehaviour
{
    public List<GameObject> parentsToExport;
    public List<GameObject> internalObjects;
    public int exportCount;
    public static XMLWrite instance;

    private void Start()
    {
        instance = this;
    }
    public void OutPutXML(string inputFileName)
    {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.NewLineOnAttributes = true;
        using (XmlWriter writer = XmlWriter.Create(FBXFileParser.Instance.Output, settings))
        {
            writer.WriteStartElement("Shrinkwrap");
            writer.WriteStartElement("ArrayOfInternalObject");
            writer.WriteAttributeString("Root", ModelLoader.Instance._assy.RootName);
            // Throws NullReferenceException if this is called again without internalObjects being
            // reassigned, because it is set to null below.
            foreach (GameObject obj in internalObjects)
            {
                //Root should be file name, InternalObject should be obj name, External should be obj's parent
                //This logically flows as this pass marks TF files as the File Name Root, with all internal Objs being Defs, and all externals being ExtDefs
                writer.WriteStartElement("InternalObject");
                writer.WriteAttributeString("Name", obj.name);
                // Every internal object needs a parent; a root-level object throws here.
                writer.WriteAttributeString("Parent", obj.transform.parent.name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Close();
        }
        ConversionLoggerScript.Instance.WriteToLog("Output: " + FBXFileParser.Instance.Output);
        // Clears the list so a later run has to supply a fresh one.
        internalObjects = null;
    }
}
