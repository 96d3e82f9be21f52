/*
 * Read-only short view of a calendar: its name, display name and table reference, plus every
 * member of IReadOnlyMetaData.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataInterface]
	public interface ICalendarMetaDataBrief : IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string CalendarName { get; }
		string DisplayName { get; }
		string TableRef { get; }
	}
}
