/*
 * Four public string fields tying a dependent record to a master object and relationship.
 */
namespace DataLayer
{
	public class DependentInfo
	{
		public string MasterObjectTableRef;
		public string MasterObjectId;
		public string RelationshipTag;
		public string DependentRel2Name;
	}
}
