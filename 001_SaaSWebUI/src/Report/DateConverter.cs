/*
 * Converts a server time to the session's client time. Local or Unspecified values are first moved
 * to UTC by ToUniversalTime, which treats Unspecified as local.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.Report
{
    public static class DateConverter
    {
        public static DateTime ConvertToClientTime(DateTime serverTime, ISessionContext sessionContext)
        {
            var utc = serverTime.Kind == DateTimeKind.Utc ? serverTime : serverTime.ToUniversalTime();
            return utc.ToLocal(sessionContext);
        }
    }
}
