/*
 * The short form of a table definition: its references and names, system, commonly-used and
 * ownership flags, change-control and validation-only flags, and last-change details;
 * ITableMetaData extends it.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ITableMetaDataBrief : IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string TableRef { get; }
		string TableName { get; }
		string DesignerName { get; }
		string DisplayName { get; }
		string Description { get; }
		bool System { get; }
		bool CommonlyUsed { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		bool IsInChangeControl { get; }
		bool PureValidationObject { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
