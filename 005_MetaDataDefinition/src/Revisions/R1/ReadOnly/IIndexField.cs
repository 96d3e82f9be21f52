/*
 * One field of an index, with its sort order, an inclusion flag, a key position and a rank.
 */
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IIndexField
	{
		string FieldRef { get; }
		IndexFieldOrder Order { get; }
		bool Included { get; }
		int KeyOrdinal { get; }
		int Rank { get; }
	}
}
