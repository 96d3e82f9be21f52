/*
 * Editable definition of a grid over a table: columns, default sorting and grouping, filter
 * fields, joins, a condition expression, page sizes per display context, and ownership, permission
 * and revision data. The class serves as the writable record and, through explicit members, as the
 * read-only IGridMetaData; Id is an alias of Name, so setting either changes both.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	/// <summary>
	/// The attribute's second argument names Name, the property Id forwards to.
	/// </summary>
	[MetaDataType("Frs_def_grids", "Name")]
	public class GridMetaData : IMetaData, IGridMetaData, IPermission, IWorkspaceMetaData
	{
		public string Id
		{
			get { return Name; }
			set { Name = value; }
		}
		public string Name { get; set; }
		public string TableRef { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string TemplateName { get; set; }
		/// <summary>
		/// Only Columns starts as an empty list; DefaultSortFields, FilterFields and Joins start
		/// null, and their read-only views below then return null as well.
		/// </summary>
		public List<GridColumnMetaData> Columns { get; set; } = new List<GridColumnMetaData>();
		public string DefaultSortField { get; set; }
		public string DefaultSortDir { get; set; }
		public List<SortField> DefaultSortFields { get; set; }
		public string DefaultGroupByName { get; set; }
		public List<GridFilterField> FilterFields { get; set; }
		public List<JoinMetaData> Joins { get; set; }
		public string RowFormattingExpr { get; set; }
		public ExpressionMetaData Condition { get; set; }
		public GridPageSizeSettings DefaultPageSize { get; set; }
		public int MaxRows { get; set; }
		public bool Editable { get; set; }
		public bool System { get; set; }
		public bool IsOutOfTheBox { get; set; }
		public bool IsCommonlyUsed { get; set; }
		public bool IsBradalinOwned { get; set; }
		public bool IsFrsOwned { get; set; }
		public string Perspective { get; set; }
		public Permissions? Permissions { get; set; }
		public int Revision { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// Each read-only view hands out the list itself, not a copy, so changes through the class
		/// show through the interface.
		/// </summary>
		IReadOnlyList<IGridColumnMetaData> IGridMetaData.Columns => Columns;
		IReadOnlyList<ISortField> IGridMetaData.DefaultSortFields => DefaultSortFields;
		IReadOnlyList<IGridFilterField> IGridMetaData.FilterFields => FilterFields;
		IReadOnlyList<JoinMetaData> IGridMetaData.Joins => Joins;
		IExpressionMetaData IGridMetaData.Condition => Condition;

		/// <summary>
		/// Shallow copy: the clone shares every list, the Condition expression and the
		/// DefaultPageSize object with the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
