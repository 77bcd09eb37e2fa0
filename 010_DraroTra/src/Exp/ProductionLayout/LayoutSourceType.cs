namespace Exp.ProductionLayout
{
	/// <summary>
	/// Where a layout came from, as Layout reads it off its source token.
	/// </summary>
	public enum LayoutSourceType
	{
		UnknownSource,
		XRClientSave,
		ExtractTopLevelUtility
	}
}
