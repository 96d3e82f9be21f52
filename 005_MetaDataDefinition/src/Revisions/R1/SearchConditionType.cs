namespace MetaDataDefinition.Revisions.R1
{
	public enum SearchConditionType
	{
		Search,
		CustomSearchCondition,
		Equal,
		Field,
		Filter,
		Fixed,
		FullText,
		FullTextSearch,
		Normal,
		Single,
		MatchedText
	}
}
