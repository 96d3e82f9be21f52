/*
 * One node of a search query: the field and value compared, range bounds, join rule, bracket depth
 * and related-object details. Conditions nest through SubQuery. Both string and typed forms of the
 * comparison can be set, through Condition and ConditionValue on one side and CompareOperator and
 * ExtraParameter on the other.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class SearchCondition : ISearchCondition
	{
		public string ObjectId { get; set; }
		public string ObjectDisplay { get; set; }
		public string TableRef { get; set; }
		public string FieldName { get; set; }
		public string FieldDisplay { get; set; }
		public string FieldAlias { get; set; }
		public string FieldType { get; set; }
		public string FieldValue { get; set; }
		public string FieldValueDisplay { get; set; }
		public string FieldStartValue { get; set; }
		public string FieldEndValue { get; set; }
		public string Condition { get; set; }
		public string JoinRule { get; set; }
		public int BracketLevel { get; set; }
		public bool IsClosingBracket { get; set; }
		public bool IsRelatedObjectQuery { get; set; }
		public bool IsRelatedObjectCondition { get; set; }
		public string RelatedObjectId { get; set; }
		public string RelatedObjectDisplay { get; set; }
		public string RelatedObjectOp { get; set; }
		public int RelatedObjectCount { get; set; }
		public string MasterObjectId { get; set; }
		/// <summary>
		/// An unset ConditionType is Search (0), and Normal, Equal, Field and Fixed are that same
		/// value.
		/// </summary>
		public SearchConditionType ConditionType { get; set; }
		/// <summary>
		/// ISearchCondition.SubQuery returns this same list, and null when it is unset.
		/// </summary>
		public List<SearchCondition> SubQuery { get; set; }
		public List<SearchConditionRelatedObject> RelatedObjects { get; set; }
		public string SearchFieldName { get; set; }
		public Comparator CompareOperator { get; set; }
		public string ConditionValue { get; set; }
		public ConditionParameters ExtraParameter { get; set; }

		IReadOnlyList<ISearchCondition> ISearchCondition.SubQuery => SubQuery;
	}
}
