/*
 * Builds a read-only project entry from an XML element holding an id, name, description, model
 * count and permission text. All values go into locals and the fields are assigned only once
 * parsing has succeeded.
 */
namespace TvpClientApi_NetStandard2
{
    using System.Xml.Linq;

    public class ProjectListItem
    {
        // Properties
        private string _Id;
        private string _Name;
        private string _Description;
        private long _ModelCount;
        private ExternalServer.PermissionLevel _Permission;

        // Accessors
        public string Id { get { return this._Id; } }
        public string Name { get { return this._Name; } }
        public string Description { get { return this._Description; } }
        public long ModelCount { get { return this._ModelCount; } }
        public ExternalServer.PermissionLevel Permission { get { return this._Permission; } }


        /// <summary>
        /// Constructor of project list item for internal use only. Parses an XML project list item to this object.
        /// </summary>
        /// <param name="xElem">XML representation of a ProjectListItem</param>
        internal ProjectListItem(XElement xElem)
        {
            // Every child element read here must exist; a missing one throws
            // NullReferenceException on Value.
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            string description = xElem.Element("Description").Value;
            // ModelCount must be a whole number: "3" gives 3, "3.0" or an empty element throws
            // FormatException, and a value outside long range throws OverflowException.
            long modelCount = long.Parse(xElem.Element("ModelCount").Value);

            ExternalServer.PermissionLevel permissionLevel = ExternalServer.PermissionLevel.None;
            string permission = xElem.Element("Permission").Value;

            // Comparisons ignore case: "read" gives Read, "ReadWrite" and longer values such as
            // "ReadWriteProcessing" give ReadWrite, and any other text keeps None.
            if (string.Compare(permission, "Read", true) == 0)
            {
                permissionLevel = ExternalServer.PermissionLevel.Read;
            }
            else if (string.Compare(permission, "ReadWrite", true) == 0)
            {
                permissionLevel = ExternalServer.PermissionLevel.ReadWrite;
            }
            else if (permission.StartsWith("ReadWrite", System.StringComparison.InvariantCultureIgnoreCase))
            {
                permissionLevel = ExternalServer.PermissionLevel.ReadWrite;
            }

            // Save
            this._Id = id;
            this._Name = name;
            this._Description = description;
            this._ModelCount = modelCount;
            this._Permission = permissionLevel;
        }
    }
}
