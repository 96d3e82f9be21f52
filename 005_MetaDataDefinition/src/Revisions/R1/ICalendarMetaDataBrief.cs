using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ICalendarMetaDataBrief : IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string CalendarName { get; }
		string DisplayName { get; }
		string TableRef { get; }
	}
}
