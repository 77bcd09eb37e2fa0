namespace Exp.ProductionLayout
{
	/// <summary>
	/// One disassembled scenery part of a layout or component, kept as the XML holds it.
	/// </summary>
	public class DisassembledSceneryStruct
	{
	}
}
