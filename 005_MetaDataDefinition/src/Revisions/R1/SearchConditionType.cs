namespace MetaDataDefinition.Revisions.R1
{
	public enum SearchConditionType
	{
		Search,
		Filter = 4,
		FullText = 6,
		FullTextSearch,
		MatchedText = 10,
		// one thing under its callers' names: a field rule (the default), or full-text words
		Normal = Search,
		Equal = Search,
		Field = Search,
		Fixed = Search,
		Single = FullText,
		CustomSearchCondition = FullText
	}
}
