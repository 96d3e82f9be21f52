namespace MetaDataDefinition
{
	public enum QueryJoinKind
	{
		InnerJoin, // default(QueryJoinKind), as the query builder's switch knows no other default: only rows that have the joined table
		Inner = InnerJoin,
		Default, // QueryJoinKind.Default: a join whose kind the caller leaves open
		CrossJoin,
		Cross = CrossJoin,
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
