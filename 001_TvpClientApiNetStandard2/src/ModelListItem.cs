/*
 * Builds a read-only model entry from an XML element: scalar values come from child elements, the
 * permission text is mapped onto ExternalServer.PermissionLevel, and three optional child lists
 * become arrays of ModelExperienceFile and ModelOutputFile objects and a name/value dictionary.
 * Every value is parsed into locals first and the fields are assigned only at the end, so any
 * parse failure throws before a field is set.
 */
namespace TvpClientApi_NetStandard2
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    public class ModelListItem
    {
        // Properties
        private string _Id;
        private string _Name;
        private long _FileSize;
        private DateTime _ModifiedDate;
        private string _Folder;
        private string _FolderId;
        private ExternalServer.PermissionLevel _Permission;
        private ModelExperienceFile[] _Experiences;
        private ModelOutputFile[] _Outputs;
        private Dictionary<string, string> _Properties;

        // Accessors
        public string Id { get { return this._Id; } }
        public string Name { get { return this._Name; } }
        public long FileSize { get { return this._FileSize; } }
        public DateTime ModifiedDate { get { return this._ModifiedDate; } }
        public string Folder { get { return this._Folder; } }
        public string FolderId { get { return this._FolderId; } }
        public ExternalServer.PermissionLevel Permission { get { return this._Permission; } }
        public ModelExperienceFile[] Experiences { get { return this._Experiences; } }
        public ModelOutputFile[] Outputs { get { return this._Outputs; } }
        public Dictionary<string, string> Properties { get { return this._Properties; } }


        /// <summary>
        /// Constructor of model list item for internal use only. Parses an XML model list item to this object.
        /// </summary>
        /// <param name="xElem">XML representation of a ModelListItem</param>
        internal ModelListItem(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            // FileSize and ModifiedDate use Parse, so a missing or malformed value throws instead
            // of falling back to a default; the date is read with the current culture.
            long filesize = long.Parse(xElem.Element("FileSize").Value);
            DateTime modifiedDate = DateTime.Parse(xElem.Element("ModifiedDate").Value);
            string folder = xElem.Element("Folder").Value;
            string folderId = xElem.Element("FolderId").Value;

            // Text matching none of the checks below, such as "None" or "Write", keeps the None
            // level.
            ExternalServer.PermissionLevel permissionLevel = ExternalServer.PermissionLevel.None;
            string permission = xElem.Element("Permission").Value;

            // Matching ignores case: "read" gives Read, "READWRITE" gives ReadWrite, and longer
            // text beginning with ReadWrite, e.g. "ReadWriteProcessing", also gives ReadWrite;
            // "ReadOnly" is not an exact match for Read and stays None.
            if (string.Compare(permission, "Read", true) == 0)
            {
                permissionLevel = ExternalServer.PermissionLevel.Read;
            }
            else if (string.Compare(permission, "ReadWrite", true) == 0)
            {
                permissionLevel = ExternalServer.PermissionLevel.ReadWrite;
            }
            else if (permission.StartsWith("ReadWrite", StringComparison.InvariantCultureIgnoreCase)) // Processing
            {
                permissionLevel = ExternalServer.PermissionLevel.ReadWrite;
            }

            // Experiences
            List<ModelExperienceFile> experiences = new List<ModelExperienceFile>();
            // A missing or childless ArrayOfExperience leaves the list empty, so Experiences is an
            // empty array, never null; each child is parsed by the ModelExperienceFile
            // constructor, which throws if an attribute is missing.
            XElement arrayOfXElem = xElem.Element("ArrayOfExperience");

            if (arrayOfXElem != null && arrayOfXElem.HasElements)
            {
                foreach (XElement xe in arrayOfXElem.Elements())
                {
                    ModelExperienceFile experienceItem = new ModelExperienceFile(xe);
                    if (experienceItem != null)
                    {
                        experiences.Add(experienceItem);
                    }
                }
            }

            // Outputs
            List<ModelOutputFile> outputs = new List<ModelOutputFile>();
            // Outputs follow the same rule: an absent or childless ArrayOfOutput gives an empty
            // array.
            arrayOfXElem = xElem.Element("ArrayOfOutput");
            if (arrayOfXElem != null && arrayOfXElem.HasElements)
            {
                foreach (XElement xe in arrayOfXElem.Elements())
                {
                    ModelOutputFile outputItem = new ModelOutputFile(xe);
                    if (outputItem != null)
                    {
                        outputs.Add(outputItem);
                    }
                }
            }

            // Properties
            Dictionary<string, string> properties = new Dictionary<string, string>();
            // Recommendation entries become the Properties dictionary, keyed by each child's Name
            // attribute with its Value attribute as the value.
            arrayOfXElem = xElem.Element("ArrayOfRendererRecommendation");
            if (arrayOfXElem != null && arrayOfXElem.HasElements)
            {
                foreach (XElement xe in arrayOfXElem.Elements())
                {
                    XName rName = XName.Get("Name");
                    XName rValue = XName.Get("Value");

                    string pName = xe.Attribute(rName).Value;
                    string pValue = xe.Attribute(rValue).Value;

                    // Dictionary.Add throws ArgumentException if two entries share a Name, so
                    // duplicate names stop the whole item from being built.
                    properties.Add(pName, pValue);
                }
            }

            // Save
            this._Id = id;
            this._Name = name;
            this._FileSize = filesize;
            this._ModifiedDate = modifiedDate;
            this._Folder = folder;
            this._FolderId = folderId;
            this._Permission = permissionLevel;
            this._Experiences = experiences.ToArray();
            this._Outputs = outputs.ToArray();
            this._Properties = properties;
        }
    }
}
