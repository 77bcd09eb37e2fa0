namespace Exp.ProductionLayout
{
	/// <summary>
	/// Kind of pose a poseable layout component carries.
	/// </summary>
	public enum PoseableType
	{
	}
}
