/*
 * Builds a VREDSettings from an XML file. Each element directly under the root is matched by name,
 * and the value of its first attribute, taken by position rather than by name, is converted and
 * handed to the matching setter. Settings absent from the file stay as a new VREDSettings holds
 * them.
 */
using System.Globalization;
using System.Xml;
using UnityEngine;

public class VREDSettingsFileReader
{
    public VREDSettings ReadVREDSettingsFile(string file)
    {
        VREDSettings data = new VREDSettings();
        XmlDocument doc = new XmlDocument();
        // With no resolver, external resources the document refers to, such as a DTD, are not
        // fetched while loading.
        doc.XmlResolver = null;
        doc.Load(file);

        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
            // Comments, text and whitespace under the root are skipped.
            if (node.NodeType != XmlNodeType.Element)
                continue;
            Debug.Log(node.Name);
            
            // An element with no attributes makes this line fail, so every element, recognised or
            // not, needs at least one attribute.
            Debug.Log(node.Attributes[0].Value);
            // Unknown element names are ignored; bad values make bool, int or float Parse throw,
            // the int parsers use the current culture and the float parsers the invariant culture.
            switch (node.Name)
            {
                case "AmbientOcclusion":
                    data.SetAmbientOcclusion(bool.Parse(node.Attributes[0].Value));
                    break;
                case "MaterialDirectory":
                    data.SetMaterialDirectory(node.Attributes[0].Value);
                    break;
                case "OutputFile":
                    data.SetOutputFile(node.Attributes[0].Value);
                    break;
                case "Environment":
                    data.SetEnvironment(node.Attributes[0].Value);
                    break;
                case "Quality":
                    // Example: a Quality element whose first attribute is "3" calls SetQuality(3).
                    data.SetQuality(int.Parse(node.Attributes[0].Value));
                    break;
                case "MinDistance":
                    data.SetMinDistance(float.Parse(node.Attributes[0].Value, CultureInfo.InvariantCulture));
                    break;
                case "MaxDistance":
                    data.SetMaxDistance(float.Parse(node.Attributes[0].Value, CultureInfo.InvariantCulture));
                    break;
                case "IndirectIllumination":
                    data.SetIndirectIllumination(bool.Parse(node.Attributes[0].Value));
                    break;
                case "ColourBleeding":
                    data.SetColourBleeding(bool.Parse(node.Attributes[0].Value));
                    break;
                case "GatherQuality":
                    data.SetGatherQuality(int.Parse(node.Attributes[0].Value));
                    break;
                case "NumIndirections":
                    data.SetNumIndirections(int.Parse(node.Attributes[0].Value));
                    break;
                case "SubDivide":
                    data.SetSubDivide(bool.Parse(node.Attributes[0].Value));
                    break;
                case "MinEdgeLength":
                    data.SetMinEdgeLength(float.Parse(node.Attributes[0].Value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        return data;
    }
}
