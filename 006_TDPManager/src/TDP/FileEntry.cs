/*
 * Holds one manifest record; XmlSerializer writes Name and both flags as attributes, the flags
 * named RootFlag and AttachFlag.
 */
using System;
using System.Xml.Serialization;

namespace TDPManager.TDP
{
    [Serializable]
    public class FileEntry
    {
 
        [XmlAttribute]
        public string Name { get; set; }
 
        [XmlAttribute("RootFlag")]
        public bool IsRoot { get; set; }
        
        [XmlAttribute("AttachFlag")]
        public bool isAttached { get; set; }
    }
}
