/*
 * Turns one XML element describing an experience file into an immutable object, reading every
 * value from attributes rather than child elements. The size and modified date are parsed
 * leniently, while the text attributes are read as they stand.
 */
namespace TvpClientApi_NetStandard2
{
    using System;
    using System.Xml.Linq;

    public class ModelExperienceFile
    {
        // Properties
        private string _Id;
        private string _Name;
        private string _Type;
        private string _FileName;
        private long _FileSize;
        private DateTime _ModifiedDate;

        // Accessors
        public string Id { get { return this._Id; } }
        public string Name { get { return this._Name; } }
        public string Type { get { return this._Type; } }
        public string FileName { get { return this._FileName; } }
        public long FileSize { get { return this._FileSize; } }
        public DateTime ModifiedDate { get { return this._ModifiedDate; } }


        /// <summary>
        /// Constructor of model experience file for internal use only. Parses an XML element to a ModelExperienceFile object.
        /// </summary>
        /// <param name="xElem">XML representation of a ModelExperienceFile</param>
        internal ModelExperienceFile(XElement xElem)
        {
            XName rId = XName.Get("Id");
            XName rName = XName.Get("Name");
            XName rType = XName.Get("Type");
            XName rFile = XName.Get("File");
            XName rSize = XName.Get("FileSize");
            XName rModifiedDate = XName.Get("ModifiedDate");

            // All six attributes must exist; a missing one makes Attribute return null and the
            // Value access throw NullReferenceException, including for the size and date read
            // below.
            string id = xElem.Attribute(rId).Value;
            string name = xElem.Attribute(rName).Value;
            string type = xElem.Attribute(rType).Value;
            string filename = xElem.Attribute(rFile).Value;

            // A size that does not parse as a long, such as "12.5" or "", leaves fileSize at 0
            // because TryParse writes 0 on failure.
            long fileSize = 0;
            long.TryParse(xElem.Attribute(rSize).Value, out fileSize);

            // An unparsable date gives DateTime.MinValue, and parsing follows the current culture.
            DateTime modified = new DateTime();
            DateTime.TryParse(xElem.Attribute(rModifiedDate).Value, out modified);

            this._Id = id;
            this._Name = name;
            this._Type = type;
            this._FileName = filename;
            this._FileSize = fileSize;
            this._ModifiedDate = modified;
        }
    }
}
