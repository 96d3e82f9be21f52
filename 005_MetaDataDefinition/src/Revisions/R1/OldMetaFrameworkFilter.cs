/*
 * Nests an empty IRuleOverrideMetaData subtype that adds no members.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public static class OldMetaFrameworkFilter
	{
		public interface IRuleOverrideMetaDataFiltered : IRuleOverrideMetaData
		{
		}
	}
}
