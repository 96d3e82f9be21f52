/*
 * A named chain of relationship steps, with a flag saying whether it shows by default.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.ClientObjectQuery
{
	public class QueryRollupRelationship
	{
		public string ChainName { get; set; }

		public bool ShowByDefault { get; set; }

		public List<QueryRollupChainItem> RollupChain { get; set; } = new List<QueryRollupChainItem>();
	}
}
