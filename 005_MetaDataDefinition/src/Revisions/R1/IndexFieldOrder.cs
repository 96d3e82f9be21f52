namespace MetaDataDefinition.Revisions.R1
{
	public enum IndexFieldOrder
	{
		Ascending = 1,
		Descending,
		Undef,
		Asc = Ascending // the audit table's index (AuditHistoryTableMetadata) in the name the index writer (DBMaintainOperations) reads
	}
}
