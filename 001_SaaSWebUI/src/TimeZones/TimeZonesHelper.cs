/*
 * Builds lists of IANA time zones from the injected helper, with each zone's base UTC offset in
 * minutes, and sorts them by offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.Data.DataTypes;
using HEAT.Data.DataTypes.Interfaces;
using static HEAT.Form.FormServiceController;
using static SaaS.WebUI.Services.HoursOfOperation;

namespace SaaS.WebUI.TimeZones
{
    public class TimeZonesHelper
    {
        private readonly ITimeZoneHelper _timeZoneHelper;

        public TimeZonesHelper(ITimeZoneHelper timeZoneHelper) 
        {
            _timeZoneHelper = timeZoneHelper;
        }

        public IEnumerable<TimezoneRecord> GetTimeZoneRecords()
        {
            List<TimezoneRecord> timeZones = new List<TimezoneRecord>();

            foreach (var timeZone in _timeZoneHelper.GetAllIANATimeZones())
            {
                TimezoneRecord tz = new TimezoneRecord();

                tz.TimezoneId = timeZone;
                tz.DisplayName = timeZone;
                // BaseUtcOffset ignores daylight saving, so +05:30 gives 330.
                tz.TimeDiff = (int)_timeZoneHelper.GetTimeZoneInfo(timeZone).BaseUtcOffset.TotalMinutes;

                timeZones.Add(tz);
            }

            // Zones with equal offsets are ordered by IANA id.
            return timeZones.OrderBy(t => t.TimeDiff).ThenBy(t => t.TimezoneId).ToList();
        }

        public List<TimeZoneData> GetTimeZoneData()
        {
            List<TimeZoneData> timeZones = new List<TimeZoneData>();


            foreach (var timeZone in _timeZoneHelper.GetAllIANATimeZones())
            {
                TimeZoneData tzp = new TimeZoneData
                {
                    id = timeZone,
                    offset = (int)_timeZoneHelper.GetTimeZoneInfo(timeZone).BaseUtcOffset.TotalMinutes
                };

                TimeSpan span = new TimeSpan(0, tzp.offset, 0);
                // Formatting "hh\:mm" drops the sign, so it is added here. An offset of -300 gives
                // "(UTC -05:00) - id", 330 gives "(UTC 05:30) - id", and 0 gives "(UTC) - id".
                string timePrefix = tzp.offset < 0 ? "-" : "";

                var timezoneValue = timePrefix + span.ToString(@"hh\:mm");
                tzp.name = tzp.offset == 0 ? $"(UTC) - {tzp.id}" : $"(UTC {timezoneValue}) - {tzp.id}";
                tzp.windowsId = _timeZoneHelper.ConvertIANAToWindowsTimeZone(timeZone);
                timeZones.Add(tzp);
            }
         
            // Ties are broken by Windows id, not IANA id as in GetTimeZoneRecords.
            return timeZones.OrderBy(t => t.offset).ThenBy(t => t.windowsId).ToList();
        }
    }
}
