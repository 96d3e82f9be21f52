/*
 * A named rollup chain of items, with a flag for showing it by default; the interface reads the
 * same list.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class RollupRelationship : IRollupRelationship
	{
		public string ChainName { get; set; }
		public bool ShowByDefault { get; set; }
		public List<RollupChainItem> RollupChain { get; set; }

		IReadOnlyList<RollupChainItem> IRollupRelationship.RollupChain => RollupChain;
	}
}
