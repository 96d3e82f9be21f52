/*
 * One condition of a search query: object, field, value and range strings, a join rule, bracket
 * level and closing flag, related-object settings with a count, and a condition type.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ISearchCondition
	{
		string ObjectId { get; }
		string ObjectDisplay { get; }
		string TableRef { get; }
		string FieldName { get; }
		string FieldDisplay { get; }
		string FieldAlias { get; }
		string FieldType { get; }
		string FieldValue { get; }
		string FieldValueDisplay { get; }
		string FieldStartValue { get; }
		string FieldEndValue { get; }
		string Condition { get; }
		string JoinRule { get; }
		int BracketLevel { get; }
		bool IsClosingBracket { get; }
		bool IsRelatedObjectQuery { get; }
		bool IsRelatedObjectCondition { get; }
		string RelatedObjectId { get; }
		string RelatedObjectDisplay { get; }
		string RelatedObjectOp { get; }
		int RelatedObjectCount { get; }
		string MasterObjectId { get; }
		SearchConditionType ConditionType { get; }
		/// <summary>
		/// SubQuery holds conditions of this same interface, so a query can nest conditions to any
		/// depth.
		/// </summary>
		IReadOnlyList<ISearchCondition> SubQuery { get; }
	}
}
