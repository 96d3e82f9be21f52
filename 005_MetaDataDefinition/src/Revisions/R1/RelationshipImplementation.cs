namespace MetaDataDefinition.Revisions.R1
{
	public enum RelationshipImplementation
	{
		BuiltIn,
		Field,
		ForeignKey,
		Foreignkey,
		Implicit,
		InheritanceMapping,
		JoinCondition,
		LinkTable,
		ManyToMany,
		ManyToManyVirtual,
		None,
		RelatedTable,
		SubGrid = ForeignKey, // the audit history's relationship (AuditHistoryMetadata), keyed by its foreign key like ForeignKey
		UsesForeignKey = 13,
		Within,
		Tag,
		OneToMany = LinkTable, // a FusionLink relationship as the OData navigation reads it (UpdateBusinessObjectHelper)
		Stored = 17,
		Embedded
	}
}
