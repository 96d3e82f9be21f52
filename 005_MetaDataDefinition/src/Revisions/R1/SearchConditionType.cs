namespace MetaDataDefinition.Revisions.R1
{
	public enum SearchConditionType
	{
		CustomSearchCondition,
		Equal,
		Field,
		Filter,
		Fixed,
		FullText,
		FullTextSearch,
		Normal,
		Search,
		Single,
		MatchedText
	}
}
