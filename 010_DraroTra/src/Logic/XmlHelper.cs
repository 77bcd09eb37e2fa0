/*
 * Builds XML from DataTables and writes an XmlDocument out as a string.
 * SerializeDataTableAsXmlDocument puts one element per row under a root named after the table,
 * gives each non-null column a child element, and nests tables held in DataTable columns, either
 * recursively or as attribute rows. SerializeDataTableAsFlatXmlDocument instead puts every column
 * on the row element as an attribute. Both rely on the small element and attribute helpers, and
 * the documents they return can be passed to WriteXmlToString.
 */
using System;
using System.Data;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace DraroTra.Logic {
  public static class XmlHelper{
    /// <summary>
    /// The element is created but not attached to the tree; CreateAndAddChildElement does the
    /// attaching.
    /// </summary>
    public static XmlElement CreateElement(XmlDocument xmlDocument, string nodeType, string innerText = null) {
      var elem = xmlDocument.CreateElement(nodeType);
      if (innerText != null) {
        elem.InnerText = innerText;
      }
      return elem;
    }
    public static XmlElement CreateAndAddChildElement(XmlDocument xmlDocument, XmlElement parentNode, string nodeType, string innerText) {
      var elem = CreateElement(xmlDocument, nodeType, innerText);
      parentNode.AppendChild(elem);
      return elem;
    }
    public static XmlAttribute CreateAttribute(XmlDocument xmlDocument, string name, string value) {
      var attr = xmlDocument.CreateAttribute(name);
      attr.Value = value;
      return attr;
    }
    public static XmlAttribute CreateAndAddAttribute(XmlDocument xmlDocument, XmlElement parentNode, string name, string value) {
      var attr = CreateAttribute(xmlDocument, name, value);
      parentNode.Attributes.Append(attr);
      return attr;
    }
    /// <summary>
    /// Returns null for a null document; otherwise it writes through a MemoryStream in the given
    /// encoding and reads the result back in the same encoding.
    /// </summary>
    public static string WriteXmlToString(XmlDocument xmlDocument, Encoding encoding) {
      string xmlStr = null;
      if (xmlDocument != null) {
        var xmlsettings = new XmlWriterSettings();
        // With CheckCharacters off, characters that are invalid in XML are written instead of
        // causing an exception.
        xmlsettings.CheckCharacters = false;
        xmlsettings.Encoding = encoding;
        xmlsettings.Indent = true;
        xmlsettings.IndentChars = "  ";
        xmlsettings.NewLineChars = "\r\n";
        xmlsettings.NewLineHandling = NewLineHandling.Replace;
        xmlsettings.WriteEndDocumentOnClose = true;
        using(var memStr = new MemoryStream()) 
        using (var strWtr = new StreamWriter(memStr, encoding)) {
          // The XmlWriter is disposed before the stream is rewound, so its output has been written
          // out before reading.
          using (var xmlWtr = XmlTextWriter.Create(strWtr, xmlsettings)) {
            xmlDocument.WriteContentTo(xmlWtr);
          }

          // Rewinding is required; otherwise ReadToEnd would start at the end of the stream and
          // return an empty string.
          memStr.Position = 0;
          using (var memStrReader = new StreamReader(memStr, encoding)) {
            xmlStr = memStrReader.ReadToEnd();
          }
        }
      }
      return xmlStr;
    }

    /// <summary>
    /// A null DateTime, string or other scalar value produces no element, so that column is absent
    /// rather than empty; a Dictionary&lt;string,int&gt; column always gets an element, which is
    /// empty when the value is not a dictionary.
    /// </summary>
    public static XmlDocument SerializeDataTableAsXmlDocument(DataTable dt, string xmlRowElemName, bool dataTableValueAsAttributes = false) {
      string xmlDocName = dt.TableName;
      if (string.IsNullOrWhiteSpace(xmlDocName)) {
        xmlDocName = "Table";
      }
      if (string.IsNullOrWhiteSpace(xmlRowElemName)) {
        xmlRowElemName = "Row";
      }

      var doc = new XmlDocument();
      var tbNode = doc.CreateElement(xmlDocName);
      doc.AppendChild(tbNode);

      foreach (DataRow dr in dt.Rows) {
        var elm = CreateElement(doc, xmlRowElemName, null);

        foreach (DataColumn dc in dt.Columns) {
          string colValueStr = null;
          string colName = dc.ColumnName;
          if (string.IsNullOrWhiteSpace(colName)) {
            colName = "Column";
          }
          if (dc.DataType == typeof(DateTime)) {
            // Writes seven fraction digits and the UTC offset.
            colValueStr = dr[dc] == DBNull.Value ? null : ((DateTime)dr[dc]).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            if (colValueStr != null)
              CreateAndAddChildElement(doc, elm, colName, colValueStr);
          } else if (dc.DataType == typeof(DataTable)) {
            DataTable innerTbl = dr[dc] == DBNull.Value ? null : (DataTable)dr[dc];
            // A nested table with no rows adds nothing to the row.
            if (innerTbl != null && innerTbl.Rows.Count > 0) {
              string innerTblName = innerTbl.TableName;
              if (string.IsNullOrWhiteSpace(innerTblName)) {
                innerTblName = "InnerTable";
              }
              if (!dataTableValueAsAttributes) {
                // The inner table name becomes the row element name in the recursive call. The
                // recursive root is dropped, and its row elements are placed under an element
                // named after the column.
                var innerDoc = SerializeDataTableAsXmlDocument((DataTable)dr[dc], innerTblName, dataTableValueAsAttributes);
                if (innerDoc != null && innerDoc.DocumentElement != null) {
                  var innerTblNode = CreateAndAddChildElement(doc, elm, colName, null);
                  foreach (XmlNode innerDocChildNode in innerDoc.DocumentElement) {
                    // A deep ImportNode is needed because nodes from another XmlDocument cannot be
                    // appended directly.
                    var nodeImportedToDoc = doc.ImportNode(innerDocChildNode, true);
                    innerTblNode.AppendChild(nodeImportedToDoc);
                  }
                }
              } else {
                // Attribute mode writes one element per inner row, named after the inner table,
                // with one attribute per column; null values become empty strings and DateTime
                // values leave out the offset.
                var innerTblElm = CreateElement(doc, colName, null);
                foreach (DataRow innerTblRow in innerTbl.Rows) {
                  var innerR = CreateElement(doc, innerTblName, null);
                  foreach (DataColumn innerTblCol in innerTbl.Columns) {
                    string innterColStrVal = (innerTblRow[innerTblCol] != DBNull.Value) ? innerTblRow[innerTblCol].ToString() : "";
                    string innerColName = innerTblCol.ColumnName;
                    if (string.IsNullOrWhiteSpace(innerColName)) {
                      innerColName = "Column";
                    }
                    var innerAttr = doc.CreateAttribute(innerColName);
                    if (innerTblCol.DataType == typeof(DateTime)) {
                      innterColStrVal = (innerTblRow[innerTblCol] == DBNull.Value) ? null : ((DateTime)innerTblRow[innerTblCol]).ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
                    }
                    innerAttr.Value = innterColStrVal;
                    innerR.Attributes.Append(innerAttr);
                  }
                  innerTblElm.AppendChild(innerR);
                }
                elm.AppendChild(innerTblElm);
              }
            }
          } else if (dc.DataType == typeof(string)) {
            colValueStr = (dr[dc] != DBNull.Value) ? dr[dc].ToString() : null;
            if (colValueStr != null)
              CreateAndAddChildElement(doc, elm, colName, colValueStr);
          } else if (dc.DataType == typeof(string[])) {
            var strArr = (dr[dc] != DBNull.Value) ? (string[])dr[dc] : null;
            if (strArr != null) {
              var colElm = CreateAndAddChildElement(doc, elm, colName, null);
              foreach (var str in strArr) {
                CreateAndAddChildElement(doc, colElm, "Value", str);
              }
            }
          } else if (dc.DataType == typeof(Dictionary<string,int>)) {
            var colElm = CreateAndAddChildElement(doc, elm, colName, null);
            var dict = dr[dc] as Dictionary<string, int>;
            if (dict != null) {
              foreach (var colValueKey in dict.Keys) {

                // Each key becomes an element name, so keys must be valid XML names; otherwise
                // CreateElement throws.
                CreateAndAddChildElement(doc, colElm, colValueKey, $"{dict[colValueKey]}");
              }
            }
          } else {
            colValueStr = (dr[dc] != DBNull.Value) ? dr[dc].ToString() : null;
            if (colValueStr != null)
              CreateAndAddChildElement(doc, elm, colName, colValueStr);
          }
        }
        tbNode.AppendChild(elm);
      }
      return doc;
    }
    /// <summary>
    /// Every column becomes an attribute on the row element, null values included; nested table,
    /// array or dictionary values are written with ToString.
    /// </summary>
    public static XmlDocument SerializeDataTableAsFlatXmlDocument(DataTable dt, string xmlRowElemName) {
      string xmlDocName = dt.TableName;
      if (string.IsNullOrWhiteSpace(xmlDocName)) {
        xmlDocName = "Table";
      }
      if (string.IsNullOrWhiteSpace(xmlRowElemName)) {
        xmlRowElemName = "Row";
      }

      var doc = new XmlDocument();
      var tbNode = doc.CreateElement(xmlDocName);
      doc.AppendChild(tbNode);

      foreach (DataRow dr in dt.Rows) {
        var elm = CreateElement(doc, xmlRowElemName, null);

        foreach (DataColumn dc in dt.Columns) {
          string colValueStr = null;
          string colName = dc.ColumnName;
          if (string.IsNullOrWhiteSpace(colName)) {
            colName = "Column";
          }
          if (dc.DataType == typeof(DateTime)) {
            colValueStr = dr[dc] == DBNull.Value ? null : ((DateTime)dr[dc]).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
          } else if (dc.DataType == typeof(string)) {
            colValueStr = (dr[dc] != DBNull.Value) ? dr[dc].ToString() : null;
          } else {
            colValueStr = (dr[dc] != DBNull.Value) ? dr[dc].ToString() : null;
          }
          // For example, "OrderId" becomes "orderId"; a one-character name still works because
          // Substring(1) returns an empty string.
          colName = colName.Substring(0, 1).ToLower() + colName.Substring(1);//first character to lower
          CreateAndAddAttribute(doc, elm, colName, colValueStr);
        }
        tbNode.AppendChild(elm);

      }
      return doc;
    }
  }
}
