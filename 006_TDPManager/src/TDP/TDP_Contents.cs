/*
 * Manifest root for XmlSerializer; each list item becomes a FileEntry element with no wrapper
 * element.
 */
using System;
using System.Collections.Generic;

namespace TDPManager.TDP
{
    [Serializable]
    public class TDP_Contents
    {
        public TDP_Contents() { }

        [System.Xml.Serialization.XmlElementAttribute("FileEntry")]
        public List<FileEntry> FileEntries { get; set; }
    }
}
