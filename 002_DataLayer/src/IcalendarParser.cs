/*
 * Builds an Ical.Net Calendar, either by parsing iCalendar text or from a RecurringEvent with a
 * single recurrence rule. It then expands every recurring item into TimePeriod occurrences
 * labelled as UTC for a requested window. The flag set by the constructor decides whether
 * occurrence start times are rebuilt from the event's own start time. ToCalDateTime is the single
 * conversion point from DateTime to CalDateTime, and it also sets the time zone id.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;
using System;
using System.Collections.Generic;
using System.IO;

namespace DataLayer
{
    public class iCalendarParser
    {
        private Calendar m_calendar;
        /// <summary>
        /// True for the string constructor and false for the RecurringEvent constructor. It is read
        /// only in GetOccurences.
        /// </summary>
        private bool m_bIsICalendarString;
        public iCalendarParser(string sICalendar)
        {
            var sr = new StringReader(sICalendar);

            m_calendar = Ical.Net.Calendar.Load(sr);
            m_bIsICalendarString = true;
        }
        public iCalendarParser(RecurringEvent recurringEvent)
        {
            m_calendar = RecurringEventToCalendar(recurringEvent);
            m_bIsICalendarString = false;
        }
        /// <summary>
        /// Both bounds must be UTC. The window is widened to whole days: the start moves to
        /// midnight two days earlier and the end to the next midnight. Example: a 10:30 start
        /// becomes 00:00 two days before, so the result can include periods outside the requested
        /// range.
        /// </summary>
        public List<TimePeriod> GetOccurences(DateTime utcStartDateTime, DateTime utcEndDateTime)
        {
            if (utcStartDateTime.Kind != DateTimeKind.Utc || utcEndDateTime.Kind != DateTimeKind.Utc)
            {
                throw new ApplicationException(TR.Get("iCalendarParser::GetOccurences: Incorrect DateTime kind"));
            }

            utcStartDateTime = utcStartDateTime.Date.AddDays(-2);
            utcEndDateTime = utcEndDateTime.Date.AddDays(1);

            var lstResult = new List<TimePeriod>();

            foreach (var calendarItem in m_calendar.RecurringItems)
            {
                List<Ical.Net.DataTypes.Period> periods = new List<Ical.Net.DataTypes.Period>();
                // Every recurring item is cast to CalendarEvent, and the cast throws for any other
                // component type.
                CalendarEvent eventItem = (CalendarEvent)calendarItem;

                // Occurrences are enumerated from the widened start and stop at the first one that
                // is not before the widened end.
                foreach (Occurrence occurrence in eventItem.GetOccurrences(ToCalDateTime(utcStartDateTime)).TakeWhileBefore(ToCalDateTime(utcEndDateTime)))
                {
                    periods.Add(occurrence.Period);
                }

                // Only for calendars built from a RecurringEvent. An all-day occurrence gets the
                // event's DtStart time of day and TzId when DtStart has a time, and every period
                // is then rebuilt to last the event's EffectiveDuration.
                if (!m_bIsICalendarString)
                {
                    for (int i = 0; i < periods.Count; i++)
                    {
                        CalDateTime startTime = periods[i].StartTime;
                        if (!(startTime.HasTime) && eventItem.DtStart.HasTime)
                        {
                            startTime = new CalDateTime(startTime.Year, startTime.Month, startTime.Day, eventItem.DtStart.Hour, eventItem.DtStart.Minute, eventItem.DtStart.Second, eventItem.DtStart.TzId);
                        }
                        periods[i] = new Ical.Net.DataTypes.Period(startTime, startTime.Add(eventItem.EffectiveDuration));
                    }
                }

                foreach (var p in periods)
                {
                    CalDateTime endTime = p.EffectiveEndTime;
                    // Periods with no end or with zero length are dropped. The CalDateTime values
                    // are relabelled as UTC without any zone conversion.
                    if (endTime is object && !p.StartTime.Equals(endTime))
                    {
                        lstResult.Add(new TimePeriod()
                        {
                            StartTime = DateTime.SpecifyKind(p.StartTime.Value, DateTimeKind.Utc),
                            EndTime = DateTime.SpecifyKind(endTime.Value, DateTimeKind.Utc)
                        });
                    }
                }
            }
            return lstResult;
        }
        /// <summary>
        /// Creates a calendar with one event that has a fixed summary, a fresh GUID as its Uid,
        /// DTStart and DTEnd as its bounds, and exactly one recurrence rule.
        /// </summary>
        private Calendar RecurringEventToCalendar(RecurringEvent recurringEvent)
        {
            Calendar calendar = new Ical.Net.Calendar();

            CalendarEvent evt1 = new CalendarEvent()
            {
                Summary = "evt1",
                DtStart = ToCalDateTime(recurringEvent.DTStart),
                DtEnd = ToCalDateTime(recurringEvent.DTEnd),
                Uid = Guid.NewGuid().ToString(),
                RecurrenceRules = new Ical.Net.DataTypes.RecurrencePattern[] {
					RecurrencePatternToParserFormat(recurringEvent.RRule)
				}
            };

            calendar.Events.Add(evt1);

            return calendar;
        }

        /// <summary>
        /// Copies Until and Count only when set, and skips every null By-list. Each day specifier
        /// contributes only its DayOfWeek, so its Num has no effect on the rule built here.
        /// </summary>
        private Ical.Net.DataTypes.RecurrencePattern RecurrencePatternToParserFormat(
            DataLayer.RecurrencePattern recurrencePattern)
        {
            Ical.Net.DataTypes.RecurrencePattern result = new Ical.Net.DataTypes.RecurrencePattern()
            {
                Frequency = ConvertFrequencyType(recurrencePattern.Frequency),
                Interval = recurrencePattern.Interval,
                FirstDayOfWeek = recurrencePattern.Wkst
            };

            if (recurrencePattern.Until != null)
            {
                result.Until = ToCalDateTime(recurrencePattern.Until.Value);
            }
            if (recurrencePattern.Count != null)
            {
                result.Count = recurrencePattern.Count.Value;
            }
            if (recurrencePattern.ByHour != null)
            {
                result.ByHour.AddRange(recurrencePattern.ByHour);
            }
            if (recurrencePattern.ByDay != null)
            {
                recurrencePattern.ByDay.ForEach((daySpecifier) =>
                {
                    result.ByDay.Add(new WeekDay() { DayOfWeek = daySpecifier.DayOfWeek });
                });
            }
            if (recurrencePattern.ByMonthDay != null)
            {
                result.ByMonthDay.AddRange(recurrencePattern.ByMonthDay);
            }
            if (recurrencePattern.ByYearDay != null)
            {
                result.ByYearDay.AddRange(recurrencePattern.ByYearDay);
            }
            if (recurrencePattern.ByWeekNo != null)
            {
                result.ByWeekNo.AddRange(recurrencePattern.ByWeekNo);
            }
            if (recurrencePattern.ByMonth != null)
            {
                result.ByMonth.AddRange(recurrencePattern.ByMonth);
            }
            if (recurrencePattern.BySetPos != null)
            {
                result.BySetPosition.AddRange(recurrencePattern.BySetPos);
            }
            return result;
        }

        /// <summary>
        /// Maps the five supported frequencies one to one. Any other value throws
        /// ApplicationException.
        /// </summary>
        private Ical.Net.FrequencyType ConvertFrequencyType(
            DataLayer.FrequencyType frequency)
        {
            switch (frequency)
            {
                case DataLayer.FrequencyType.Hourly:
                    return Ical.Net.FrequencyType.Hourly;
                case DataLayer.FrequencyType.Daily:
                    return Ical.Net.FrequencyType.Daily;
                case DataLayer.FrequencyType.Weekly:
                    return Ical.Net.FrequencyType.Weekly;
                case DataLayer.FrequencyType.Monthly:
                    return Ical.Net.FrequencyType.Monthly;
                case DataLayer.FrequencyType.Yearly:
                    return Ical.Net.FrequencyType.Yearly;
                default:
                    throw new ApplicationException(TR.Get("ConvertFrequencyType: Unknown FrequencyType: {0}", frequency.ToString()));
            }
        }

        /// <summary>
        /// Drops the sub-second part. UTC values get the "UTC" time zone id, and any other kind
        /// gets a null id. Example: 10:30:15.750 UTC becomes 10:30:15 with id "UTC".
        /// </summary>
        private static CalDateTime ToCalDateTime(DateTime value)
        {
            return new CalDateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Kind == DateTimeKind.Utc ? "UTC" : null);
        }
    }
}
