/*
 * The short form of a validation list: its ids, table, names and last-modified time;
 * IValidationListDefinition extends it.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IValidationListDefinitionBrief : IReadOnlyMetaDataBrief
	{
		string Id { get; }
		string RecId { get; }
		string TableRef { get; }
		string Name { get; }
		string DisplayName { get; }
		DateTime LastModified { get; }
	}
}
