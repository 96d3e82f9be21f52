/*
 * Maps one target field to the source value expression that fills it.
 */
using System;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class FieldMapDef
	{
		public string TargetField { get; set; }

		public SourceValueDef SourceValueDef { get; set; }
	}
}
