/*
 * A named chain of rollup items, with a flag for showing it by default.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IRollupRelationship
	{
		string ChainName { get; }
		bool ShowByDefault { get; }
		IReadOnlyList<RollupChainItem> RollupChain { get; }
	}
}
