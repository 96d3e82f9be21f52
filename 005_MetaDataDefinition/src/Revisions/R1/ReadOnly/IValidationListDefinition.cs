/*
 * A list of allowed values drawn from a table: grid columns for the displayed, stored and sort
 * values, a sort string, search conditions as its query, its source, and flags for translation,
 * for selecting a lone value automatically and for skipping the constraint condition.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IValidationListDefinition : IValidationListDefinitionBrief, IReadOnlyMetaData
	{
		string Id { get; }
		string RecId { get; }
		string Name { get; }
		string TableRef { get; }
		string DisplayName { get; }
		string Description { get; }
		IGridColumnMetaData DisplayValue { get; }
		IGridColumnMetaData StoreValue { get; }
		IGridColumnMetaData SortField { get; }
		string Sort { get; }
		IReadOnlyList<ISearchCondition> Query { get; }
		ValidationListSource Source { get; }
		bool Translated { get; }
		bool AutoSelectSingleValue { get; }
		bool SkipConstraintCondition { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		Permissions? Permissions { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
