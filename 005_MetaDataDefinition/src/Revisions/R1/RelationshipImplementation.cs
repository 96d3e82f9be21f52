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
		SubGrid,
		UsesForeignKey,
		Within,
		Tag,
		OneToMany,
		Stored,
		Embedded
	}
}
