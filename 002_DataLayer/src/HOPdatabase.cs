/*
 * Stores, loads and validates hours-of-operation definitions, each a time zone plus an ordered
 * list of schedules, kept as a JSON blob in the Frs_def_hours_of_operation table alongside its
 * RecId and Name columns. HOPdefinition.Validate must pass before InsertDef or UpdateDef writes,
 * and both first query for another row with the same Name to keep names unique. GetHopList joins
 * every stored definition with the enabled rows of FRS_TimeZone_IANA to build list items with an
 * offset label and a duration in minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
public class HOPdefinition
{
	public string Id;
	public string Name;
	public string Description;
	public string TimeZoneId;
	public List<Schedule> Schedules;

	public class Schedule
	{
		public string Name;
		public string Description;
		public bool Open;
		public RecurringEvent RecurringEvent;
		public List<SingleEvent> SingleEvents;
		public string Calendar;
	}

	/// <summary>
	/// Returns Yearly as soon as any schedule uses a Calendar or non-empty SingleEvents; otherwise
	/// it keeps the largest RRule frequency by the enum's numeric order, starting from Hourly,
	/// which is also the result for null Schedules. Schedules without Calendar or SingleEvents are
	/// read through RecurringEvent, which Validate requires them to have.
	/// </summary>
	public FrequencyType GetHighestFrequency()
	{
		if(Schedules == null)
			return FrequencyType.Hourly;

		FrequencyType freq = FrequencyType.Hourly;

		foreach(Schedule s in Schedules)
		{
			if(!string.IsNullOrEmpty(s.Calendar) || (s.SingleEvents != null && s.SingleEvents.Count > 0))
				return FrequencyType.Yearly;
			else if(freq < s.RecurringEvent.RRule.Frequency)
				freq = s.RecurringEvent.RRule.Frequency;
		}

		return freq;
	}

	/// <summary>
	/// Checks run in a fixed order: Id, TimeZoneId, that the zone resolves, non-empty Schedules,
	/// each schedule, and last the first schedule's shape. The first error found is thrown as an
	/// ApplicationException.
	/// </summary>
	public static void Validate(HOPdefinition def)
	{
		if(string.IsNullOrEmpty(def.Id))
			throw new ApplicationException(S._S("HOPdefinition::Id property is empty"));

		if(string.IsNullOrEmpty(def.TimeZoneId))
			throw new ApplicationException(S._S("HOPdefinition::TimeZoneId property is empty"));

		// A null lookup result means the id matches neither an IANA nor a Windows zone known to
		// the conversion helper.
		if(DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(def.TimeZoneId, false) == null)
			throw new ApplicationException(S._S("Time zone with ID \"{0}\" not found", def.TimeZoneId));

		if(def.Schedules == null || def.Schedules.Count == 0)
			throw new ApplicationException(S._S("HOPdefinition::Schedules property is empty"));

		foreach(Schedule s in def.Schedules)
			ValidateSchedule(s, def);

		// The first schedule is the base pattern: it must be recurring and Open. GetHopList relies
		// on this when it reads Schedules[0].RecurringEvent.
		Schedule firstSchedule = def.Schedules[0];
		if(firstSchedule.RecurringEvent == null)
			throw new ApplicationException(S._S("Hours of Operation definition is incorrect. First schedule in list must contain recurrence pattern."));
		else if(!firstSchedule.Open)
			throw new ApplicationException(S._S("Hours of Operation definition is incorrect. First schedule in list must contain working time."));
	}

	private static void ValidateSchedule(Schedule schedule, HOPdefinition def)
	{
		if(string.IsNullOrEmpty(schedule.Name))
			throw new ApplicationException(S._S("Schedule::Name property is empty"));

		// Counts how many of RecurringEvent, SingleEvents and Calendar are set, so that exactly
		// one source is allowed per schedule.
		int CheckPropsCounter = 0;

		if(schedule.RecurringEvent != null)
		{
			if(schedule.RecurringEvent.DTStart >= schedule.RecurringEvent.DTEnd)
				throw new ApplicationException(S._S("RecurringEvent::DTStart must be < than RecurringEvent::DTEnd"));

			if(schedule.RecurringEvent.RRule == null)
				throw new ApplicationException(S._S("RecurringEvent::RRule property is empty"));

			// Until is nullable, so it is cast only after the null check; a recurrence that ends
			// at or before its own start is rejected with the DTStart/DTEnd message.
			if(schedule.RecurringEvent.RRule.Until != null && schedule.RecurringEvent.DTStart >= (System.DateTime)schedule.RecurringEvent.RRule.Until)
				throw new ApplicationException(S._S("RecurringEvent::DTStart must be < than RecurringEvent::DTEnd"));

			// The definition is passed along because recurrence validation expands the whole
			// definition, not only this pattern.
			ValidateRecurrencePattern(schedule.RecurringEvent.RRule, def);

			CheckPropsCounter++;
		}

		if(schedule.SingleEvents != null)
		{
			if(schedule.SingleEvents.Count == 0)
				throw new ApplicationException(S._S("Schedule definition is incorrect. SingleEvents.Count = 0"));

			foreach(SingleEvent se in schedule.SingleEvents)
			{
				if(se.DTStart >= se.DTEnd)
					throw new ApplicationException(S._S("SingleEvent::DTStart must be < than SingleEvent::DTEnd"));
			}

			CheckPropsCounter++;
		}

		if(schedule.Calendar != null)
		{
			if(schedule.Calendar == string.Empty)
				throw new ApplicationException(S._S("Schedule definition is incorrect. Calendar=\"\""));

			// It will fail there if iCalendar has incorrect format
			new iCalendarParser(schedule.Calendar);

			CheckPropsCounter++;
		}

		if(CheckPropsCounter == 0)
			throw new ApplicationException(S._S("Schedule definition is incorrect. You must set one of the following properties: Calendar, SingleEvents, RecurringEvent."));
		else if(CheckPropsCounter > 1)
			throw new ApplicationException(S._S("Schedule definition is incorrect. You can set only one of the following properties: Calendar, SingleEvents, RecurringEvent."));
	}

	/// <summary>
	/// Builds an HOPschedule from the whole definition and expands it over the next year, turning
	/// an ArgumentException from that expansion into a time-zone-related message. The structural
	/// RRULE checks run only after this expansion succeeds.
	/// </summary>
	public static void ValidateRecurrencePattern(RecurrencePattern pattern, HOPdefinition def)
	{
		if(pattern.Count != null && pattern.Count.Value < 1)
			throw new ApplicationException(S._S("RecurrencePattern::Count must be >= 1"));

		HOPschedule schedObj = new HOPschedule(def);
		try
		{
			schedObj.GetSchedule(DateTime.UtcNow, DateTime.UtcNow.AddYears(1), true);
		}
		catch(ArgumentException)
		{
			throw new ApplicationException("Could not generate schedule. Schedule may contain invalid date/time values due to daylight savings time or other timezone adjustments.");
		}

		// With Count set, the schedule is expanded over 1 month, then 1 year, then 10 years; the
		// && stops at the first window that yields periods, so the longer expansions run only when
		// the shorter ones are empty.
		if(pattern.Count != null && schedObj.GetSchedule(DateTime.UtcNow, DateTime.UtcNow.AddMonths(1), true).GetPeriods().Count == 0 &&
			schedObj.GetSchedule(DateTime.UtcNow, DateTime.UtcNow.AddYears(1), true).GetPeriods().Count == 0 &&
			schedObj.GetSchedule(DateTime.UtcNow, DateTime.UtcNow.AddYears(10), true).GetPeriods().Count == 0)
			throw new ApplicationException(S._S("RecurrencePattern::Count no upcoming events in schedule. Please check Start Date."));

		if(pattern.Until != null && pattern.Count != null)
			throw new ApplicationException(S._S("UNTIL and COUNT MUST NOT occur in the same RecurrencePattern"));

		if(pattern.Interval < 1)
			throw new ApplicationException(S._S("RecurrencePattern::Interval must be >= 1"));

		// Negative values count from the end of the period, so ByMonthDay -1 passes while 0 and 32
		// fail. ByHour and ByMonth get no negative range.
		CheckByXXX(pattern.ByHour, "ByHour", 0, 23);
		CheckByXXX(pattern.ByMonthDay, "ByMonthDay", 1, 31, -31, -1);
		CheckByXXX(pattern.ByYearDay, "ByYearDay", 1, 366, -366, -1);
		CheckByXXX(pattern.ByWeekNo, "ByWeekNo", 1, 53, -53, -1);
		CheckByXXX(pattern.ByMonth, "ByMonth", 1, 12);
		CheckByXXX(pattern.BySetPos, "BySetPos", 1, 366, -366, -1);

		if(pattern.ByDay != null)
		{
			if(pattern.ByDay.Count == 0)
				throw new ApplicationException(S._S("RecurrencePattern::ByDay array is empty"));

			foreach(DaySpecifier ds in pattern.ByDay)
			{
				// A null Num means no ordinal, so the day applies to every matching weekday;
				// otherwise Num must be in 1..53 or -53..-1.
				if(ds.Num != null)
				{
					int nNum = ds.Num.Value;
					if(! ((nNum>=1 && nNum<=53) || (nNum>=-53 && nNum<=-1)) )
						throw new ApplicationException(S._S("RecurrencePattern::ByDay array contains incorrect value: {0}", nNum.ToString()));
				}
			}
		}
	}

	/// <summary>
	/// A null list means the rule part is unset and passes, while an empty list is an error. Each
	/// value must fall in [x1,x2], or in [y1,y2] when y1 is not the Int32.MinValue marker. For
	/// example, with 1..31 and -31..-1, the value -5 passes through the second range and 0 fails
	/// both.
	/// </summary>
	private static void CheckByXXX(List<int> arr, string sPropName, int x1, int x2, int y1, int y2)
	{
		if(arr == null)
			return;

		if(arr.Count == 0)
			throw new ApplicationException(S._S("RecurrencePattern::{0} array is empty", sPropName));

		foreach(int n in arr)
		{
			if(!((n >= x1 && n <= x2) || (y1 != Int32.MinValue && n >= y1 && n <= y2)))
				throw new ApplicationException(S._S("RecurrencePattern::{0} array contains incorrect value: {1}", sPropName, n.ToString()));
		}
	}

	/// <summary>
	/// Passing Int32.MinValue as y1 turns off the negative range in the main overload.
	/// </summary>
	private static void CheckByXXX(List<int> arr, string sPropName, int x1, int x2)
	{
		CheckByXXX(arr, sPropName, x1, x2, Int32.MinValue, Int32.MinValue);
	}
}

public static class HOPdatabase
{
	#region SQL Methods

	/// <summary>
	/// {0} is filled with the conflicting definition name.
	/// </summary>
	public const string ErrorMessageText = "Hours of Operation with name {0} already exists";

	private static void ThrowErrorMessage(string errorReason)
	{
		string message = string.Format(ErrorMessageText, errorReason);
		throw new ApplicationException(message);
	}

	/// <summary>
	/// Returns the newly generated RecId. The duplicate-name check runs before the Id is generated
	/// and before validation, so a name clash is reported first.
	/// </summary>
	public static string InsertDef(HOPdefinition def, ISessionContext context, IConnection c)
	{
		using(Query q = new Query())
		{
			q.Connection = c;

			q.AddTables("Frs_def_hours_of_operation");
			q.AddFields("RecId");
			q.AddWhere(r => r.tf["Name"] == def.Name);
			if(q.Any())
				ThrowErrorMessage(def.Name);

			// The Id is set before Validate, which rejects an empty Id, and before serialization,
			// so the stored JSON carries the same Id as the RecId column.
			def.Id = ODB.NewGuid(context.ApplicationID());
			
			HOPdefinition.Validate(def);

			using(Insert ins = new Insert("Frs_def_hours_of_operation"))
			{
				ins.Connection = c;
				ins.SetValue("RecId", def.Id);
				ins.SetValue("Name", def.Name);
				ins.SetValue("nrn_Description", def.Description);
				ins.SetValue("Definition", JsonReadWrite.JsonObject.ObjectToJson(def));

				// One timestamp is reused so that CreatedDateTime and LastModDateTime are equal on
				// a new row.
				var now = DateTime.Now;
				ins.SetValue("CreatedDateTime", now);
				ins.SetValue("CreatedBy", context.LoginID());
				ins.SetValue("LastModDateTime", now);
				ins.SetValue("LastModBy", context.LoginID());

				ins.Execute();
			}

			return def.Id;
		}
	}

	/// <summary>
	/// The duplicate check excludes the row being updated, so saving a definition under its current
	/// name is allowed. Zero affected rows means no row has def.Id and is reported as not found.
	/// </summary>
	public static void UpdateDef(HOPdefinition def, ISessionContext context, IConnection c)
	{
		using(Query q = new Query())
		{
			q.Connection = c;

			q.AddTables("Frs_def_hours_of_operation");
			q.AddFields("RecId");
			q.AddWhere(r => r.tf["Name"] == def.Name &&
							r.tf["RecId"] != def.Id);
			if(q.Any())
				ThrowErrorMessage(def.Name);

			HOPdefinition.Validate(def);

			using(Update upd = new Update("Frs_def_hours_of_operation"))
			{
				upd.Connection = c;
				upd.AddWhere(r => r.tf["RecId"] == def.Id);
				upd.SetValue("Name", def.Name);
				upd.SetValue("nrn_Description", def.Description);
				upd.SetValue("Definition", JsonReadWrite.JsonObject.ObjectToJson(def));
				upd.SetValue("LastModDateTime", DateTime.Now);
				upd.SetValue("LastModBy", context.LoginID());

				int affectedRows = upd.Execute();
				if(affectedRows == 0)
					throw new ApplicationException(S._S("Hours of Operation definition with Id \"{0}\" not found", def.Id));
			}
		}
	}

	/// <summary>
	/// Deleting an Id that matches no row does nothing and raises no error.
	/// </summary>
	public static void DeleteDef(string sId, IConnection c)
	{
		using(Delete del = new Delete("Frs_def_hours_of_operation"))
		{
			del.Connection = c;
			del.AddWhere(r => r.tf["RecId"] == sId);
			del.Execute();
		}
	}

	/// <summary>
	/// Matches either RecId or Name and deserializes the Definition of the first row returned; no
	/// row leads to the not-found exception.
	/// </summary>
	public static HOPdefinition GetDef(string sHopIdOrName, IConnection c)
	{
		using(Query q = new Query())
		{
			q.Connection = c;

			q.AddTable("Frs_def_hours_of_operation");
			q.AddFields("Definition");
			q.AddWhere(r => r.tf["RecId"] == sHopIdOrName ||
							r.tf["Name"] == sHopIdOrName);

			foreach(Record r in q)
				return JsonReadWrite.JsonObject.JsonToObject<HOPdefinition>(r.tf["Definition"]);

			throw new ApplicationException(S._S("Hours of Operation definition with Id \"{0}\" not found", sHopIdOrName));
		}
	}
	#endregion

	#region C# Methods
	// This function doesn't throw exception. If timezone id is wrong - it fixes it
	public static TimeZoneInfo SafeFindSystemTimeZoneById(string timeZoneId)
	{
		// An id that cannot be resolved falls back to the machine's local zone instead of
		// throwing.
		TimeZoneInfo tzi = DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(timeZoneId, false);
		if(tzi == null)
			tzi = TimeZoneInfo.Local;
		return tzi;
	}

	public class TimezoneRecord
	{
		public string TimezoneId;
		public string DisplayName;
		public int TimeDiff;
		public int SortOrder;
	}

	/// <summary>
	/// Only enabled zones are read, ordered by offset and then id. DisplayName is simply the zone
	/// id, and SortOrder is left at 0. Offset is later treated as minutes.
	/// </summary>
	private static List<TimezoneRecord> GetTimezoneData(IConnection c)
	{
		List<TimezoneRecord> tzRecords = new List<TimezoneRecord>();
		using(Query q = new Query())
		{
			q.Connection = c;
			q.AddTable("FRS_TimeZone_IANA");
			q.AddFields("TimezoneId", "Offset");
			q.AddWhere(r => r.tf["IsEnabled"] == true);
			q.AddOrderBy(r => r.tf["Offset"]);
			q.AddOrderBy(r => r.tf["TimezoneId"]);
			foreach(Record r in q)
			{
				TimezoneRecord tzRecord = new TimezoneRecord();
				tzRecord.TimezoneId = tzRecord.DisplayName = r.tf["TimezoneId"].FetchString();
				tzRecord.TimeDiff = r.tf["Offset"];
				tzRecords.Add(tzRecord);
			}
			return tzRecords;
		}
	}

	/// <summary>
	/// Each row's Definition is parsed twice: as a dictionary to read TimeZoneId, and as an
	/// HOPdefinition to compute the duration.
	/// </summary>
	public static List<HopListItem> GetHopList(IConnection c)
	{
		List<HopListItem> hopList = new List<HopListItem>();
		var tzRecords = GetTimezoneData(c);

		using(Query q = new Query())
		{
			q.Connection = c;
			q.AddTable("Frs_def_hours_of_operation");
			q.AddFields("RecId", "Name", "LastModDateTime", "Definition");
			q.AddOrderBy(r => r.tf["Name"]);

			foreach(Record r in q)
			{
				//Extracting Timezone
				Dictionary<string, Object> dict = JsonReadWrite.JsonObject.JsonToDictionary(r.tf["Definition"].FetchString());
				string timeZoneId = dict["TimeZoneId"] as string;

				// FirstOrDefault yields 0 for a zone that is missing or disabled in the table, so
				// such a zone is labelled "(UTC)".
				int timeDif = tzRecords.Where(t => t.TimezoneId == timeZoneId).Select(t => t.TimeDiff).FirstOrDefault();
				TimeSpan offset = new TimeSpan(0, timeDif, 0);
				// The hh\:mm format prints no sign, so "-" is prepended by hand. For example, -330
				// gives "-05:30" and a label of "(UTC -05:30) - id", while 60 gives "(UTC 01:00) -
				// id".
				string offsetDisplay = (timeDif < 0 ? "-" : "") + offset.ToString(@"hh\:mm");
				string timeZoneDisplay = (timeDif == 0) ? string.Format("(UTC) - {0}", timeZoneId) : string.Format("(UTC {0}) - {1}", offsetDisplay, timeZoneId);

				//Extracting Duration (in minutes)
				HOPdefinition hopDefinition = JsonReadWrite.JsonObject.JsonToObject<HOPdefinition>(r.tf["Definition"]);
				HopListItem hopListItem = new HopListItem
				{
					id = r.tf["RecId"],
					name = r.tf["Name"],
					timeZone = timeZoneDisplay,
					lastModDateTime = r.tf["LastModDateTime"].FetchDateTime()
				};
				// The duration comes from the first schedule, whose RecurringEvent Validate
				// requires. A result of zero or less, such as an end equal to the start, is shown
				// as a full day of 1440 minutes.
				TimeSpan dur = hopDefinition.Schedules[0].RecurringEvent.DTEnd - hopDefinition.Schedules[0].RecurringEvent.DTStart;
				hopListItem.hopDuration = (long)dur.TotalMinutes;
				if(hopListItem.hopDuration <= 0)
					hopListItem.hopDuration = 24 * 60;
				hopList.Add(hopListItem);
			}
		}
		return hopList;
	}
	#endregion
}
}
