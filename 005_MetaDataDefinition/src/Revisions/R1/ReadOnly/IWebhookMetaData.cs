/*
 * A webhook definition: its name, description and endpoint extension, the quick action it names
 * plus a separate QuickAction_Valid string, a disabled flag and change details.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IWebhookMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string EndpointExtension { get; }
		string QuickAction { get; }
		string QuickAction_Valid { get; }
		bool IsDisabled { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
