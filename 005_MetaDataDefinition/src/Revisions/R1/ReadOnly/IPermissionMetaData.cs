/*
 * Permission settings for one table: a non-nullable Permissions value for the table itself and one
 * for each kind of item that belongs to a table, such as forms, lists, layouts, rules, workflows,
 * fields and relationships.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IPermissionMetaData : IReadOnlyMetaData
	{
		string TableRef { get; }
		Permissions Permissions { get; }
		Permissions Forms { get; }
		Permissions Lists { get; }
		Permissions Layouts { get; }
		Permissions TriggeredActions { get; }
		Permissions ValidationLists { get; }
		Permissions QuickActions { get; }
		Permissions Searches { get; }
		Permissions Workflows { get; }
		Permissions Rules { get; }
		Permissions DashboardParts { get; }
		Permissions Fields { get; }
		Permissions Relationships { get; }
	}
}
