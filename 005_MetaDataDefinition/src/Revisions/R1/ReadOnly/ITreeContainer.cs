/*
 * A tree container that lists the fields to fetch as field mappings.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ITreeContainer
	{
		IReadOnlyList<TreeFetchFieldMapping> FetchFields { get; }
	}
}
