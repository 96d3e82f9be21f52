/*
 * An override of a table's field rules, found by table and override key: default values, read-only
 * and required expressions per key, flags that disable or make strict those expressions, lists of
 * keys whose rules are overridden completely, and regex validation rules. Clone returns object.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IRuleOverrideMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string TableRef { get; }
		string OverrideKey { get; }
		int Revision { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		IReadOnlyList<IFieldOverrideRule> DefaultValues { get; }
		IReadOnlyDictionary<string, IExpressionMetaData> ReadOnly { get; }
		IReadOnlyDictionary<string, IExpressionMetaData> Required { get; }
		IReadOnlyDictionary<string, bool> ReadOnlyDisabled { get; }
		IReadOnlyDictionary<string, bool> RequiredDisabled { get; }
		IReadOnlyDictionary<string, bool> ReadOnlyStrict { get; }
		IReadOnlyList<string> ReadOnlyCompleteOverride { get; }
		IReadOnlyList<string> RequiredCompleteOverride { get; }
		IReadOnlyDictionary<string, IRegExValidationRule> RegExValidationRules { get; }
		object Clone();
	}
}
