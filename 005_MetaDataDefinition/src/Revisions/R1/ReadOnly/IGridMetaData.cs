/*
 * Read-only view of a grid definition: the table it lists, its columns, default sorting and
 * grouping, filter fields, joins, row formatting, a row condition, paging and a row limit. It also
 * carries ownership, system and editability flags, a revision number and last-change details.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IGridMetaData : IGridMetaDataBrief, IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		string DisplayName { get; }
		string Description { get; }
		string TemplateName { get; }
		IReadOnlyList<IGridColumnMetaData> Columns { get; }
		string DefaultSortField { get; }
		string DefaultSortDir { get; }
		IReadOnlyList<ISortField> DefaultSortFields { get; }
		string DefaultGroupByName { get; }
		IReadOnlyList<IGridFilterField> FilterFields { get; }
		IReadOnlyList<JoinMetaData> Joins { get; }
		string RowFormattingExpr { get; }
		IExpressionMetaData Condition { get; }
		GridPageSizeSettings DefaultPageSize { get; }
		int MaxRows { get; }
		bool Editable { get; }
		bool System { get; }
		bool IsOutOfTheBox { get; }
		bool IsCommonlyUsed { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		string Perspective { get; }
		/// <summary>
		/// This is nullable, so a grid may carry no permissions value at all.
		/// </summary>
		Permissions? Permissions { get; }
		int Revision { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
