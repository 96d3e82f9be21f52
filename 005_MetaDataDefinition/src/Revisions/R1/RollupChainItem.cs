/*
 * One hop of a rollup chain: its relationship tag, Rel2Name, target object ref and table ref.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class RollupChainItem
	{
		public string RelationshipTag { get; set; }
		public string Rel2Name { get; set; }
		public string ToObjectRef { get; set; }
		public string TableRef { get; set; }
	}
}
