/*
 * Ties a query to a master object row and the relationship it is reached through.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class QueryDependentInfo
	{
		public string MasterObjectTableRef { get; set; }

		public string MasterObjectId { get; set; }

		public string RelationshipTag { get; set; }

		public string DependentRel2Name { get; set; }
	}
}
