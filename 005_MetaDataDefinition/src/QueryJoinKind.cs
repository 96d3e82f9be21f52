namespace MetaDataDefinition
{
	public enum QueryJoinKind
	{
		Cross,
		CrossJoin,
		Default,
		Inner,
		InnerJoin,
		InnerMergeJoin,
		InnerOuter,
		Left,
		LeftJoin,
		LeftOuter,
		LeftOuterJoin,
		OpeningOuter,
		Outer,
		Right,
		RightOuter,
		RightOuterJoin
	}
}
