/*
 * Base record for one entry in a layout's Component list. The XmlInclude attributes let
 * XmlSerializer read and write the poseable, point-cloud and slice-file subclasses in that list,
 * with each item tagged by its derived type. Positions and orientation are kept as plain strings,
 * and the nested enums give each component a kind and a change status.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Exp.ProductionLayout
{
	[XmlInclude(typeof(LayoutComponentPoseable))]
	[XmlInclude(typeof(LayoutComponentPointCloud))]
	[XmlInclude(typeof(LayoutComponentSliceFile))]
	public class LayoutComponent
	{
		public enum ComponentStatus
		{
			New,
			Moved,
			Unchanged,
			Exisiting,
			Changed,
			Added,
			Deleted
		}

		public enum ComponentType
		{
			Scenery,
			Movable,
			Locked,
			Rigid
		}
		
		public string Name;

		public int InstanceID;

		public ComponentType Type;

		public string Class;

		public string GlobalPosition;

		public string Position;

		public string Orientation;
		
		public ComponentStatus Status;

		public string Station;

		public Guid GUID;

		public string UniqueOccurrenceID;

		public List<Guid> AdditiveExperiences;

		public List<DisassembledSceneryStruct> DisassembledSceneryParts;
	}
}
