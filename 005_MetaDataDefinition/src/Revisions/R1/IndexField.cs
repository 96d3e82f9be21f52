/*
 * One index column: field reference, sort order, included flag, key ordinal and rank.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class IndexField : IIndexField
	{
		public string FieldRef { get; set; }
		public IndexFieldOrder Order { get; set; }
		public bool Included { get; set; }
		public int KeyOrdinal { get; set; }
		public int Rank { get; set; }
	}
}
