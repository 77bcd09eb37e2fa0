/*
 * One teleport point whose position string is written as an XML attribute.
 */
using System.Xml.Serialization;

namespace Exp.ProductionLayout
{
	public class LayoutTeleportPoint
	{
		[XmlAttribute]
		public string Position;
	}
}
