/*
 * Lists the machine's system time zones with their standard offset in whole minutes, ignoring
 * daylight saving: UTC+05:30 gives 330. id and windowsId both carry the system id.
 */
namespace SaaS.WebUI.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class HoursOfOperation
    {
        public IEnumerable<TimeZoneData> GetTimeZones()
        {
            return TimeZoneInfo.GetSystemTimeZones()
                .Select(tz => new TimeZoneData
                {
                    id = tz.Id,
                    name = tz.DisplayName,
                    offset = (int)tz.BaseUtcOffset.TotalMinutes,
                    windowsId = tz.Id
                })
                .ToList();
        }
    }
}
