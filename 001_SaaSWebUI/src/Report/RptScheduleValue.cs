/*
 * Converts SSRS ScheduleDefinition XML to and from a simple recurrence model and shifts start
 * times between the server's local zone and a client zone. ConvertMatchData parses, and its
 * overload also moves the start into the client zone. GetMatchData builds XML after converting the
 * start back to server time, while GetDSTMatchData builds it from the start as stored.
 * UpdateMatchData corrects a start for daylight saving changes and accumulates the correction in
 * the caller's dstShift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DataLayer;

namespace SaaS.WebUI.Report
{
    [Serializable]
    public class RptScheduleValue
    {
        /// <summary>
        /// Every element written gets this namespace. Parsing matches local names only, so the
        /// input's namespace is not checked.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/2006/03/15/reporting/reportingservices";
        /// <summary>
        /// Fixes which day names are accepted and the order in which they are written in
        /// WeeklyRecurrence.
        /// </summary>
        private static readonly string[] WeekDays = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

        public string ScheduleId { get; set; }

        public string Timezone { get; set; }

        public ScheduleRecurrence Recurrence { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Defaults to 1. Parsing and building both raise anything below 1 to 1.
        /// </summary>
        public int Interval { get; set; } = 1;

        public List<string> DaysOfWeek { get; set; } = new List<string>();

        public string DaysOfMonth { get; set; }

        /// <summary>
        /// Returns the enum name, with None for an empty schedule.
        /// </summary>
        public static string GetRecurrenceType(string schedule)
        {
            if (string.IsNullOrEmpty(schedule))
            {
                return ScheduleRecurrence.None.ToString();
            }

            return ConvertMatchData(schedule).Recurrence.ToString();
        }

        /// <summary>
        /// The first recurrence element found, checked in the order Minute, Daily, Weekly, Monthly,
        /// sets the type. A start with no recurrence element means Once, and nothing at all means
        /// None. Malformed XML makes XElement.Parse throw.
        /// </summary>
        public static RptScheduleValue ConvertMatchData(string matchData)
        {
            var result = new RptScheduleValue { Recurrence = ScheduleRecurrence.None };
            if (string.IsNullOrEmpty(matchData))
            {
                return result;
            }

            var root = XElement.Parse(matchData);
            var start = Child(root, "StartDateTime");
            if (start != null)
            {
                // RoundtripKind keeps a trailing Z as Utc kind. A value with no zone designator
                // stays Unspecified.
                result.StartDateTime = DateTime.Parse(start.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            var end = Child(root, "EndDate");
            if (end != null)
            {
                result.EndDate = DateTime.Parse(end.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            XElement pattern;
            if ((pattern = Child(root, "MinuteRecurrence")) != null)
            {
                result.Recurrence = ScheduleRecurrence.Hourly;
                // Minutes become whole hours by integer division: 120 gives 2, 90 gives 1, and 30
                // gives 0, which is raised to 1. A missing interval parses as 1 and also ends as
                // 1.
                result.Interval = Math.Max(1, ParseInt(Child(pattern, "MinutesInterval")) / 60);
            }
            else if ((pattern = Child(root, "DailyRecurrence")) != null)
            {
                result.Recurrence = ScheduleRecurrence.Daily;
                result.Interval = ParseInt(Child(pattern, "DaysInterval"));
            }
            else if ((pattern = Child(root, "WeeklyRecurrence")) != null)
            {
                result.Recurrence = ScheduleRecurrence.Weekly;
                result.Interval = ParseInt(Child(pattern, "WeeksInterval"));
                var days = Child(pattern, "DaysOfWeek");
                if (days != null)
                {
                    // Keeps the day elements whose text is "true", in any case, and stores their
                    // local names, such as Monday.
                    result.DaysOfWeek = days.Elements()
                        .Where(e => string.Equals(e.Value, "true", StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.Name.LocalName)
                        .ToList();
                }
            }
            else if ((pattern = Child(root, "MonthlyRecurrence")) != null)
            {
                result.Recurrence = ScheduleRecurrence.Monthly;
                // The day list is kept as raw text; the builder writes it back unchanged.
                result.DaysOfMonth = Child(pattern, "Days")?.Value;
            }
            else if (start != null)
            {
                result.Recurrence = ScheduleRecurrence.Once;
            }

            if (result.Interval < 1)
            {
                result.Interval = 1;
            }

            return result;
        }

        /// <summary>
        /// For any recurrence other than None, the start is converted from server-local time to the
        /// client zone and then moved back by dstShift hours. For example, a dstShift of 1 gives a
        /// start one hour earlier.
        /// </summary>
        public static RptScheduleValue ConvertMatchData(string matchData, ISessionContext sessionContext, string timezone, bool dst, bool serverDst, int? dstShift)
        {
            var result = ConvertMatchData(matchData);
            if (result.Recurrence != ScheduleRecurrence.None)
            {
                result.StartDateTime = ToClient(result.StartDateTime, timezone).AddHours(-(dstShift ?? 0));
            }

            result.Timezone = timezone;
            return result;
        }

        /// <summary>
        /// The shift is (client DST now − stored dst) − (server DST now − stored serverDst). For
        /// example, a client zone that has entered DST while the server has not gives 1. The start
        /// then moves an hour earlier and dstShift grows by 1. The start is not moved into the
        /// client zone here.
        /// </summary>
        public static RptScheduleValue UpdateMatchData(string matchData, ISessionContext sessionContext, string timezone, bool dst, bool serverDst, ref int? dstShift)
        {
            var result = ConvertMatchData(matchData);
            var now = DateTime.Now;
            var clientDst = !string.IsNullOrEmpty(timezone) && DateTimeConversions.GetTimeZoneInfo(timezone).IsDaylightSavingTime(now);
            var localDst = TimeZoneInfo.Local.IsDaylightSavingTime(now);
            var shift = ((clientDst ? 1 : 0) - (dst ? 1 : 0)) - ((localDst ? 1 : 0) - (serverDst ? 1 : 0));
            if (shift != 0)
            {
                result.StartDateTime = result.StartDateTime.AddHours(-shift);
                dstShift = (dstShift ?? 0) + shift;
            }

            result.Timezone = timezone;
            return result;
        }

        /// <summary>
        /// Converts the start from the schedule's zone to server-local time, then builds the XML.
        /// </summary>
        public string GetMatchData(RptScheduleValue schedule, ISessionContext sessionContext)
        {
            var start = FromClient(schedule.StartDateTime, schedule.Timezone);
            return BuildMatchData(schedule, start);
        }

        /// <summary>
        /// Builds the XML with the start exactly as stored, with no zone conversion.
        /// </summary>
        public string GetDSTMatchData(RptScheduleValue schedule, ISessionContext sessionContext)
        {
            return BuildMatchData(schedule, schedule.StartDateTime);
        }

        /// <summary>
        /// The start is written in "s" form, which carries no zone designator. Hourly intervals
        /// become minutes, so 3 gives 180. Weekly days are normalised to the WeekDays spelling and
        /// order, and unknown names are dropped. Monthly falls back to the start's day number. None
        /// and Once add no recurrence element, so both read back as Once.
        /// </summary>
        private static string BuildMatchData(RptScheduleValue schedule, DateTime start)
        {
            var root = new XElement(Ns + "ScheduleDefinition",
                new XElement(Ns + "StartDateTime", start.ToString("s", CultureInfo.InvariantCulture)));
            if (schedule.EndDate.HasValue)
            {
                root.Add(new XElement(Ns + "EndDate", schedule.EndDate.Value.ToString("s", CultureInfo.InvariantCulture)));
            }

            var interval = Math.Max(1, schedule.Interval);
            switch (schedule.Recurrence)
            {
                case ScheduleRecurrence.Hourly:
                    root.Add(new XElement(Ns + "MinuteRecurrence", new XElement(Ns + "MinutesInterval", interval * 60)));
                    break;
                case ScheduleRecurrence.Daily:
                    root.Add(new XElement(Ns + "DailyRecurrence", new XElement(Ns + "DaysInterval", interval)));
                    break;
                case ScheduleRecurrence.Weekly:
                    var days = schedule.DaysOfWeek ?? new List<string>();
                    root.Add(new XElement(Ns + "WeeklyRecurrence",
                        new XElement(Ns + "WeeksInterval", interval),
                        new XElement(Ns + "DaysOfWeek", WeekDays
                            .Where(d => days.Contains(d, StringComparer.OrdinalIgnoreCase))
                            .Select(d => new XElement(Ns + d, "true")))));
                    break;
                case ScheduleRecurrence.Monthly:
                    root.Add(new XElement(Ns + "MonthlyRecurrence",
                        new XElement(Ns + "Days", string.IsNullOrEmpty(schedule.DaysOfMonth) ? start.Day.ToString(CultureInfo.InvariantCulture) : schedule.DaysOfMonth)));
                    break;
            }

            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// An empty zone returns the time unchanged. The Kind is reset to Unspecified because
        /// ConvertTime throws when the Kind disagrees with the source zone. A time that does not
        /// exist in the source zone also throws.
        /// </summary>
        private static DateTime ToClient(DateTime serverTime, string timezone)
        {
            if (string.IsNullOrEmpty(timezone))
            {
                return serverTime;
            }

            var local = DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTime(local, TimeZoneInfo.Local, DateTimeConversions.GetTimeZoneInfo(timezone));
        }

        /// <summary>
        /// The reverse of ToClient: client zone to the server's local zone, with the same Kind
        /// reset and the same throwing rules.
        /// </summary>
        private static DateTime FromClient(DateTime clientTime, string timezone)
        {
            if (string.IsNullOrEmpty(timezone))
            {
                return clientTime;
            }

            var local = DateTime.SpecifyKind(clientTime, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTime(local, DateTimeConversions.GetTimeZoneInfo(timezone), TimeZoneInfo.Local);
        }

        /// <summary>
        /// Matches by local name, ignoring namespace, and returns the first direct child found or
        /// null.
        /// </summary>
        private static XElement Child(XElement parent, string name)
        {
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        /// <summary>
        /// A missing element or non-integer text gives 1, which keeps every interval at least 1.
        /// </summary>
        private static int ParseInt(XElement element)
        {
            int value;
            return element != null && int.TryParse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 1;
        }
    }
}
