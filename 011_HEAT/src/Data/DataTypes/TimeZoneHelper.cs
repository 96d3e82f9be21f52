/*
 * Implements ITimeZoneHelper by passing each call straight to the matching static
 * DateTimeConversions method, with no caching or checks of its own; results and failures are
 * whatever DateTimeConversions produces.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.Data.DataTypes.Interfaces;

namespace HEAT.Data.DataTypes
{
    public class TimeZoneHelper : ITimeZoneHelper
    {
        public IEnumerable<string> GetAllIANATimeZones()
        {
            return DateTimeConversions.GetAllIANATimeZones();
        }

        public TimeZoneInfo GetTimeZoneInfo(string timeZoneId)
        {
            return DateTimeConversions.GetTimeZoneInfoForIANAOrWindowsId(timeZoneId);
        }

        public string ConvertIANAToWindowsTimeZone(string timeZoneId)
        {
            return DateTimeConversions.TryGetWindowsTimeZone(timeZoneId);
        }
    }
}
