/*
 * Checks and rewrites an XML file whose path is fixed at construction. IsPartWithRoot streams
 * through the file looking for one exact run of count elements. RenamePartWithRoot copies the file
 * node by node into a temporary file and swaps the value "root" for a given part name, but only in
 * the first pdn_object's child elements and the first pdn_instance. It then replaces the original
 * file with the copy. WriteXmlNode copies the reader's current node to the writer. The public
 * methods and StreamElements each open their own reader on the path, so they can be called in any
 * order.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace ManagedZalnoMex
{
    public class EditIntermediateXml
    {
        private readonly string _xmlFilePath;
        /// <summary>
        /// Only stores the path; the file is first opened when a method runs.
        /// </summary>
        public EditIntermediateXml(string xmlFilePath)
        {
            _xmlFilePath = xmlFilePath;
        }

        // Check if the input is a Part
        // Part is PDN with single root primitive
        public bool IsPartWithRoot()
        {
            // isPart stays false unless every check in the chain below matches; clearing loop ends
            // the scan once the first obj_counts element has been judged.
            var isPart = false;
            var loop = true;
            using (XmlReader xmlParser = XmlReader.Create(_xmlFilePath))
            {
                xmlParser.MoveToContent();
                // If no obj_counts element exists, the scan reads to the end of the file and the
                // method returns false.
                while (xmlParser.Read() && loop)
                {
                    if ((xmlParser.NodeType == XmlNodeType.Element) && (xmlParser.Name == "obj_counts"))
                    {
                        // The attribute values must equal the strings exactly, so a value such as
                        // "01" does not match.
                        if ((xmlParser.GetAttribute("pdn_instance_count") == "1") && (xmlParser.GetAttribute("pdn_object_count") == "2"))
                        {
                            // Skips text and whitespace up to the next element start, so
                            // obj_block_count must be the very next element after obj_counts.
                            while (xmlParser.Read())
                            {
                                if (xmlParser.NodeType == XmlNodeType.Element) break;
                            }
                            if ((xmlParser.Name == "obj_block_count") && (xmlParser.GetAttribute("details") == "1"))
                            {
                                while (xmlParser.Read())
                                {
                                    if (xmlParser.NodeType == XmlNodeType.Element) break;
                                }
                                // A missing name attribute gives null, which compares unequal to
                                // "root", so the result stays false.
                                if ((xmlParser.Name == "obj_detail_count") && (string.Compare(xmlParser.GetAttribute("name"), "root") == 0))
                                {
                                    isPart = true;
                                }
                                // The scan stops here whether or not the detail element matched.
                                loop = false;
                            }
                            else
                            {
                                loop = false;
                            }
                        }
                        else
                        {
                            loop = false;
                        }
                    }
                }
            }
            return isPart;
        }

        // Renames root defintion to given part name
        // Also renames object with root as name to given part name
        public bool RenamePartWithRoot(string partName)
        {
            // Never changed, so the method returns true whenever it finishes without an exception.
            var renamed = true;
            // Becomes true after the first pdn_object has been rewritten; later pdn_object
            // elements and their contents pass through the outer loop unchanged.
            var writePdnObjects = false;
            // Same role for pdn_instance: only the first one in document order can be renamed.
            var wroteFirstPdnInst = false;
            // The copy is written beside the original, for example "model.xml" becomes
            // "model.xml_NEW".
            var tmpOutputXml = _xmlFilePath + "_NEW";
            var outputXmlSettings = new XmlWriterSettings { Indent = true, IndentChars = " " };
            // Both streams are disposed at the end of this block, so the output is flushed and
            // closed before the file swap below.
            using (XmlReader xmlParser = XmlReader.Create(_xmlFilePath))
            using (XmlWriter xmlWriter = XmlWriter.Create(tmpOutputXml, outputXmlSettings))
            {
                while (xmlParser.Read())
                {
                    if (xmlParser.NodeType == XmlNodeType.Element)
                    {
                        // Holds the replacement attribute values for one element; WriteXmlNode
                        // uses a value only when its key matches.
                        var modifiedAttributes = new Dictionary<string, string>();
                        if (xmlParser.Name == "pdn_object")
                        {
                            // If second primitive is encountered
                            if (writePdnObjects)
                            {
                                WriteXmlNode(xmlParser, xmlWriter, null);
                                continue;
                            }

                            // Writes the start tag of the first pdn_object. The loop below then
                            // consumes its whole content up to its end tag, so the outer loop
                            // resumes after it.
                            WriteXmlNode(xmlParser, xmlWriter, null);

                            // Rename root child of first primitive
                            while (xmlParser.Read())
                            {
                                // Applies to child elements at any depth inside the first
                                // pdn_object. id and name are checked separately: with partName
                                // "P", <child id="root" name="root"/> becomes id="P" name="P", and
                                // name="root:x" is left as it is.
                                if ((xmlParser.NodeType == XmlNodeType.Element) && (xmlParser.Name == "child"))
                                {
                                    if (xmlParser.GetAttribute("id") == "root")
                                    {
                                        modifiedAttributes.Add("id", partName);
                                    }

                                    if (xmlParser.GetAttribute("name") == "root")
                                    {
                                        modifiedAttributes.Add("name", partName);
                                    }

                                    WriteXmlNode(xmlParser, xmlWriter, modifiedAttributes);
                                    // Clearing stops one child's replacements from reaching the
                                    // next, and stops Add from throwing on a repeated key.
                                    modifiedAttributes.Clear();
                                }
                                else
                                {
                                    WriteXmlNode(xmlParser, xmlWriter, null);
                                    if ((xmlParser.Name == "pdn_object") && (xmlParser.NodeType == XmlNodeType.EndElement))
                                    {
                                        break;
                                    }
                                }
                            }
                            // Set even when no child was renamed, so a later pdn_object is never
                            // edited.
                            writePdnObjects = true;
                        }
                        else if (xmlParser.Name == "pdn_instance")
                        {
                            if (wroteFirstPdnInst)
                            {
                                WriteXmlNode(xmlParser, xmlWriter, null);
                                continue;
                            }

                            // Exact match only, so a name like "root:PhysicalBody" is kept; with
                            // partName "P", name="root" becomes name="P".
                            if (xmlParser.GetAttribute("name") == "root")
                            {
                                modifiedAttributes.Add("name", partName);
                            }
                            WriteXmlNode(xmlParser, xmlWriter, modifiedAttributes);
                            wroteFirstPdnInst = true;
                        }
                        else if (xmlParser.Name == "")
                        {
                            continue;
                        }
                        else
                        {
                            WriteXmlNode(xmlParser, xmlWriter, null);
                        }
                        modifiedAttributes.Clear();
                    }
                    else
                    {
                        // Text, whitespace, end tags, comments and the declaration are copied as
                        // they are.
                        WriteXmlNode(xmlParser, xmlWriter, null);
                    }
                }
            }
            // The original is deleted first, so File.Copy does not need to overwrite. If either
            // file is missing, the original is left as it was.
            if ((System.IO.File.Exists(_xmlFilePath)) && (System.IO.File.Exists(tmpOutputXml)))
            {
                System.IO.File.Delete(_xmlFilePath);
                System.IO.File.Copy(tmpOutputXml, _xmlFilePath);
            }
            return renamed;
        }

        // Utility function to clone XML node
        private static void WriteXmlNode(XmlReader reader, XmlWriter writer, Dictionary<string, string> modifiedAttributes)
        {
            // After the attributes are copied, the reader is moved back to the element, so the
            // caller's next Read continues from the same place.
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    if (reader.HasAttributes)
                    {
                        // A SortedList writes attributes in key order rather than in source order;
                        // for example name="a" id="b" comes out as id then name.
                        var attributes = new SortedList<string, string>();
                        while (reader.MoveToNextAttribute())
                        {
                            attributes.Add(reader.Name, reader.Value);
                        }
                        // Returns the reader from the last attribute to the element, so
                        // IsEmptyElement below and the caller's checks see the element again.
                        reader.MoveToElement();
                        foreach (KeyValuePair<string, string> entry in attributes)
                        {
                            var attrKey = entry.Key;
                            var attrVal = entry.Value;
                            if ((modifiedAttributes != null) && (modifiedAttributes.ContainsKey(entry.Key)))
                            {
                                attrVal = modifiedAttributes[entry.Key];
                            }
                            // A prefixed name (xmlns:x, x:k) is written with its prefix and namespace.
                            var colon = attrKey.IndexOf(':');
                            // For an unprefixed name the index is -1, so Substring(colon + 1)
                            // yields the whole name with no prefix or namespace.
                            writer.WriteAttributeString(colon < 0 ? null : attrKey.Substring(0, colon), attrKey.Substring(colon + 1), colon < 0 ? null : reader.LookupNamespace(attrKey.Substring(0, colon)), attrVal);
                        }
                        // Replacement keys that the element does not already have are appended
                        // after its own attributes.
                        if (modifiedAttributes != null)
                        {
                            foreach (KeyValuePair<string, string> entry in modifiedAttributes)
                            {
                                if (!attributes.ContainsKey(entry.Key))
                                {
                                    writer.WriteAttributeString(entry.Key, entry.Value);
                                }
                            }
                        }
                    }
                    else if (modifiedAttributes != null)
                    {
                        // An element without attributes receives every replacement as a new
                        // attribute.
                        foreach (KeyValuePair<string, string> entry in modifiedAttributes)
                        {
                            writer.WriteAttributeString(entry.Key, entry.Value);
                        }
                    }
                    // The reader reports no EndElement for an empty element such as <a/>, so it is
                    // closed here; other elements are closed by the EndElement case.
                    if (reader.IsEmptyElement)
                    {
                        writer.WriteEndElement();
                    }
                    break;

                case XmlNodeType.Text:
                    var buff = new char[4096];
                    var cnt = 0;

                    // Work around for reading/writing values that contain base64 characters
                    do
                    {
                        // Copies text in 4096-character chunks with WriteChars, so characters are
                        // escaped as needed; a final chunk of 0 ends the loop.
                        cnt = reader.ReadValueChunk(buff, 0, buff.Length);
                        writer.WriteChars(buff, 0, cnt);
                    } while (cnt > 0);
                    break;

                case XmlNodeType.EndElement:
                    // Writes an explicit end tag, so <a></a> in the source is not shortened to
                    // <a/>.
                    writer.WriteFullEndElement();
                    break;

                case XmlNodeType.ProcessingInstruction:
                case XmlNodeType.XmlDeclaration:
                    // The XML declaration is reproduced as a processing instruction named "xml"
                    // with its original value.
                    writer.WriteProcessingInstruction(reader.Name, reader.Value);
                    break;

                case XmlNodeType.Comment:
                    writer.WriteComment(reader.Value);
                    break;

                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    writer.WriteWhitespace(reader.Value);
                    break;

                case XmlNodeType.CDATA:
                    writer.WriteCData(reader.Value);
                    break;

                case XmlNodeType.EntityReference:
                    writer.WriteEntityRef(reader.Name);
                    break;

                // Node types with no case here are dropped
                // from the output.
                case XmlNodeType.Document:
                case XmlNodeType.DocumentType:
                case XmlNodeType.DocumentFragment:
                case XmlNodeType.Notation:
                case XmlNodeType.EndEntity:
                default:
                    return;
            }
        }

        // Utility function to read XML element
        private static IEnumerable<XElement> StreamElements(string fileName, string elementName)
        {
            // Yields lazily: the reader stays open until enumeration ends or the enumerator is
            // disposed.
            using (var rdr = XmlReader.Create(fileName))
            {
                // Positions the reader on the root element; the loop's first Read moves past it,
                // so the root itself is never yielded even if its name matches.
                rdr.MoveToContent();
                while (rdr.Read())
                {
                    if (rdr.NodeType != XmlNodeType.Element || rdr.Name != elementName)
                        continue;

                    // ReadFrom consumes the whole element, so nested elements with the same name
                    // come inside the yielded element and are not yielded on their own.
                    yield return XNode.ReadFrom(rdr) as XElement;
                }
                rdr.Close();
            }
        }
    }
}
