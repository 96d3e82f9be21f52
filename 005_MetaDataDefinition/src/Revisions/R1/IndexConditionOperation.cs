namespace MetaDataDefinition.Revisions.R1
{
	public enum IndexConditionOperation
	{
		Equal,
		In,
		IsNotNull,
		IsNull,
		NotEqual,
		StringCompareEquals,
		NotNull,
		EqualValue
	}
}
