/*
 * Holds plain data for events and recurrence rules. iCalendarParser turns a RecurringEvent into a
 * calendar event and treats null By-lists and null Until or Count as absent. Interval defaults to
 * 1 and Wkst defaults to Monday. The RecurringEvent bounds are serialized through a custom
 * Newtonsoft converter.
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
	public class SingleEvent
	{
		public string Name;
		public DateTime DTStart;
		public DateTime DTEnd;
	}

	public class RecurringEvent
	{
		[Newtonsoft.Json.JsonConverter(typeof(JsonReadWrite.Converters.DateTimeConverter))]
		public DateTime DTStart;
		[Newtonsoft.Json.JsonConverter(typeof(JsonReadWrite.Converters.DateTimeConverter))]
		public DateTime DTEnd;
		public RecurrencePattern RRule;
	}
	public class RecurrencePattern
	{
		public FrequencyType Frequency;
		public DateTime? Until;
		public int? Count;
		public int Interval = 1;
		public DayOfWeek Wkst = DayOfWeek.Monday;

		public List<int> ByHour;
		public List<DaySpecifier> ByDay;
		public List<int> ByMonthDay;
		public List<int> ByYearDay;
		public List<int> ByWeekNo;
		public List<int> ByMonth;
		public List<int> BySetPos;
	}

	public class DaySpecifier
	{
		public int? Num;
		public DayOfWeek DayOfWeek;
	}
}
