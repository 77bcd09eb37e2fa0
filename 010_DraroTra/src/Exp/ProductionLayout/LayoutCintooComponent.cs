/*
 * Holds one project ID string, serialized by Layout as its CintooComponent element.
 */
namespace Exp.ProductionLayout
{
	public class LayoutCintooComponent
	{
		public string CintooProjectID;
	}
}
