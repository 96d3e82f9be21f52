/*
 * Read-only calendar over a table: main, start-date and end-date field refs, title, header and
 * body text, the expressions they use, and the fields offered for filtering.
 */
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ICalendarMetaData : ICalendarMetaDataBrief, IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string CalendarName { get; }
		string DisplayName { get; }
		string Description { get; }
		string TableRef { get; }
		string MainFieldRef { get; }
		string StartDateFieldRef { get; }
		string EndDateFieldRef { get; }
		string TitleText { get; }
		string HeaderText { get; }
		string Body { get; }
		IReadOnlyList<IExpressionMetaData> Expressions { get; }
		IReadOnlyList<string> FilterFieldRefs { get; }
	}
}
