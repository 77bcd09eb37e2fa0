/*
 * Groups teleport areas and points; each array item is written as its own repeated area or point
 * element.
 */
using System.Xml.Serialization;

namespace Exp.ProductionLayout
{
	public class LayoutTeleport
	{
		[XmlElement("area")]
		public LayoutTeleportArea[] area;
		[XmlElement("point")]
		public LayoutTeleportPoint[] point;
	}
}
