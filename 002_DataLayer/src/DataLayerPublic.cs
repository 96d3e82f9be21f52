using NORLANIA.ServiceManager.DataLayer.QuerySyntax;
using DataLayer;
using DataLayer.Exceptions;
using DataLayer.Workflow;
using DataTypes;
using HEAT.Cache;
using MOSS;
using Newtonsoft.Json.Linq;
using ServiceManager.JsonReadWrite.Business;
using ServiceManager.JsonWriter;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Service.Common.Extensions;
using ServiceManager.Shared.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using DataLayer.JournalChangeLogger;
using DataLayer.KnowledgeCategories;
using ServiceManager.JsonReadWrite.Metrics;
using ServiceManager.MetaDataDefinition;
using HEAT.Cache.Configuration;

namespace DataLayer
{
    public class HopListItem
    {
        public string id;
        public string name;
        public string timeZone;
        public DateTime? lastModDateTime;
        public long hopDuration;
    }
}

namespace DataLayer
{
    /// <summary>
    /// Parses a HOP iCalendar definition, provides work calendar
    /// </summary>
    class HOPschedule
    {
        class Parser
        {
            public bool Open;
            public iCalendarParser iCalendarParser;
            public List<SingleEvent> SingleEvents;
            private string _TimeZoneId;
            public string TimeZoneId
            {
                get
                {
                    return _TimeZoneId;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        _TimeZoneId = value;
                        return;
                    }

                    if (DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(value, false) != null)
                    {
                        _TimeZoneId = value;
                        return;
                    }

                    foreach (var timeZone in TimeZoneInfo.GetSystemTimeZones())
                    {
                        if (timeZone.Id.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(timeZone.Id, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _TimeZoneId = timeZone.Id;
                            return;
                        }
                    }

                    _TimeZoneId = TimeZoneInfo.Local.Id;
                }
            }
        }
        HOPdefinition m_hopDef;
        List<Parser> m_arrParser = new List<Parser>();

        public HOPschedule(HOPdefinition hopDef)
        {
            m_hopDef = hopDef;
            GetParsers();
        }

        private void GetParsers()
        {
            if (m_arrParser.Count > 0)
                return;

            foreach (HOPdefinition.Schedule schedule in m_hopDef.Schedules)
            {
                Parser parser = new Parser();
                parser.Open = schedule.Open;
                parser.TimeZoneId = m_hopDef.TimeZoneId;
                if (schedule.Calendar != null)
                    parser.iCalendarParser = new iCalendarParser(schedule.Calendar);
                else if (schedule.RecurringEvent != null)
                    parser.iCalendarParser = new iCalendarParser(schedule.RecurringEvent);
                else if (schedule.SingleEvents != null)
                    parser.SingleEvents = schedule.SingleEvents;
                else
                    throw new ApplicationException(S._S("Incorrect Hours of Operation definition"));
                m_arrParser.Add(parser);
            }
        }

        public TimePeriodArray GetSchedule(DateTime utcStartDateTime, DateTime utcEndDateTime, bool useHopTimeZone)
        {
            if (utcStartDateTime.Kind != DateTimeKind.Utc || utcEndDateTime.Kind != DateTimeKind.Utc)
                throw new ApplicationException(S._S("HOPschedule::GetSchedule: Incorrect DateTime kind"));

            TimePeriodArray finalArr = new TimePeriodArray();
            foreach (Parser parser in m_arrParser)
            {
                List<TimePeriod> arr;
                if (parser.iCalendarParser != null)
                {
                    arr = parser.iCalendarParser.GetOccurences(utcStartDateTime, utcEndDateTime);
                }
                else
                {
                    arr = new List<TimePeriod>();
                    parser.SingleEvents.ForEach(
                        delegate (SingleEvent evt)
                        {
                            arr.Add(new TimePeriod { StartTime = evt.DTStart, EndTime = evt.DTEnd });
                        });
                }

                if (parser.TimeZoneId != null & useHopTimeZone)
                {
                    TimeZoneInfo hopTimeZone = DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(parser.TimeZoneId);
                    foreach (TimePeriod period in arr)
                    {
                        DateTime startTime = DateTime.SpecifyKind(period.StartTime, DateTimeKind.Unspecified);
                        DateTime endTime = DateTime.SpecifyKind(period.EndTime, DateTimeKind.Unspecified);

                        //check that startTime and endTime is in actually present timezone before ConvertTime.
                        //For example 2:30 AM does not exsit on 10 March when daylight saving happens in New York.
                        //In that case we need to add the transition duration (usually 1 hour) to startTime or endTime.
                        //Once we fix the startTime or endTime, ConvertTime works fine and in our usecase that will clock start or clock end.
                        if (hopTimeZone.IsInvalidTime(startTime))
                            startTime = startTime.AddHours(1);

                        if (hopTimeZone.IsInvalidTime(endTime))
                            endTime = endTime.AddHours(1);

                        DateTime utcStartTime = TimeZoneInfo.ConvertTime(startTime, hopTimeZone, TimeZoneInfo.Utc);
                        DateTime utcEndTime = TimeZoneInfo.ConvertTime(endTime, hopTimeZone, TimeZoneInfo.Utc);

                        period.SetStartAndEndTime(utcStartTime, utcEndTime);
                    }
                }

                foreach (TimePeriod e in arr)
                {
                    if (parser.Open)
                        finalArr.AddPeriod(e);
                    else
                        finalArr.DeletePeriod(e);
                }
            }
            //At this point, the returned dates are within the range specified. Clip it to the specified range and return
            finalArr.DeletePeriod(new TimePeriod { StartTime = DateTime.MinValue, EndTime = utcStartDateTime });
            finalArr.DeletePeriod(new TimePeriod { StartTime = utcEndDateTime, EndTime = DateTime.MaxValue });

            return finalArr;
        }
      
        /// <summary>
        /// Enumerates the schedule periods starting from utcStartDateTime, forwards or in reverse.
        /// </summary>
        /// <param name="utcStartDateTime"></param>
        /// <returns>Returns the schedule in chunks of 100 days,
        /// or 366 days if the highest frequency of the definition is yearly, until a chunk has no periods.
        /// </returns>
        public IEnumerable<TimePeriod> GetScheduleEnum(DateTime utcStartDateTime, bool isMovingReverse = false)
        {
            if (utcStartDateTime.Kind != DateTimeKind.Utc)
                throw new ApplicationException(S._S("HOPschedule::GetScheduleEnum: Incorrect DateTime kind"));

            int nDays = m_hopDef.GetHighestFrequency() == FrequencyType.Yearly ? 366 : 100;

            DateTime utcEndDateTime;
            if (!isMovingReverse)
            {
                while (true)
                {
                    utcEndDateTime = utcStartDateTime.AddDays(nDays);
                    TimePeriodArray schedule = GetSchedule(utcStartDateTime, utcEndDateTime, true);
                    IList<TimePeriod> arrPeriod = schedule.GetPeriods();
                    if (arrPeriod.Count == 0)
                        break;
                    for (int i = 0; i < arrPeriod.Count; ++i)
                        yield return arrPeriod[i];
                    utcStartDateTime = utcEndDateTime;
                }
            }
            else
            {
                while (true)
                {
                    utcEndDateTime = utcStartDateTime.AddDays(-nDays);
                    TimePeriodArray schedule = GetSchedule(utcEndDateTime, utcStartDateTime, true);
                    IList<TimePeriod> arrPeriod = schedule.GetPeriods();
                    if (arrPeriod.Count == 0)
                        break;
                    for (int i = arrPeriod.Count - 1; i >= 0; --i)
                        yield return arrPeriod[i];
                    utcStartDateTime = utcEndDateTime;
                }
            }
        }

        /// <summary>
        /// Finds the first working day starting from the specified utcStartDateTime by adding workingDays if workingDays is positive or substracting them if workingDays is negative.
        /// The code returns an endtime if the schedule has multiple periods for a particular date and the endtime (for the last period) is falling before the utcStartDateTime.
        /// </summary>
        /// <param name="utcStartDateTime">DateTime in UTC</param>
        /// <param name="workingDays">Working days to be added/substracted</param>
        /// <returns></returns>
        public DateTime? GetNthWorkingDay(DateTime utcStartDateTime, int workingDays)
        {
            if (utcStartDateTime.Kind != DateTimeKind.Utc)
                throw new ApplicationException(S._S("HOPschedule::FindNthWorkingDay: Incorrect DateTime kind"));

            var hopTimeZoneInfo = DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(m_hopDef.TimeZoneId);

            var schedulePeriods = GetWorkingDayPeriods(utcStartDateTime, hopTimeZoneInfo, false).GetEnumerator();
            if (schedulePeriods.MoveNext() == false)
            {
                return null;
            }

            if (utcStartDateTime < schedulePeriods.Current.StartTime)
            {
                utcStartDateTime = schedulePeriods.Current.StartTime;
            }

            if (workingDays == 0)
            {
                return utcStartDateTime;
            }
            if (workingDays < 0)
            {
                schedulePeriods = GetWorkingDayPeriods(utcStartDateTime, hopTimeZoneInfo, true).GetEnumerator();
            }

            var starteHopTime = TimeZoneInfo.ConvertTimeFromUtc(utcStartDateTime, hopTimeZoneInfo);
            var hopDateTime = starteHopTime.Date;

            var calculatedIncrementDays = 0;
            while (calculatedIncrementDays < Math.Abs(workingDays) && schedulePeriods.MoveNext())
            {
                var periodHopDate = GetPeriodHopDate(schedulePeriods.Current, hopTimeZoneInfo);

                if (periodHopDate == hopDateTime)
                {
                    continue;
                }

                hopDateTime = periodHopDate;
                calculatedIncrementDays++;
            }

            if (calculatedIncrementDays < Math.Abs(workingDays))
            {
                return null;
            }

            var hopResultTime = hopDateTime.Add(starteHopTime.TimeOfDay);
            if (hopTimeZoneInfo.IsInvalidTime(hopResultTime))
                hopResultTime = hopResultTime.AddHours(1);

            var utcResult = TimeZoneInfo.ConvertTimeToUtc(hopResultTime, hopTimeZoneInfo);

            var hopDatePeriods = GetAllPeriodsForHopDate(schedulePeriods, hopTimeZoneInfo);

            if (hopDatePeriods.Any(p => utcResult >= p.StartTime && utcResult <= p.EndTime))
            {
                return utcResult;
            }
            else
            {
                var hopDateLastPeriodEndTime = hopDatePeriods.Last().EndTime;
                return utcResult > hopDateLastPeriodEndTime
                    ? hopDateLastPeriodEndTime
                    : hopDatePeriods.First(p => p.StartTime > utcResult).StartTime;
            }   
        }

        /// <summary>
        /// Private helper method that returns subsequent schedule periods split by hop days starting with the period including utcStartTime.
        /// </summary>
        /// <param name="utcStartDateTime">Start DateTime of the first period</param>
        /// <param name="hopTimeZoneInfo">Hop time zone</param>
        /// <returns></returns>
        IEnumerable<TimePeriod> GetWorkingDayPeriods(DateTime utcStartDateTime, TimeZoneInfo hopTimeZoneInfo, bool isMovingReverse)
        {
            return GetScheduleEnum(utcStartDateTime, isMovingReverse)
                 .SelectMany(period =>
                 {
                     var currentPeriodHopDates = SplitPeriodIntoHopDays(period, hopTimeZoneInfo);

                     return isMovingReverse ? currentPeriodHopDates.Reverse() : currentPeriodHopDates;
                 });
        }

        /// <summary>
        /// Private helper method that splits a given period into sub periods - each sub period includes continuous time intervals during the same hop HopDate.
        /// </summary>
        /// <param name="period"></param>
        /// <param name="hopTimeZoneInfo"></param>
        /// <returns></returns>
        IEnumerable<TimePeriod> SplitPeriodIntoHopDays(TimePeriod period, TimeZoneInfo hopTimeZoneInfo)
        {
            var currentUtcPeriodStart = period.StartTime;

            var nextHopDate = GetPeriodHopDate(period, hopTimeZoneInfo).AddDays(1);
            while (true)
            {
                var nextUtcPeriodEnd = TimeZoneInfo.ConvertTimeToUtc(nextHopDate, hopTimeZoneInfo);

                if (nextUtcPeriodEnd >= period.EndTime)
                {
                    yield return new TimePeriod
                    {
                        StartTime = currentUtcPeriodStart,
                        EndTime = period.EndTime
                    };
                    break;
                }
                yield return new TimePeriod
                {
                    StartTime = currentUtcPeriodStart,
                    EndTime = nextUtcPeriodEnd
                };

                currentUtcPeriodStart = nextUtcPeriodEnd;
                nextHopDate = nextHopDate.AddDays(1);
            }
        }

        /// <summary>
        /// Private helper method that returns a "hop date" of a given period. A "hop date" is the date of the period's start time in the hop time zone.
        /// </summary>
        /// <param name="period"></param>
        /// <param name="hopTimeZoneInfo"></param>
        /// <returns></returns>
        DateTime GetPeriodHopDate(TimePeriod period, TimeZoneInfo hopTimeZoneInfo)
        {
            var utcPeriodStartTimeInHopTimeZone = TimeZoneInfo.ConvertTimeFromUtc(period.StartTime, hopTimeZoneInfo);
            return utcPeriodStartTimeInHopTimeZone.Date;
        }

        /// <summary>
        /// Private helper method that returns all periods from an enumerator that all have the same hop date.
        /// Please note that input enumerator current position must be set to a first element with a given hop date.
        /// </summary>
        /// <param name="periods"></param>
        /// <param name="hopTimeZoneInfo"></param>
        /// <returns></returns>
        List<TimePeriod> GetAllPeriodsForHopDate(IEnumerator<TimePeriod> periods, TimeZoneInfo hopTimeZoneInfo)
        {
            var firstPeriod = periods.Current;
            var hopDate = GetPeriodHopDate(firstPeriod, hopTimeZoneInfo);

            var result = new List<TimePeriod> { firstPeriod };

            while (periods.MoveNext() && GetPeriodHopDate(periods.Current, hopTimeZoneInfo) == hopDate)
            {
                result.Add(periods.Current);
            }

            return result.OrderBy(p => p.StartTime).ToList();
        }
    }
}
