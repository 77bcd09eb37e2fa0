namespace TvpClientApi_NetStandard2
{
    using System.Xml.Linq;

    /// <summary>
    /// One output file of a model, read from the attributes of an XML element.
    /// </summary>
    public class ModelOutputFile
    {
        // Properties
        private string _Name;
        private string _Type;
        private long _FileSize;

        // Accessors
        public string Name { get { return this._Name; } }
        public string Type { get { return this._Type; } }
        public long FileSize { get { return this._FileSize; } }


        /// <summary>
        /// Constructor of model output file for internal use only. Parses an XML element to a ModelOutputFile object.
        /// </summary>
        /// <param name="xElem">XML representation of a ModelOutputFile</param>
        internal ModelOutputFile(XElement xElem)
        {
            XName rName = XName.Get("Name");
            XName rType = XName.Get("Type");
            XName rSize = XName.Get("Size");

            // Name, Type and Size attributes must be present; a Size that will not parse becomes
            // 0.
            string name = xElem.Attribute(rName).Value;
            string type = xElem.Attribute(rType).Value;
            long fileSize = 0;
            long.TryParse(xElem.Attribute(rSize).Value, out fileSize);

            this._Name = name;
            this._Type = type;
            this._FileSize = fileSize;
        }
    }
}
