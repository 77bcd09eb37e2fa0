/*
 * Pairs a material string with a name; both are plain public fields.
 */
namespace Exp.ProductionLayout
{
	public class LayoutComponentMaterial
	{
		public string Material;
		public string Name;
	}
}
