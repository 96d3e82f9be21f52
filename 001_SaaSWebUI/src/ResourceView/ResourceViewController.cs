/*
 * Expands recurring schedules into calendar event objects for a resource view, and writes or
 * clears the scheduled start and end dates of a Change# record. createResourceEvents hands each
 * schedule to getScheduleList, sets the reference and local times of the schedules it gets back,
 * and then dispatches on the recurrence type to the daily, weekly, monthly or yearly generator.
 * Each generator works out a pair of time zones, a day shift and an event duration, moves its
 * start to about thirty days before now, and appends JSObjects through createEventObject. All
 * generators share one running id counter passed by ref. The time-zone lookup table is loaded once
 * per process into a static dictionary under a lock, and the update and delete methods each run
 * one transaction and return a JSON string with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using DataLayer;
using SaaS.Breeze.Controllers;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ResourceView
{
    /// <summary>
    /// One schedule row as the event generators use it; the generators overwrite startTime and
    /// endTime in place, so an instance is not reusable after generation.
    /// </summary>
    public class EventSchedule
    {
        public string changeRecId;
        public DateTime startDate;
        public DateTime startTime;
        public DateTime endDate;
        public DateTime endTime;
        public bool allDayEvent;
        public bool noEndDate;
        public string ciRecId;
        /// <summary>
        /// Compared exactly with DAILYSCHEDULE, WEEKLYSCHEDULE, MONTHLYSCHEDULE or YEARLYSCHEDULE;
        /// any other non-blank value produces no events.
        /// </summary>
        public string ScheduleRecurranceType;
        /// <summary>
        /// In the monthly and yearly generators, useMethod1 selects a fixed day number and
        /// useMethod2 selects the nth weekday; useMethod1 is checked first.
        /// </summary>
        public bool useMethod1;
        public bool useMethod2;
        /// <summary>
        /// A value of 0 is treated as 1 by every generator, so a zero interval repeats every day,
        /// week, month or year.
        /// </summary>
        public int recurEvery = 0;
        public int dayNumber = 0;
        /// <summary>
        /// Uses 1 for Sunday through 7 for Saturday, as mapped by getDayOfWeek.
        /// </summary>
        public int weekDay = 0;
        /// <summary>
        /// The nth occurrence of weekDay in the month; when 5 lands outside the month, the
        /// generators fall back to the 4th.
        /// </summary>
        public int weekNumber = 0;
        public string clRecId;
        /// <summary>
        /// Only the weekly generator reads this; with no day selected, it adds no events.
        /// </summary>
        public ScheduleWeekDay sWeekDay;
        /// <summary>
        /// Month 1 to 12, used only by the yearly generator.
        /// </summary>
        public int monthNumber = 0;
        public string cwRecId;
        public string scheduleName;
        public string scheduleDescription;
        /// <summary>
        /// Empty or "none" (any case) makes the generators use the session user's time zone as the
        /// schedule zone.
        /// </summary>
        public string startTimeTimezone;
        public string endTimeTimezone;
        /// <summary>
        /// Set by createResourceEvents; its hour, minute and second become the start time of every
        /// generated occurrence.
        /// </summary>
        public DateTime initialStartTime;
        public DateTime initialEndTime;
    }

    /// <summary>
    /// Weekday flags for weekly schedules.
    /// </summary>
    public class ScheduleWeekDay
    {
        public bool Sunday;
        public bool Monday;
        public bool Tuesday;
        public bool Wednesday;
        public bool Thursday;
        public bool Friday;
        public bool Saturday;

        /// <summary>
        /// Returns day numbers in ascending order, from 1 for Sunday to 7 for Saturday. The weekly
        /// generator relies on this order, because it steps between consecutive entries by their
        /// difference, e.g. Monday(2) and Friday(6) give a step of 4 days.
        /// </summary>
        public List<short> getSelectedWeekDay()
        {
            List<short> selectedDays = new List<short>();
            if (Sunday)
            {
                selectedDays.Add(1);
            }
            if (Monday)
            {
                selectedDays.Add(2);
            }
            if (Tuesday)
            {
                selectedDays.Add(3);
            }
            if (Wednesday)
            {
                selectedDays.Add(4);
            }
            if (Thursday)
            {
                selectedDays.Add(5);
            }
            if (Friday)
            {
                selectedDays.Add(6);
            }
            if (Saturday)
            {
                selectedDays.Add(7);
            }
            return selectedDays;
        }
    }
    public partial class ResourceViewController
    {
        public const string DAILYSCHEDULE = "DailySchedule";
        public const string MONTHLYSCHEDULE = "MonthlySchedule";
        public const string WEEKLYSCHEDULE = "WeeklySchedule";
        public const string YEARLYSCHEDULE = "YearlySchedule";
        /// <summary>
        /// Bounds the monthly loop to 12 occurrences and is also the upper month limit in
        /// FindTheNthSpecificWeekday.
        /// </summary>
        public const int MAXMONTH = 12;
        /// <summary>
        /// Caps the daily loop at 360 iterations and sets the weekly cap as 360 / (interval × 7) +
        /// 1 periods.
        /// </summary>
        public const int MAXMONTHDAYS = 360;
        public const string LOCKOUT = "lockout";
        public const string CHANGEWINDOW = "changewindow";
        /// <summary>
        /// Returned by FindTheNthSpecificWeekday when the month or nth is out of range.
        /// </summary>
        public static System.DateTime fakeDateTime = DateTime.MinValue;
        /// <summary>
        /// Guards the one-time build of timezones in GetTimezones.
        /// </summary>
        private static readonly object Lock = new Object();
        /// <summary>
        /// Static cache, shared by all requests for the life of the process; it is null until
        /// GetTimezones first loads it.
        /// </summary>
        private static Dictionary<string, int> timezones;

        /// <summary>
        /// Parses the client's start and end strings, converts them to UTC and saves them as
        /// ScheduledStartDate and ScheduledEndDate on one Change# record. Returns a JSON string
        /// with success "true", or success "false" and errorInfo.
        /// </summary>
        public static string updateChangeSchedule(string changeRecId, ISessionContext context, string startTime, string endTime)

        {
            JSObject result = new JSObject();
            try
            {
                DateTime originalStart = new DateTime();
                DateTime originalEnd = new DateTime();
                // The exact format "yyyy-MM-dd HH:mm" is required, and a mismatch throws into the
                // catch below; the null provider means current-culture parsing.
                originalStart = DateTime.ParseExact(startTime, "yyyy-MM-dd HH:mm", null);
                originalEnd = DateTime.ParseExact(endTime, "yyyy-MM-dd HH:mm", null);
                // Takes only the Minutes component of the server's current UTC offset, so a +05:30
                // offset yields 30, and a whole-hour offset yields 0 and leaves the times
                // unchanged.
                int offSetMins = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Minutes;

                // The times are shifted back by those minutes before the context's own ToUtc
                // conversion is applied.
                originalStart = DateTimeConversions.ToUtc(originalStart.AddMinutes(-offSetMins), context);
                originalEnd = DateTimeConversions.ToUtc(originalEnd.AddMinutes(-offSetMins), context);

                var action = new global::DataLayer.ExecuteAction();
                DataLayer.SaveResponseErrors errors = new DataLayer.SaveResponseErrors();
                using (var trans = new ObjectTransaction(context))
                {
                    Dictionary<string, object> keyValues = new Dictionary<string, object>();

                    keyValues.Add("LastModBy", context.LoginID());
                    keyValues.Add("LastModDateTime", DateTime.UtcNow);
                    keyValues.Add("ScheduledStartDate", originalStart.ToUniversalTime());
                    keyValues.Add("ScheduledEndDate", originalEnd.ToUniversalTime());
                    trans.AddUpdate("Change#", changeRecId, keyValues, errors);
                    trans.ExecuteAndCommit(errors, action);
                    if (errors.HasErrors())
                    {
                        // Save errors are rethrown so that the one catch below builds the failure
                        // response for both validation and runtime errors.
                        throw new SaaSException(errors.GetMessageText());
                    }
                    result["success"] = "true";
                }

            }
            catch (Exception ex)
            {
                result["success"] = "false";
                // Keeps the exception text only up to the first " at ", which drops the
                // stack-trace lines from the message shown to the user.
                result["errorInfo"] = S._S("Error Saving schedule: " + ex.ToString().Substring(0, ex.ToString().IndexOf(" at ")));
            }
            return result.ToString();
        }

        /// <summary>
        /// Turns each schedule into event JSObjects appended to jsObjectList; objId is advanced by
        /// every event added, so ids stay unique across all schedules in one call.
        /// </summary>
        private static void createResourceEvents(List<EventSchedule> leList, ISessionContext context, SaaS.WebUI.Services.JSObjectList jsObjectList, ref long objId, string objectType)
        {
            TimeZoneInfo timeZoneInfoForShcedule = null;

            foreach (EventSchedule es in leList)
            {
                // Blank recurrence types are skipped.
                if (es.ScheduleRecurranceType.Trim() != "")
                {
                    List<EventSchedule> ses = new List<EventSchedule>();
                    // ses starts empty and is handed to getScheduleList; only the schedules left
                    // in it afterwards are expanded.
                    getScheduleList(context, es, ses, es.ScheduleRecurranceType, objectType);

                    foreach (EventSchedule tmpEs in ses)
                    {
                        // If the schedule's zone name is in the cached table, the reference start
                        // is the start time converted into that zone; otherwise it is the start
                        // time converted to the user's local time.
                        if (tmpEs.startTimeTimezone != null && GetTimezones(context).ContainsKey(tmpEs.startTimeTimezone))
                        {
                            timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(tmpEs.startTimeTimezone);
                            tmpEs.initialStartTime = TimeZoneInfo.ConvertTime(tmpEs.startTime, timeZoneInfoForShcedule);
                        }
                        else
                        {
                            tmpEs.initialStartTime = DateTimeConversions.ToLocal(tmpEs.startTime, context, null);

                        }
                        // Start and end become local after initialStartTime is set, so GetDayShift
                        // can compare the two and detect a change of calendar day.
                        tmpEs.startTime = DateTimeConversions.ToLocal(tmpEs.startTime, context, null);
                        tmpEs.endTime = DateTimeConversions.ToLocal(tmpEs.endTime, context, null);

                        // The exact string match against the four constants decides which
                        // generator runs.
                        if (tmpEs.ScheduleRecurranceType == DAILYSCHEDULE)
                        {
                            createDailyEvents(tmpEs, jsObjectList, ref objId, objectType, context);
                        }
                        else if (tmpEs.ScheduleRecurranceType == MONTHLYSCHEDULE)
                        {
                            createMonthlyEvents(tmpEs, jsObjectList, ref objId, objectType, context);
                        }
                        else if (tmpEs.ScheduleRecurranceType == WEEKLYSCHEDULE)
                        {
                            createWeeklyEvents(tmpEs, jsObjectList, ref objId, objectType, context);
                        }
                        else if (tmpEs.ScheduleRecurranceType == YEARLYSCHEDULE)
                        {
                            createYearlyEvents(tmpEs, jsObjectList, ref objId, objectType, context);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one event JSObject with dates formatted as "yyyy-MM-dd HH:mm"; the ref dates are
        /// only read.
        /// </summary>
        private static JSObject createEventObject(EventSchedule es, long objId, ref DateTime sDate, ref DateTime eDate, string objectType)
        {

            JSObject result = new JSObject();
            result["description"] = es.scheduleDescription;
            result["endDate"] = eDate.ToString("yyyy-MM-dd HH:mm");
            result["id"] = objId;
            result["resourceId"] = es.ciRecId;
            result["startDate"] = sDate.ToString("yyyy-MM-dd HH:mm");
            result["title"] = es.scheduleName;
            result["type"] = objectType;
            return result;
        }

        /// <summary>
        /// Returns -1, 0 or 1, the number of days by which the local start differs from the
        /// reference start.
        /// </summary>
        private static int GetDayShift(EventSchedule es)
        {
            // A plain DayOfYear difference is wrong at a year boundary, which the two checks below
            // correct.
            int dayShift = es.startTime.DayOfYear - es.initialStartTime.DayOfYear;
            // Example: a local start of Dec 31 (day 365) and a reference start of Jan 1 (day 1)
            // give 364, which really means one day earlier, so it becomes -1; the reverse case
            // gives -364, which becomes 1.
            if (dayShift > 1)
            {
                dayShift = -1;
            }
            if (dayShift < -1)
            {
                dayShift = 1;
            }
            return dayShift;
        }

        /// <summary>
        /// Derives the duration from the hours and minutes of the start and end times only,
        /// treating an end at or before the start as falling on the next day.
        /// </summary>
        private static TimeSpan GetEventDuration(EventSchedule es)
        {
            // In the same hour, an earlier end minute means almost a full day. For example, 10:40
            // to 10:10 gives -30 + 60 = 30 minutes, returned as 23h30m.
            if (es.endTime.Hour == es.startTime.Hour)
            {
                int mins = es.endTime.Minute - es.startTime.Minute;
                if (es.endTime.Minute < es.startTime.Minute)
                {
                    mins = mins + 60;
                    return new TimeSpan(23, mins, 0);
                }
                else
                {
                    return new TimeSpan(0, mins, 0);
                }
            }
            else if (es.endTime.Hour > es.startTime.Hour)
            {
                int hour = es.endTime.Hour - es.startTime.Hour;
                int mins = es.endTime.Minute - es.startTime.Minute;
                return new TimeSpan(hour, mins, 0);
            }
            else
            {
                // An end hour earlier than the start hour wraps to the next day. For example,
                // 22:15 to 02:45 gives 24 + 2 - 22 = 4 hours and 30 minutes.
                int hour = 24 + es.endTime.Hour - es.startTime.Hour;
                int mins = es.endTime.Minute - es.startTime.Minute;
                return new TimeSpan(hour, mins, 0);
            }
        }

        /// <summary>
        /// Maps 1 to Sunday through 7 to Saturday; any other value falls to Monday.
        /// </summary>
        public static DayOfWeek getDayOfWeek(int weekNumber)
        {
            switch (weekNumber)
            {
                case 1:
                    return DayOfWeek.Sunday;
                case 2:
                    return DayOfWeek.Monday;
                case 3:
                    return DayOfWeek.Tuesday;
                case 4:
                    return DayOfWeek.Wednesday;
                case 5:
                    return DayOfWeek.Thursday;
                case 6:
                    return DayOfWeek.Friday;
                case 7:
                    return DayOfWeek.Saturday;
                default:
                    return DayOfWeek.Monday;
            }
        }

        /// <summary>
        /// Returns the date of the nth given weekday in a month, or fakeDateTime when the month or
        /// nth is out of range. The result may fall in the next month when nth is 5, which callers
        /// check.
        /// </summary>
        public static DateTime FindTheNthSpecificWeekday(int year, int month, int nth, DayOfWeek day_of_the_week)
        {
            if (month < 1 || month > MAXMONTH)
                return fakeDateTime;
            if (nth < 0 || nth > 5)
                return fakeDateTime;
            // Finds the first matching weekday on or after the 1st, which is always within the
            // first 7 days.
            DateTime dt = new DateTime(year, month, 1);
            while (dt.DayOfWeek != day_of_the_week)
                dt = dt.AddDays(1);
            if (dt.Month != month)
                return fakeDateTime;
            // Then adds whole weeks. For example, the 3rd Tuesday with a first Tuesday on the 4th
            // gives 4 + 14 = the 18th.
            int weeks = nth - 1;
            dt = dt.AddDays(weeks * 7);
            return dt;
        }

        /// <summary>
        /// Appends one event per day interval, from about thirty days ago up to 360 iterations or
        /// past the end date.
        /// </summary>
        private static void createDailyEvents(EventSchedule es, SaaS.WebUI.Services.JSObjectList jsObjectList, ref long objId, string objectType, ISessionContext context)
        {
            TimeZoneInfo timeZoneInfoForShcedule = null;
            // A schedule whose end date is already before now produces nothing.
            if (!es.noEndDate && es.endDate < System.DateTime.UtcNow)
            {
                return;
            }
            if (!string.IsNullOrEmpty(es.startTimeTimezone) && es.startTimeTimezone.ToLower() != "none")
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(es.startTimeTimezone);
            }
            else
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());
            }

            TimeZoneInfo timeZoneInfoForCurrentUser = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());
            // dayShift moves the window bounds by the same calendar day the local conversion moved
            // the start.
            int dayShift = GetDayShift(es);
            DateTime dayBeginDate = es.startDate;
            // Occurrences must start strictly after this shifted start date.
            DateTime calculatedBeginDate = es.startDate.AddDays(dayShift);
            // The end bound is the last millisecond of the end date after shifting; with no end
            // date, the bound is never checked before adding.
            DateTime validEndDate = es.noEndDate ? DateTime.Now : es.endDate.AddDays(dayShift + 1).AddMilliseconds(-1);

            // A start more than 30 days old is jumped forward by whole intervals. For example,
            // with a 3-day interval and now minus 30 days being 19 days after the start, the jump
            // is floor(19/3) × 3 = 18 days, which keeps the original day alignment.
            if (DateTime.UtcNow > es.startDate)
            {
                if (DateTime.UtcNow.AddDays(-30) >= es.startDate)
                {
                    int step = es.recurEvery == 0 ? 1 : es.recurEvery;
                    dayBeginDate = es.startDate.AddDays(((int)(DateTime.UtcNow.AddDays(-30) - es.startDate).TotalDays / step) * step);
                }
            }

            DateTime compareDate = dayBeginDate;
            int recurEvery = es.recurEvery == 0 ? 1 : es.recurEvery;
            TimeSpan duration;
            // All-day events are set to 00:00–23:59 on the start day, so GetEventDuration gives
            // 23h59m.
            if (es.allDayEvent)
            {
                DateTime startTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 0, 0, 0);
                es.startTime = startTime;
                DateTime endTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 23, 59, 0);
                es.endTime = endTime;
            }
            duration = GetEventDuration(es);
            for (int loop = 0; loop < MAXMONTHDAYS; loop++)
            {
                // Each occurrence takes the reference start's clock time on compareDate in the
                // schedule zone and is converted to the user's zone.
                DateTime convertTime = TimeZoneInfo.ConvertTime(new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, es.initialStartTime.Hour, es.initialStartTime.Minute, es.initialStartTime.Second), timeZoneInfoForShcedule, timeZoneInfoForCurrentUser);
                DateTime eDate = convertTime + duration;
                if (calculatedBeginDate < convertTime)
                {
                    if (es.noEndDate || convertTime < validEndDate)
                    {
                        jsObjectList.Add(createEventObject(es, objId++, ref convertTime, ref eDate, objectType));
                    }
                }
                // The loop ends early once the next date, shifted by dayShift, passes the end
                // bound; open-ended schedules run all 360 iterations.
                compareDate = compareDate.AddDays(recurEvery);
                if (!es.noEndDate && (compareDate.AddDays(dayShift) > validEndDate))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Appends events for the selected weekdays of every interval week, from about thirty days
        /// ago, over roughly 360 days or until the end date.
        /// </summary>
        private static void createWeeklyEvents(EventSchedule es, SaaS.WebUI.Services.JSObjectList jsObjectList, ref long objId, string objectType, ISessionContext context)
        {
            TimeZoneInfo timeZoneInfoForShcedule = null;
            if (!es.noEndDate && es.endDate < System.DateTime.UtcNow)
            {
                return;
            }

            if (!string.IsNullOrEmpty(es.startTimeTimezone) && es.startTimeTimezone.ToLower() != "none")
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(es.startTimeTimezone);
            }
            else
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());
            }

            TimeZoneInfo timeZoneInfoForCurrentUser = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());


            int dayShift = GetDayShift(es);
            int recurEvery = es.recurEvery == 0 ? 1 : es.recurEvery;
            DateTime compareDate = es.startDate;
            DateTime calculatedBeginDate = es.startDate.AddDays(dayShift);
            DateTime validEndDate;
            DateTime loopEndDate;
            if (!es.noEndDate)
            {
                loopEndDate = es.endDate.AddDays(dayShift + 1).AddMilliseconds(-1);
            }
            else
            {
                loopEndDate = DateTime.Now;
            }

            validEndDate = loopEndDate;
            
            while (compareDate.Date < DateTime.UtcNow.Date.AddDays(-30)) compareDate = compareDate.AddDays(recurEvery * 7);
            
            if (es.allDayEvent)
            {
                DateTime startTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 0, 0, 0);
                es.startTime = startTime;
                DateTime endTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 23, 59, 0);
                es.endTime = endTime;
            }
            TimeSpan duration = GetEventDuration(es);
            // The weekdays come back in ascending 1–7 order, which the inner stepping below
            // depends on.
            List<short> selectedWeekDay = es.sWeekDay.getSelectedWeekDay();

            // find the first week day in this week
            if (selectedWeekDay.Count > 0)
            {
                // DayOfWeek values run from Sunday 0 to Saturday 6, and getDayOfWeek maps the 1–7
                // numbers onto them, so the two can be compared directly.
                int firstSelectWeekDay = selectedWeekDay.ElementAt(0);
                // If the week start comes before the first selected day, the date moves forward to
                // it; otherwise it moves back, so it lands in the same Sunday-based week.
                if (compareDate.DayOfWeek < getDayOfWeek(firstSelectWeekDay)) // no backward
	            {
                    while (compareDate.DayOfWeek != getDayOfWeek(firstSelectWeekDay))
                        compareDate = compareDate.AddDays(1);
	            }
                else
                {
                    // compareDate.DayOfWeek >= getDayOfWeek(firstSelectWeekDay)
                    while (compareDate.DayOfWeek != getDayOfWeek(firstSelectWeekDay))
                        compareDate = compareDate.AddDays(-1);
                }
            }

            // For a weekly interval this gives 360 / 7 + 1 = 52 periods; for every 2 weeks it
            // gives 25 + 1 = 26.
            int maxschedule = (MAXMONTHDAYS / (recurEvery * 7)) + 1;
            for (int i = 0; i < maxschedule; i++)
            {
                if (selectedWeekDay.Count <= 0)
                {
                    break;
                }
                DateTime cDate = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day);
                DateTime convertTime = TimeZoneInfo.ConvertTime(new DateTime(cDate.Year, cDate.Month, cDate.Day, es.initialStartTime.Hour, es.initialStartTime.Minute, es.initialStartTime.Second), timeZoneInfoForShcedule, timeZoneInfoForCurrentUser);
                DateTime eDate = convertTime + duration;
                if (calculatedBeginDate < convertTime)
                {
                    if (es.noEndDate || convertTime < validEndDate)
                    {
                        jsObjectList.Add(createEventObject(es, objId++, ref convertTime, ref eDate, objectType));
                    }
                }
                // Later selected days are reached by adding the gap between consecutive day
                // numbers, e.g. 2, 4, 6 steps Monday, +2 to Wednesday, +2 to Friday.
                for (int k = 1; k < selectedWeekDay.Count; k++)
                {
                    cDate = cDate.AddDays(selectedWeekDay[k] - selectedWeekDay[k - 1]);
                    convertTime = TimeZoneInfo.ConvertTime(new DateTime(cDate.Year, cDate.Month, cDate.Day, es.initialStartTime.Hour, es.initialStartTime.Minute, es.initialStartTime.Second), timeZoneInfoForShcedule, timeZoneInfoForCurrentUser);
                    eDate = convertTime + duration;
                    if (calculatedBeginDate < convertTime)
                    {
                        if (es.noEndDate || convertTime < validEndDate)
                        {
                            jsObjectList.Add(createEventObject(es, objId++, ref convertTime, ref eDate, objectType));
                        }
                    }
                }
                // compareDate still holds the first selected day, so the next period starts
                // exactly interval × 7 days later.
                compareDate = compareDate.AddDays(recurEvery * 7);
                if (!es.noEndDate && compareDate.AddDays(dayShift) > validEndDate)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Appends at most 12 events, one per month interval, on a fixed day or on the nth weekday
        /// of the month.
        /// </summary>
        private static void createMonthlyEvents(EventSchedule es, SaaS.WebUI.Services.JSObjectList jsObjectList, ref long objId, string objectType, ISessionContext context)
        {
            TimeZoneInfo timeZoneInfoForShcedule = null;

            if (!es.noEndDate && es.endDate < System.DateTime.UtcNow)
            {
                return;
            }
            if (!string.IsNullOrEmpty(es.startTimeTimezone) && es.startTimeTimezone.ToLower() != "none")
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(es.startTimeTimezone);
            }
            else
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());
            }

            TimeZoneInfo timeZoneInfoForCurrentUser = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());

            int dayShift = GetDayShift(es);
            DateTime compareDate = es.startDate;
            DateTime calculatedBeginDate = es.startDate.AddDays(dayShift);
            DateTime validEndDate; DateTime loopEndDate;
            if (!es.noEndDate)
            {
                loopEndDate = es.endDate.AddDays(dayShift + 1).AddMilliseconds(-1);
            }
            else
            {
                loopEndDate = DateTime.Now;
            }

            validEndDate = loopEndDate;

            // The loop below jumps the start forward by whole month intervals until it is within
            // 30 days of today.
            int recurEvery = es.recurEvery == 0 ? 1 : es.recurEvery;
            while (compareDate.Date < DateTime.UtcNow.Date.AddDays(-30)) compareDate = compareDate.AddMonths(recurEvery);
            if (es.allDayEvent)
            {
                DateTime startTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 0, 0, 0);
                es.startTime = startTime;
                DateTime endTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 23, 59, 0);
                es.endTime = endTime;
            }
            TimeSpan duration = GetEventDuration(es);
            // The start date's day is the default when neither method applies.
            int scheduledDay = es.startDate.Day;
            for (int month = 0; month < MAXMONTH; month++)
            {
                if (es.useMethod1 && es.dayNumber != 0)
                    scheduledDay = es.dayNumber;
                else if (es.useMethod2 && es.weekNumber != 0 && es.weekDay != 0)
                {
                    // The nth weekday is computed again for each month, since its date changes
                    // from month to month.
                    DateTime testDay = FindTheNthSpecificWeekday(compareDate.Year, compareDate.Month, es.weekNumber, getDayOfWeek(es.weekDay));
                    // A 5th weekday that spills into the next month falls back to the 4th, i.e.
                    // the last such weekday of the month.
                    if (es.weekNumber == 5 && testDay.Month != compareDate.Month)
                        testDay = FindTheNthSpecificWeekday(compareDate.Year, compareDate.Month, es.weekNumber - 1, getDayOfWeek(es.weekDay));
                    scheduledDay = testDay.Day;
                }
                // Clamps to the month length, e.g. day 31 becomes 28 in February of a non-leap
                // year.
                int dayInMonth = Math.Min(scheduledDay, DateTime.DaysInMonth(compareDate.Year, compareDate.Month));
                DateTime convertTime = TimeZoneInfo.ConvertTime(new DateTime(compareDate.Year, compareDate.Month, dayInMonth, es.initialStartTime.Hour, es.initialStartTime.Minute, es.initialStartTime.Second), timeZoneInfoForShcedule, timeZoneInfoForCurrentUser);
                DateTime eDate = convertTime + duration;
                if (calculatedBeginDate < convertTime)
                {
                    if (es.noEndDate || convertTime < validEndDate)
                    {
                        jsObjectList.Add(createEventObject(es, objId++, ref convertTime, ref eDate, objectType));
                    }
                }
                compareDate = compareDate.AddMonths(recurEvery);
                // This break compares against the raw end date, not the shifted end bound used for
                // the emit check.
                if (!es.noEndDate && compareDate > es.endDate)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Appends up to three yearly events and returns false only when the schedule has already
        /// ended.
        /// </summary>
        private static bool createYearlyEvents(EventSchedule es, SaaS.WebUI.Services.JSObjectList jsObjectList, ref long objId, string objectType, ISessionContext context)
        {
            TimeZoneInfo timeZoneInfoForShcedule = null;

            if (!es.noEndDate && es.endDate < System.DateTime.UtcNow)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(es.startTimeTimezone) && es.startTimeTimezone.ToLower() != "none")
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(es.startTimeTimezone);
            }
            else
            {
                timeZoneInfoForShcedule = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());
            }

            TimeZoneInfo timeZoneInfoForCurrentUser = DataLayer.DateTimeConversions.GetTimeZoneInfo(context.TimezoneName());

            int dayShift = GetDayShift(es);
            int recurEvery = es.recurEvery == 0 ? 1 : es.recurEvery;
            DateTime compareDate = es.startDate;
            while (compareDate.Date < DateTime.UtcNow.Date.AddDays(-30)) compareDate = compareDate.AddYears(recurEvery);
            // useMethod1 places the first date on monthNumber/dayNumber, clamped to the month
            // length; it needs both values non-zero.
            if (es.useMethod1)
            {
                if (es.monthNumber != 0 && es.dayNumber != 0)
                    compareDate = new DateTime(compareDate.Year, es.monthNumber, Math.Min(es.dayNumber, DateTime.DaysInMonth(compareDate.Year, es.monthNumber)));
            }
            else if (es.useMethod2)
            {
                // useMethod2 moves to the 1st of monthNumber, then to the nth weekday, with the
                // same fallback from the 5th to the 4th.
                if (es.monthNumber != 0)
                    compareDate = new DateTime(compareDate.Year, es.monthNumber, 1);
                if (es.weekDay != 0 && es.weekNumber != 0)
                {
                    DateTime firstDate = FindTheNthSpecificWeekday(compareDate.Year, compareDate.Month, es.weekNumber, getDayOfWeek(es.weekDay));
                    if (es.weekNumber == 5 && firstDate.Month != compareDate.Month)
                        firstDate = FindTheNthSpecificWeekday(compareDate.Year, compareDate.Month, es.weekNumber - 1, getDayOfWeek(es.weekDay));
                    compareDate = firstDate;
                }
            }
            if (es.allDayEvent)
            {
                DateTime startTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 0, 0, 0);
                es.startTime = startTime;
                DateTime endTime = new DateTime(es.startTime.Year, es.startTime.Month, es.startTime.Day, 23, 59, 0);
                es.endTime = endTime;
            }
            TimeSpan duration = GetEventDuration(es);
            // Exactly three iterations run unless the end date stops them earlier; each iteration
            // adds its event without the begin-date window check the other generators use.
            for (int year = 0; year < 3; year++)
            {
                DateTime convertTime = TimeZoneInfo.ConvertTime(new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, es.initialStartTime.Hour, es.initialStartTime.Minute, es.initialStartTime.Second), timeZoneInfoForShcedule, timeZoneInfoForCurrentUser);
                DateTime eDate = convertTime + duration;
                jsObjectList.Add(createEventObject(es, objId++, ref convertTime, ref eDate, objectType));
                if (es.useMethod1)
                {
                    // The next year keeps the same month and clamped day, e.g. Feb 29 becomes Feb
                    // 28 in a non-leap year.
                    compareDate = new DateTime(compareDate.Year + recurEvery, es.monthNumber, Math.Min(es.dayNumber, DateTime.DaysInMonth(compareDate.Year + recurEvery, es.monthNumber)));
                }
                else if (es.useMethod2)
                {
                    // The nth weekday is recomputed for the same month in the next interval year.
                    DateTime nextDate = FindTheNthSpecificWeekday(compareDate.Year + recurEvery, compareDate.Month, es.weekNumber, getDayOfWeek(es.weekDay));
                    if (es.weekNumber == 5 && nextDate.Month != compareDate.Month)
                        nextDate = FindTheNthSpecificWeekday(compareDate.Year + recurEvery, compareDate.Month, es.weekNumber - 1, getDayOfWeek(es.weekDay));
                    compareDate = nextDate;
                }
                if (!es.noEndDate && compareDate > es.endDate)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears ScheduledStartDate and ScheduledEndDate on the Change# record. Save errors and
        /// exceptions both come back as success "false" with an info message, not as an exception.
        /// </summary>
        public static string deleteSchedule(string changeRecId, ISessionContext context)
        {
            global::DataLayer.ExecuteAction action = new global::DataLayer.ExecuteAction();
            DataLayer.SaveResponseErrors errors = new DataLayer.SaveResponseErrors();
            JSObject result = new JSObject();

            try
            {
                using (var trans = new ObjectTransaction(context))
                {
                    Dictionary<string, object> keyValues = new Dictionary<string, object>();

                    keyValues.Add("LastModBy", context.LoginID());
                    keyValues.Add("LastModDateTime", DateTime.UtcNow);
                    keyValues.Add("ScheduledEndDate", null);
                    keyValues.Add("ScheduledStartDate", null);
                    trans.AddUpdate("Change#", changeRecId, keyValues, errors);

                    trans.ExecuteAndCommit(errors, action);
                    if (errors.HasErrors())
                    {
                        result["success"] = "false";
                        result["info"] = errors.GetMessageText();
                    }
                    else
                    {
                        result["success"] = "true";
                    }
                }
            }
            catch (Exception ex)
            {
                result["success"] = "false";
                result["info"] = ex.Message;
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns true when the user lacks update rights on either scheduled date field, so
        /// editing needs both rights.
        /// </summary>
        public static bool isReadOnlyView(ISessionContext context)
        {
            if (!DataLayer.Security.Authorization.HasFieldRight(context, "Change#", "ScheduledStartDate", DataLayer.SecurityRight.Update)
                || !DataLayer.Security.Authorization.HasFieldRight(context, "Change#", "ScheduledEndDate", DataLayer.SecurityRight.Update))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the time-zone table into a name→offset map on first use; later callers get the
        /// cached map without locking.
        /// </summary>
        private static Dictionary<string, int> GetTimezones(ISessionContext sessionContext)
        {
            // Double-checked locking: the outer check avoids the lock once the map is loaded, and
            // the inner check stops a second thread from loading it again.
            if (timezones == null)
            {
                lock (Lock)
                {
                    if (timezones == null)
                    {
                        var _timezones = new Dictionary<string, int>();
                        var table_TimeZones = new DataLayer.ObjectQuery(sessionContext);
                        var tmz = table_TimeZones.AddTable("BRADALIN_TimeZone_IANA#");
                        table_TimeZones.AddFields(tmz.TableKey, "TimezoneId", "Offset");
                        using (table_TimeZones.Connection = new Connection(sessionContext))
                        {
                            foreach (DataLayer.Record tmz_record in table_TimeZones)
                            {
                                string name = tmz_record.of[tmz.TableKey, "TimezoneId"].FetchString();
                                int offSet = tmz_record.of[tmz.TableKey, "Offset"].FetchInt() ?? 0;
                                // Duplicate zone names keep their first offset, and a null offset
                                // is stored as 0.
                                if (!_timezones.ContainsKey(name))
                                {
                                    _timezones.Add(name, offSet);
                                }
                            }
                        }
                        // The static field is assigned only after the map is fully built, so
                        // readers outside the lock never see a partly filled dictionary.
                        timezones = new Dictionary<string, int>(_timezones);
                    }
                }
            }
            return timezones;
        }
    }

}
