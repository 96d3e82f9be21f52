/*
 * Full-text index settings: change tracking and stop list as strings, plus fields keyed by string,
 * with the dictionary starting empty rather than null.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FullTextSearchIndexMetaData
	{
		public string ChangeTracking { get; set; }
		public string StopList { get; set; }
		public Dictionary<string, FullTextSearchIndexField> Fields { get; set; } = new Dictionary<string, FullTextSearchIndexField>();
	}
}
