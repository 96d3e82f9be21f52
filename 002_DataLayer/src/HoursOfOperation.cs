/*
 * Answers working-time questions against an hours-of-operation definition: the target instant
 * after a working duration, the working time between two instants, whether an instant or a local
 * date is covered, the nth working day, and scheduled periods grouped by day. Overloads taking a
 * string fetch a HOPdefinition through HOPdatabase.GetDef and delegate to the overloads taking the
 * definition. Each call builds a new HOPschedule from the definition, and nothing is kept between
 * calls. Most entry points require DateTimeKind.Utc inputs and throw ApplicationException
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace DataLayer
{
	public static class HoursOfOperation
	{

		/// <summary>
		/// Returns the definition's Schedules list as is, with no date filtering.
		/// </summary>
		public static List<HOPdefinition.Schedule> GetHOPSchedules(string sHopIdOrName, IConnection connection)
		{
			var hopDef = HOPdatabase.GetDef(sHopIdOrName, connection);
			return hopDef.Schedules;
		}

		public static DateTime CalcTargetDate(string sHopIdOrName, DateTime utcStartDateTime, TimeSpan duration, IConnection connection)
		{
			var hopDef = HOPdatabase.GetDef(sHopIdOrName, connection);
			return CalcTargetDate(hopDef, utcStartDateTime, duration);
		}

		/// <summary>
		/// Walks scheduled periods one by one and uses up the duration. When the remaining duration
		/// fits inside a period, the result is offset from that period's start, or from its end
		/// when calculating backwards. Example: with periods 09:00–12:00 and 13:00–17:00 and 5h
		/// forward, the first period uses 3h, and the remaining 2h gives 15:00.
		/// </summary>
		public static DateTime CalcTargetDate(HOPdefinition hopDef, DateTime utcStartDateTime, TimeSpan duration)
		{
			if (utcStartDateTime.Kind != DateTimeKind.Utc)
			{
				throw new ApplicationException(TR.Get("CalcTargetDate: Incorrect DateTime kind"));
			}

			var hopSchedule = new HOPschedule(hopDef);
			// A negative duration means searching backwards from the start instant, with its
			// absolute value used as the amount of work.
			bool reverseCalc = duration.Ticks < 0;
			var localDuration = reverseCalc ? new TimeSpan(-duration.Ticks) : duration;
			DateTime utcTargetDateTime;
			foreach (var period in hopSchedule.GetScheduleEnum(utcStartDateTime, reverseCalc))
			{
				var availableWork = period.EndTime - period.StartTime;
				// The comparison is strict, so a duration exactly equal to a period's length ends
				// at that period's end (or its start when backwards) rather than moving to the
				// next period. A zero duration returns the first period's start.
				if (availableWork < localDuration)
				{
					localDuration = localDuration.Subtract(availableWork);
					continue;
				}
				var localResult = reverseCalc ? period.EndTime.Subtract(localDuration) : period.StartTime.Add(localDuration);
				utcTargetDateTime = DateTime.SpecifyKind(localResult, DateTimeKind.Utc);
				return utcTargetDateTime;
			}
			// Reached when the enumeration runs out before the whole duration has been placed.
			throw new ApplicationException(TR.Get("Not able to calculate the target date time, the duration runs over the schedule boundaries"));
		}

		public static DateTime? GetNthWorkingDay(string sHopIdOrName, DateTime utcStartDate, int nthDay, IConnection connection) {
			var hopDef = HOPdatabase.GetDef(sHopIdOrName, connection);
			return GetNthWorkingDay(hopDef, utcStartDate, nthDay);
		}

		/// <summary>
		/// Unlike the other entry points, this overload does no DateTimeKind check itself and
		/// leaves the rest to HOPschedule.
		/// </summary>
		public static DateTime? GetNthWorkingDay(HOPdefinition hopDef, DateTime utcStartDate, int workingDays) {
			var hopSchedule = new HOPschedule(hopDef);
			return hopSchedule.GetNthWorkingDay(utcStartDate, workingDays);
		}

		public static TimeSpan CalcDuration(string sHopIdOrName, object utcStart, object utcEnd, IConnection connection)
		{
			DateTime utcStartDateTime = ConvertObjectToDateTime(utcStart);
			DateTime utcEndDateTime = ConvertObjectToDateTime(utcEnd);
			return CalcDuration(sHopIdOrName, utcStartDateTime, utcEndDateTime, connection);
		}

		/// <summary>
		/// Accepts a DateTime, a Date or a string, and throws NotSupportedException for any other
		/// type.
		/// </summary>
		private static DateTime ConvertObjectToDateTime(object obj) {
			if (Type.GetTypeCode(obj.GetType()) == TypeCode.DateTime) {
				var dateTime = (DateTime)obj;
				// A non-UTC value is only relabelled as UTC, not converted, so its clock time is
				// kept unchanged.
				if (dateTime.Kind != DateTimeKind.Utc) {
					dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
				}
				return dateTime;
			}
			if (Type.GetTypeCode(obj.GetType()) == TypeCode.Object && obj.GetType() == typeof(Date)) {
				return (DateTime)DBDataTypeConversion.ConvertValueToTypeNoContext(MetaDataDefinition.DBDataType.DATETIME, obj);
			}
			// Parsed with the current thread's culture. A string with no offset is read as UTC,
			// and one with an offset is adjusted to UTC.
			if (Type.GetTypeCode(obj.GetType()) == TypeCode.String) {
				var culture = Thread.CurrentThread.CurrentCulture;
				return DateTime.SpecifyKind(DateTime.Parse((string)obj, culture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);
			}
			throw new NotSupportedException();
		}

		public static TimeSpan CalcDuration(string sHopIdOrName, DateTime utcStartDateTime, DateTime utcEndDateTime, IConnection connection, bool useHopTimeZone = true)
		{
			var hopDef = HOPdatabase.GetDef(sHopIdOrName, connection);
			return CalcDuration(hopDef, utcStartDateTime, utcEndDateTime, useHopTimeZone);
		}

		/// <summary>
		/// The result is the sum of the lengths of every period that GetSchedule returns for the
		/// range, or zero when none are returned.
		/// </summary>
		public static TimeSpan CalcDuration(HOPdefinition hopDef, DateTime utcStartDateTime, DateTime utcEndDateTime, bool useHopTimeZone = true)
		{
			if (utcStartDateTime.Kind != DateTimeKind.Utc || utcEndDateTime.Kind != DateTimeKind.Utc)
			{
				throw new ApplicationException(TR.Get("CalcDuration: Incorrect DateTime kind"));
			}

			var hopSchedule = new HOPschedule(hopDef);
			var workdayArea = hopSchedule.GetSchedule(utcStartDateTime, utcEndDateTime, useHopTimeZone);
			TimeSpan duration = new TimeSpan(0);
			foreach (var period in workdayArea.GetPeriods())
			{
				duration = duration.Add(period.EndTime - period.StartTime);
			}

			return duration;
		}

		/// <summary>
		/// Checks the periods between the instant and one day later. Both ends are inclusive, so an
		/// instant equal to a period's end still counts.
		/// </summary>
		public static bool ScheduleContains(HOPdefinition hopDef, DateTime utcDateTime)
		{
			if (utcDateTime.Kind != DateTimeKind.Utc)
			{
				throw new ApplicationException(TR.Get("ScheduleContains: Incorrect DateTime kind"));
			}

			var hopSchedule = new HOPschedule(hopDef);
			var workdayArea = hopSchedule.GetSchedule(utcDateTime, utcDateTime.AddDays(1), true);
			
			foreach (var period in workdayArea.GetPeriods())
			{
				if (period.StartTime <= utcDateTime && period.EndTime >= utcDateTime) {
					return true;
				}
			}
			return false;
		} 
		
		/// <summary>
		/// Converts the instant to the definition's time zone and takes its local date. It returns
		/// true when any period around that instant starts on, ends on, or spans that local date.
		/// </summary>
		public static bool ScheduleContainsDate(HOPdefinition hopDef, DateTime utcDateTime){
			if (utcDateTime.Kind != DateTimeKind.Utc)
			{
				throw new ApplicationException(TR.Get("ScheduleContainsDate: Incorrect DateTime kind"));
			}

			var periods = GetTimePeriods(hopDef, utcDateTime);

			var hopTimeZoneInfo = DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(hopDef.TimeZoneId, true);
			var needleDate = TimeZoneInfo.ConvertTime(utcDateTime, TimeZoneInfo.Utc, hopTimeZoneInfo).Date;
			return periods.Any(p => IsDayWithinPeriod(needleDate, p, hopTimeZoneInfo));
		}

		public static IDictionary<DateTime, IList<TimePeriod>> GetSchedule(string sHopIdOrName, DateTime dateStart, DateTime dateEnd, IConnection connection)
		{
			if (dateStart.Kind != DateTimeKind.Utc || dateEnd.Kind != DateTimeKind.Utc)
			{
				throw new ApplicationException(TR.Get("CalcDuration: Incorrect DateTime kind"));
			}

			var hopDef = HOPdatabase.GetDef(sHopIdOrName, connection);
			var hopSchedule = new HOPschedule(hopDef);
			return GetSchedule(dateStart, dateEnd, hopSchedule);
		}

		#region private methods

		/// <summary>
		/// The flag passed as false is the useHopTimeZone argument. Periods that cross midnight are
		/// cut at each midnight, and all pieces are then grouped under their start date.
		/// </summary>
		internal static IDictionary<DateTime, IList<TimePeriod>> GetSchedule(DateTime dateStart, DateTime dateEnd, HOPschedule schedule)
		{
			TimePeriodArray workdayArea = schedule.GetSchedule(dateStart, dateEnd, false);
			var periods = new List<TimePeriod>();
			foreach (var period in workdayArea.GetPeriods())
			{
				// Jump over 24 - hour periods and split date-spanned - periods
				while(period.StartTime.Date != period.EndTime.Date && period.StartTime.Date.AddDays(1) != period.EndTime)
				{
					var splitEnd = period.StartTime.Date.AddDays(1);
					periods.Add(new TimePeriod() { StartTime = period.StartTime, EndTime = splitEnd });
					// This moves the start of the period object returned by GetPeriods. The loop
					// condition keeps splitEnd before EndTime, so the StartTime setter doesn't
					// throw. Example: Mon 22:00–Wed 03:00 gives Mon 22:00–Tue 00:00, Tue 00:00–Wed
					// 00:00 and Wed 00:00–03:00. A period ending exactly at the next midnight is
					// not split.
					period.StartTime = splitEnd;
				}

				periods.Add(period);
			}

			var periodsByDays = new Dictionary<DateTime, IList<TimePeriod>>();
			foreach (var period in periods)
			{
				// Pieces are appended in production order, so each day's list follows the order of
				// GetPeriods.
				periodsByDays.TryGetValue(period.StartTime.Date, out var dayPeriods);
				if(dayPeriods == null) {
					dayPeriods = new List<TimePeriod>();
					periodsByDays.Add(period.StartTime.Date, dayPeriods);
				}
				dayPeriods.Add(period);
			}

			return periodsByDays;
		}

		/// <summary>
		/// Compares local calendar dates inclusively. A period ending exactly at local midnight
		/// therefore also covers the date that begins at that midnight.
		/// </summary>
		private static bool IsDayWithinPeriod(DateTime needleDate, TimePeriod utcPeriod, TimeZoneInfo timeZoneInfo) {
			var localPeriodStart = TimeZoneInfo.ConvertTime(utcPeriod.StartTime, TimeZoneInfo.Utc, timeZoneInfo).Date;
			var localPeriodEnd = TimeZoneInfo.ConvertTime(utcPeriod.EndTime, TimeZoneInfo.Utc, timeZoneInfo).Date;

			return localPeriodStart <= needleDate && localPeriodEnd >= needleDate;
		}

		private static IList<TimePeriod> GetTimePeriods(HOPdefinition hopDef, DateTime utcDateTime)
		{
			var hopSchedule = new HOPschedule(hopDef);
			// Widens the lookup to one day on each side, in the definition's time zone, so that
			// periods overlapping the instant's local date from either side are included.
			var workdayArea = hopSchedule.GetSchedule(utcDateTime.AddDays(-1), utcDateTime.AddDays(1), true);
			return workdayArea.GetPeriods();
		}
		#endregion
	}

}
