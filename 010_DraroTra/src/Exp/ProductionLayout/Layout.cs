/*
 * Defines the root of an XML layout document, read and written by XmlSerializer under the element
 * name "layout". Besides name, description, image, teleport data and the component lists, it
 * records where the layout came from as a lowercase source string. GetLayoutSourceType maps that
 * string to a LayoutSourceType, ignoring case and falling back to UnknownSource for empty or
 * unmatched text. SetLayoutSourceType writes the matching string back.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Exp.ProductionLayout
{
    [XmlRoot("layout")]
	public class Layout
	{
        private const string UNKNOWN_SOURCE = "unknown_source";
        private const string XR_CLIENT_SAVE = "xr_client_save";
        private const string EXTRACT_TOP_LEVEL_UTILITY = "extract_top_level_utility";

		public string name;
		public string description;
		public string image;
		public LayoutTeleport teleport;
		public List<DisassembledSceneryStruct> BaseDisassembledParts;

		[XmlElement("Component")]
		public LayoutComponent[] Components;

		[XmlElement("CintooComponent")]
		public LayoutCintooComponent CintooComponent;

        /// <summary>
        /// XmlIgnore keeps this read-only mapping out of the XML, so only the source string below
        /// is stored.
        /// </summary>
        [XmlIgnore]
		public LayoutSourceType GetLayoutSourceType
		{
			get
			{
				if (string.IsNullOrEmpty(this.source))
				{
					return LayoutSourceType.UnknownSource;
				}
				// Lower-casing lets a stored value such as "XR_Client_Save" still match the
				// lowercase constants.
				switch (this.source.ToLower())
				{
					case Layout.XR_CLIENT_SAVE:
						return LayoutSourceType.XRClientSave;

					case Layout.EXTRACT_TOP_LEVEL_UTILITY:
						return LayoutSourceType.ExtractTopLevelUtility;
					default:
						return LayoutSourceType.UnknownSource;
				}
			}
		}

		public void SetLayoutSourceType(LayoutSourceType sourceType)
		{
			switch (sourceType)
			{
				case LayoutSourceType.UnknownSource:
					this.source = Layout.UNKNOWN_SOURCE;
					break;
				case LayoutSourceType.XRClientSave:
					this.source = Layout.XR_CLIENT_SAVE;
					break;
				case LayoutSourceType.ExtractTopLevelUtility:
					this.source = Layout.EXTRACT_TOP_LEVEL_UTILITY;
					break;
				default:
					this.source = Layout.UNKNOWN_SOURCE;
					break;
			}
		}

		[XmlElement("source")]
		public string source = string.Empty;
	}
}
