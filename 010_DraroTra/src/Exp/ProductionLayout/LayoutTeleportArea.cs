/*
 * One teleport area, given by two corner strings written as XML attributes.
 */
using System.Xml.Serialization;

namespace Exp.ProductionLayout
{
	public class LayoutTeleportArea
	{
		[XmlAttribute]
		public string cornerA;
		[XmlAttribute]
		public string cornerB;
	}
}
