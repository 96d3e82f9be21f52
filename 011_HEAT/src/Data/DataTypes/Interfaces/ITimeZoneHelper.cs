/*
 * Defines time zone lookups: listing IANA ids, resolving an id to TimeZoneInfo, and mapping IANA
 * ids to Windows ids.
 */
using System;
using System.Collections.Generic;

namespace HEAT.Data.DataTypes.Interfaces
{
    public interface ITimeZoneHelper
    {
        IEnumerable<string> GetAllIANATimeZones();

        TimeZoneInfo GetTimeZoneInfo(string timeZoneId);

        string ConvertIANAToWindowsTimeZone(string timeZoneId);
    }
}
