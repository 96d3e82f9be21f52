/*
 * Read-only counter: name, initial value as a string, integer increment and last-change stamp.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ICounterMetaData : IReadOnlyMetaData
	{
		string Name { get; }
		string InitialValue { get; }
		int Increment { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
