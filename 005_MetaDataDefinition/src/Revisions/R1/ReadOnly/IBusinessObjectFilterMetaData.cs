/*
 * Full filter definition that adds filter elements and ownership and change-control flags to the
 * brief form. Its Name and TableRef hide the brief's, and one public property of each name
 * satisfies both.
 */
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IBusinessObjectFilterMetaData : IBusinessObjectFilterMetaDataBrief, IReadOnlyMetaData
	{
		string Name { get; }
		string TableRef { get; }
		IReadOnlyList<IFilterElement> FilterElements { get; }
		bool IsBradalinOwned { get; }
		bool IsInChangeControl { get; }
	}
}
