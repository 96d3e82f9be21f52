/*
 * Collects the column names of workflow metadata records as constants, so callers use one shared
 * spelling for each field.
 */
namespace DataLayer
{
	public static class WorkFlowMetaData
	{
		public const string RECID = "RecId";

		public const string OBJECTTYPE = "ObjectType";

		public const string OBJECTNAME = "ObjectName";

		public const string DISPLAYNAME = "DisplayName";

		public const string DESCRIPTION = "Description";

		public const string CATEGORY = "Category";

		/// <summary>
		/// Unlike the constant's name, the value ends in "_RecID".
		/// </summary>
		public const string CATEGORYLINK = "CategoryLink_RecID";

		public const string FRSOBJECTTYPEID = "FRSObjectTypeID";

		public const string ISINTERNAL = "IsInternal";

		public const string CREATEDBY = "CreatedBy";

		public const string CREATEDDATETIME = "CreatedDateTime";

		public const string LASTMODBY = "LastModBy";

		public const string LASTMODDATETIME = "LastModDateTime";
	}
}
