/*
 * Holds one file processing configuration entry read from an XML element, exposing its four child
 * values as read-only strings set once by the internal constructor.
 */
using System.Xml.Linq;

namespace TvpClientApi_NetStandard2
{
    public class FileProcessingConfigListItem
    {
        // Properties
        private string _Id;
        private string _Name;
        private string _Description;
        private string _OptionsString;


        // Accessors
        public string Id { get { return _Id; } }
        public string Name { get { return _Name; } }
        public string Description { get { return _Description; } }

        public string OptionsString { get { return _OptionsString; } }

        /// <summary>
        /// Constructor of file processing config list item for internal use only. 
        /// </summary>
        /// <param name="xElem">XML representation of a FileProcessingConfigListItem</param>
        internal FileProcessingConfigListItem(XElement xElem)
        {
            // Each child element must be present: a missing one makes Element return null and the
            // Value access throw NullReferenceException, while an empty element yields an empty
            // string.
            string id = xElem.Element("Id").Value;
            string name = xElem.Element("Name").Value;
            string description = xElem.Element("Description").Value;
            string optionsString = xElem.Element("OptionsString").Value;

            // Save
            _Id = id;
            _Name = name;
            _Description = description;
            _OptionsString = optionsString;
        }
    }
}
