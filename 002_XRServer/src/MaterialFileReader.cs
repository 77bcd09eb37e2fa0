/*
 * Reads an XML material file into a table that maps component names to Unity materials, each
 * cloned from the builder's base material. A Material element may hold a MaterialDefinition, with
 * a name, a comma-separated diffuse colour and a transparency. It may also hold Component elements
 * naming the parts that use that material. ReadMaterialFile must run before the lookups, which use
 * the table it creates.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using UnityEngine;

public class MaterialFileReader
{
    private Dictionary<string, Material> ComponentMaterials;

    public void ReadMaterialFile(string file)
    {
        ComponentMaterials = new Dictionary<string, Material>();
        XmlDocument xmlDoc = new XmlDocument();
        // With no resolver set, external resources referenced by the document are not fetched
        // while loading.
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(file);
        // Only direct children of the root element are visited, and ReadXMLNode ignores any that
        // are not Material.
        foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
        {
            ReadXMLNode(node);
        }
    }

    private void ReadXMLNode(XmlNode node)
    {
        if (node.Name == "Material")
        {
            if (node.HasChildNodes)
            {
                ReadMaterialData(node);
            }
        }
    }

    private void ReadMaterialData(XmlNode node)
    {
        // Components listed before a MaterialDefinition get this plain base-material clone, and
        // those after it get the parsed material, so element order matters.
        Material material = new Material(ModelBuilder.Instance.baseMaterial);
        foreach (XmlNode childNode in node.ChildNodes)
        {
            if (childNode.Name == "MaterialDefinition")
            {
                material = ReadMaterialDefinition(childNode);
            }
            if (childNode.Name == "Component")
            {
                try {
                    // The first attribute's value is the key. A repeated name, or a Component with
                    // no attributes, throws and is skipped, so the first assignment wins.
                    ComponentMaterials.Add(childNode.Attributes[0].Value, material);
                }
                catch {
                    continue;
                }
            }
        }
    }

    private Material ReadMaterialDefinition(XmlNode materialNode)
    {
        Debug.Log("Creating New External Material");
        Material material = new Material(ModelBuilder.Instance.baseMaterial);
        Debug.Log("Created New External Material");
        // Starts as opaque white, so a missing Diffuse or Transparency leaves those channels at 1.
        Color diffuse = new Color(1, 1, 1);

        foreach (XmlNode mNode in materialNode)
        {
            switch (mNode.Name)
            {
                case "Name":
                    material.name = mNode.Attributes[0].Value;
                    break;
                case "Diffuse":
                    // Makes Diffuse equal = (R, G, B)
                    string[] values = mNode.Attributes[0].Value.Split(',');
                    // Parsing uses the invariant culture, so the decimal separator is always a
                    // point; fewer than three values throws out of the
                    // whole read.
                    float red = float.Parse(values[0], CultureInfo.InvariantCulture);
                    float green = float.Parse(values[1], CultureInfo.InvariantCulture);
                    float blue = float.Parse(values[2], CultureInfo.InvariantCulture);
                    diffuse = new Color(red, green, blue);
                    break;
                case "Transparency":
                    // Transparency goes straight into alpha, so 0.25 gives a quarter-opaque
                    // material. A Diffuse element after it builds a new three-component colour and
                    // resets alpha to 1.
                    diffuse.a = float.Parse(mNode.Attributes[0].Value, CultureInfo.InvariantCulture);       
                    break;
            }
        }
        
        material.color = diffuse;
        
        return material;
    }

    public bool ComponentHasMaterial(string name)
    {
        return ComponentMaterials.ContainsKey(name);
    }

    public Material GetComponentMaterial(string name)
    {
        // Throws KeyNotFoundException for an unlisted name; check ComponentHasMaterial first.
        return ComponentMaterials[name];
    }
}
