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
		Reverse = Reversed, // a link relationship read from its target's side (UpdateBusinessObjectHelper), as its link rows are written (ObjectTransaction)
		Reversed = 16,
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
