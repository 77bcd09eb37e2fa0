/*
 * Builds a read-only NonProcListItem from an XML element, using the same permission mapping as the
 * model and project list items plus a file type and an External flag. All values go into locals
 * before the fields are assigned, so a parse failure throws before any field is set.
 */
namespace TvpClientApi_NetStandard2
{
    using System;
    using System.Xml.Linq;

    public class NonProcListItem
    {
        // Properties
        private string _Id;
        private string _Name;
        private long _FileSize;
        private string _Type;
        private DateTime _ModifiedDate;
        private string _Folder;
        private string _FolderId;
        private ExternalServer.PermissionLevel _Permission;
        private bool _External;

        // Accessors
        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public long FileSize { get { return _FileSize; } }
        public string Type { get { return _Type; } }
        public DateTime ModifiedDate { get { return _ModifiedDate; } }
        public string Folder { get { return this._Folder; } }
        public string FolderId { get { return this._FolderId; } }
        public ExternalServer.PermissionLevel Permission { get { return this._Permission; } }
        public bool External { get { return this._External; } }




        /// <summary>
        /// Constructor of nonproc list item for internal use only. Parses an XML non proc list item to this object.
        /// </summary>
        /// <param name="xElem">XML representation of a NonProcListItem</param>
        internal NonProcListItem(XElement xElem)
        {
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            // FileSize and ModifiedDate use Parse, so a missing or malformed value throws; the
            // date parse follows the current culture.
            long filesize = long.Parse(xElem.Element("FileSize").Value);
            string type = xElem.Element("Type").Value;
            DateTime modifiedDate = DateTime.Parse(xElem.Element("ModifiedDate").Value);
            string folder = xElem.Element("Folder").Value;
            string folderId = xElem.Element("FolderId").Value;

            ExternalServer.PermissionLevel permissionLevel = ExternalServer.PermissionLevel.None;
            string permission = xElem.Element("Permission").Value;

            // Case-insensitive mapping: "Read" gives Read, "ReadWrite" or any text starting with
            // it, such as "ReadWriteProcessing", gives ReadWrite, and anything else, including an
            // empty string, stays None.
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


            // External is optional: the null-conditional access passes null to TryParse when the
            // element is missing, and TryParse then leaves false, as it does for any text other
            // than true or false in any letter case; "1" or "yes" also read as false.
            bool external = false;
            bool.TryParse(xElem.Element("External")?.Value, out external);

            // Save
            this._Id = id;
            this._Name = name;
            this._FileSize = filesize;
            this._Type = type;
            this._ModifiedDate = modifiedDate;
            this._Folder = folder;
            this._FolderId = folderId;
            this._Permission = permissionLevel;
            this._External = external;
        }
    }
}
