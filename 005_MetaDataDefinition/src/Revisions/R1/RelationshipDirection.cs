namespace MetaDataDefinition.Revisions.R1
{
	public enum RelationshipDirection
	{
		Away,
		Backward,
		Bidirectional,
		Foreign,
		Forward,
		From,
		Inbound,
		ManyToOne,
		MasterToDetail,
		Normal,
		OneToMany,
		OtherTable,
		Outbound,
		Primary,
		Regular,
		Reverse,
		Reversed,
		Same,
		SourceToTarget,
		ThisTable,
		To,
		Forwards,
		Backwards,
		// the link-table direction that the queries test (ObjectQuery) under the names that the link writes test (ObjectTransaction)
		SensableToRequested = Normal,
		RequestedToSensable = Reversed
	}
}
