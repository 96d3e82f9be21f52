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
		NotNull = IsNotNull, // the designer's names (BoMetadataController) of what the index writer (DBMaintainOperations) reads
		EqualValue = Equal
	}
}
