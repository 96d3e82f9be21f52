/*
 * A mutable pair that locates a relationship by its table and its tag.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public class RelationshipRef
	{
		public string TableRef { get; set; }
		public string RelationshipTag { get; set; }
	}
}
