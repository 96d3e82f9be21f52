/*
 * One step of a rollup chain: the relationship and the target object.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class QueryRollupChainItem
	{
		public string Rel2Name { get; set; }

		public string RelationshipTag { get; set; }

		public string ToObjectRef { get; set; }
	}
}
