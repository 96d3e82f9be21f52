namespace MetaDataDefinition
{
	public enum QueryJoinKind
	{
		CrossJoin,
		Cross = CrossJoin,
		Default,
		InnerJoin,
		Inner = InnerJoin,
		InnerMergeJoin,
		InnerOuter,
		LeftOuterJoin,
		Left = LeftOuterJoin,
		LeftJoin = LeftOuterJoin,
		LeftOuter = LeftOuterJoin,
		OpeningOuter,
		Outer,
		RightOuterJoin,
		Right = RightOuterJoin,
		RightOuter = RightOuterJoin
	}
}
