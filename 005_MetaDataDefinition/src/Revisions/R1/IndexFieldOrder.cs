namespace MetaDataDefinition.Revisions.R1
{
	public enum IndexFieldOrder
	{
		Asc,
		Ascending,
		Descending,
		Undef
	}
}
