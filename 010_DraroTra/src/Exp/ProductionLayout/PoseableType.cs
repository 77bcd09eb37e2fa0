namespace Exp.ProductionLayout
{
	/// <summary>
	/// Kind of pose a poseable layout component carries.
	/// </summary>
	public enum PoseableType
	{
		// The kinds are named nowhere in the code; XmlSerializer cannot read the layout while the enum is empty.
		None
	}
}
