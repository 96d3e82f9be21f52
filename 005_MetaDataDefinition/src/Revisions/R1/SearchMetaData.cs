/*
 * A saved search: its conditions, sort fields, role scopes, a hidden expression and optional
 * permissions. Id is a plain stored property and is itself the key named in the attribute, unlike
 * the records whose Id forwards to another key. Clone is shallow and shares the lists and the
 * expression with its source.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_searches", "Id")]
	public class SearchMetaData : IMetaData, ISearchMetaData, IPermission
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string ObjectId { get; set; }
		public List<SearchCondition> SearchConditions { get; set; }
		public List<SearchSortField> SearchSortFields { get; set; }
		public List<string> RoleScopes { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
		/// <summary>
		/// Nullable: null means no permissions are set, which is distinct from every Permissions
		/// value.
		/// </summary>
		public Permissions? Permissions { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public string CreatedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IReadOnlyList<ISearchSortField> ISearchMetaData.SearchSortFields => SearchSortFields;
		IReadOnlyList<string> ISearchMetaData.RoleScopes => RoleScopes;
		IExpressionMetaData ISearchMetaData.HiddenExpression => HiddenExpression;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
