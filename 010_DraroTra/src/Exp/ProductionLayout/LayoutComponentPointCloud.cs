/*
 * Layout component that adds one unsigned count, ReadOneInEveryX, to the base fields.
 */
namespace Exp.ProductionLayout
{
	public class LayoutComponentPointCloud : LayoutComponent
	{
		public uint ReadOneInEveryX;
	}
}
