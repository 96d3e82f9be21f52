/*
 * Brief form of a form definition: name, table and last change time.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IFormMetaDataBreif : IReadOnlyMetaDataBrief
	{
		string Name { get; }
		string TableRef { get; }
		DateTime LastModified { get; }
	}
}
