/*
 * Layout component that adds the GUID of a base model to the base fields.
 */
using System;

namespace Exp.ProductionLayout
{
	public class LayoutComponentSliceFile : LayoutComponent
	{
		public Guid BaseModelGUID;
	}
}
