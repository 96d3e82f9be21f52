/*
 * Read-only set of field rules for one table: auto-fill rules under two levels of string keys,
 * before-save and default values, read-only and required expressions per key, flags that disable
 * or make strict those expressions, regex validation rules, a final-state rule and validations run
 * on save. Clone returns object, so callers cast the result.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IRuleMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string TableRef { get; }
		int Revision { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, IAutoFillRule>> AutoFill { get; }
		IReadOnlyList<IFieldRule> BeforeSaveValues { get; }
		IReadOnlyList<IFieldRule> DefaultValues { get; }
		IReadOnlyDictionary<string, IExpressionMetaData> ReadOnlyExpressions { get; }
		IReadOnlyDictionary<string, IExpressionMetaData> RequiredExpressions { get; }
		IReadOnlyDictionary<string, IRegExValidationRule> RegExValidationRules { get; }
		IReadOnlyDictionary<string, bool> ReadOnlyDisabled { get; }
		IReadOnlyDictionary<string, bool> RequiredDisabled { get; }
		IReadOnlyDictionary<string, bool> ReadOnlyStrict { get; }
		FinalStateRule FinalStateRule { get; }
		IReadOnlyList<IValidationOnSaveRule> ValidationOnSave { get; }
		object Clone();
	}
}
