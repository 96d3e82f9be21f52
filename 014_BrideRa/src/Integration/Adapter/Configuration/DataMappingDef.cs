/*
 * A source-to-target mapping: the source tables to read, where an empty list means every table in
 * GetAssetXML, plus the field maps.
 */
using System;
using System.Collections.Generic;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class DataMappingDef
	{
		public List<string> SourceObjects { get; set; } = new List<string>();

		public List<FieldMapDef> FieldMapDefs { get; set; } = new List<FieldMapDef>();
	}
}
