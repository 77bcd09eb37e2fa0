/*
 * Layout component that adds a PoseableType and a pose kept as a string.
 */
namespace Exp.ProductionLayout
{
	public class LayoutComponentPoseable : LayoutComponent
	{
		public PoseableType PoseableType;

		public string Pose;
	}
}
