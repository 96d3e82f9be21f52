namespace MetaDataDefinition
{
	public enum QueryJoinKind
	{
		Default, // default(QueryJoinKind): a join whose kind the caller leaves open
		CrossJoin,
		Cross = CrossJoin,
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
