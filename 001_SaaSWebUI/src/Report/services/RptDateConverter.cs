/*
 * Converts Reporting Services schedule definitions between a client time zone and the server's
 * local zone, and compensates for daylight-saving changes between the state the caller passes in
 * and the state now. Each entry point resolves the zone, with an empty or "none" name falling back
 * to the session's zone. It then checks whether the conversion moves the start onto another
 * calendar day, and if so rotates the selected weekdays of weekly and monthly day-of-week
 * recurrences by one day before rewriting start and end. The DST path reports the shift it applied
 * through a nullable counter, which RemoveShiftForClient uses to undo that shift.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace SaaS.WebUI.Report.services
{
    /// <summary>
    /// Every member is static and keeps no state between calls; results are written into the
    /// ScheduleDefinition passed in.
    /// </summary>
    public static class RptDateConverter
    {

        #region Public Methods

        /// <summary>
        /// Treats the schedule's times as client-zone times and rewrites them in place as server
        /// local times.
        /// </summary>
        public static void ConvertToLocal(DataLayer.ISessionContext context, ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, string timezone)
        {
            ConvertToLocalOrClient(context, sch, timezone, true);
        }

        /// <summary>
        /// Inverse of ConvertToLocal: the schedule's times are read as server local time and
        /// rewritten as client-zone times.
        /// </summary>
        public static void ConvertToClient(DataLayer.ISessionContext context, ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, string timezone)
        {
            ConvertToLocalOrClient(context, sch, timezone, false);
        }

        /// <summary>
        /// Reverses a DST shift counted by ConvertToDST. A positive count was added, so it is
        /// subtracted here, and a negative count is added back. Nothing happens when dstShift is
        /// null or the schedule has no recurrence item.
        /// </summary>
        public static void RemoveShiftForClient(DataLayer.ISessionContext context, ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, string tz, int? dstShift)
        {
            if (dstShift.HasValue && (sch.Item != null))
            {
                // An empty tz or the literal "none" falls back to the session's zone name.
                tz = (!string.IsNullOrEmpty(tz) && tz != "none") ? tz : context.TimezoneName();
                var tzinfo = DataLayer.DateTimeConversions.GetTimeZoneInfo(tz);
                TimeSpan deltatime;
                // The shift size is the DaylightDelta of the zone's last adjustment rule. If the
                // zone has no rules, the server zone's last rule is used, and if neither has rules
                // the shift is zero.
                deltatime = tzinfo.GetAdjustmentRules().Any() ? tzinfo.GetAdjustmentRules().Last().DaylightDelta : TimeZoneInfo.Local.GetAdjustmentRules().Any() ? TimeZoneInfo.Local.GetAdjustmentRules().Last().DaylightDelta : new TimeSpan(0);
                // Scales the delta by the magnitude of the count, so a count of -2 with a one-hour
                // delta adds two hours.
                deltatime = TimeSpan.FromTicks(deltatime.Ticks * Math.Abs(dstShift.Value));
                DateTime sschStdDt;
                if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence || sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence)
                {
                    // Trial result used only to see whether undoing the shift crosses midnight.
                    // For example, Tue 00:30 with a count of 1 becomes Mon 23:30, so the weekdays
                    // must move.
                    sschStdDt = ((dstShift ?? 0) > 0) ? sch.StartDateTime.Subtract(deltatime) : sch.StartDateTime.Add(deltatime);
                    if (sch.StartDateTime.Day != sschStdDt.Day)
                    {
                        // A later date means the weekdays move forward one day, and an earlier
                        // date means they move back.
                        var isFwd = sschStdDt.Date > sch.StartDateTime.Date;
                        ConvertSSRSWeekly(sch, isFwd);
                    }

                }
                // Kept before the start changes, because the end is rebuilt from the original
                // start's time of day.
                var orgDt = sch.StartDateTime;
                // DateTime.MinValue marks an unset start, which is left untouched.
                if (sch.StartDateTime != DateTime.MinValue)
                {
                    sch.StartDateTime = (dstShift ?? 0) > 0 ? sch.StartDateTime.Subtract(deltatime) : sch.StartDateTime.Add(deltatime);
                }
                if (sch.EndDateSpecified && sch.EndDate != DateTime.MinValue)
                {
                    // Joins the end's date with the original start's time through a string
                    // round-trip, so the result depends on the current culture's short date and
                    // time patterns.
                    sch.EndDate = Convert.ToDateTime(sch.EndDate.ToShortDateString() + " " + orgDt.ToShortTimeString());
                    sch.EndDate = (dstShift ?? 0) > 0 ? sch.EndDate.Subtract(deltatime) : sch.EndDate.Add(deltatime);
                }
            }
        }
        /// <summary>
        /// Applies the DST adjustment for the schedule and adds the number of delta steps applied
        /// to dstShift. The caller later passes that count to RemoveShiftForClient.
        /// </summary>
        public static void ConvertToDST(DataLayer.ISessionContext context, ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, string tz, bool dst, bool serverDst, ref int? dstShift)
        {
            if (sch.Item != null)
            {
                if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence || sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence)
                {
                    // This check runs before any time is changed because it compares the
                    // unconverted start against its converted value. It uses its own shift counter
                    // so that dstShift is not counted twice.
                    if (IsSSRSSchDSTDateConverionRequired(sch.StartDateTime, context, tz, dst, serverDst))
                    {
                        ConvertSSRSDSTWeekly(sch, sch.StartDateTime, context, tz, dst, serverDst);

                    }
                }
                // Shifts start and end and updates dstShift; the weekday rotation above has
                // already been done.
                ConvertDurationToDST(sch, context, tz, dst, serverDst, ref dstShift);
            }

        }

        #endregion


        #region Private Methods
        /// <summary>
        /// Shared body of ConvertToLocal and ConvertToClient. With a recurrence, the weekdays are
        /// rotated first and then start and end are converted. Without one, only a set
        /// StartDateTime is converted.
        /// </summary>
        private static void ConvertToLocalOrClient(DataLayer.ISessionContext context, ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, string timezone, bool toLocal)
        {
            if (sch.Item != null)
            {
                if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence || sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence)
                {
                    // Compares the start before and after conversion, so it has to run before
                    // ConvertDurationToLocal or ConvertDurationToClient change it.
                    if (IsSSRSSchDateConverionRequired(sch.StartDateTime, context, timezone, toLocal))
                    {
                        ConvertSSRSWeekly(sch, sch.StartDateTime, context, timezone, toLocal);

                    }
                }
                if (toLocal)
                    ConvertDurationToLocal(sch, context, timezone);
                else
                    ConvertDurationToClient(sch, context, timezone);
            }
            else if (sch.Item == null && sch.StartDateTime != DateTime.MinValue)
            {
                // A schedule without a recurrence item has no end date to adjust here, only its
                // start.
                sch.StartDateTime = toLocal ? ConvertToSSRSLocalTime(sch.StartDateTime, context, timezone) : ConvertSSRSToClientTime(sch.StartDateTime, context, timezone);
            }
        }

        /// <summary>
        /// Returns whether the client zone is in daylight time at the instant given in server local
        /// time. The resolved zone name is written back through tz.
        /// </summary>
        public static bool IsDaylightSavingTime(DataLayer.ISessionContext context, DateTime dateTime, ref string tz)
        {
            tz = (!string.IsNullOrEmpty(tz) && tz != "none") ? tz : context.TimezoneName();
            var tzinfo = DataLayer.DateTimeConversions.GetTimeZoneInfo(tz);
            DateTime dis = TimeZoneInfo.ConvertTime(dateTime, TimeZoneInfo.Local, tzinfo);
            return tzinfo.IsDaylightSavingTime(dis);
        }

        /// <summary>
        /// Reads dt as client-zone time, converts it to UTC, and then to the server's local time.
        /// </summary>
        private static DateTime ConvertToSSRSLocalTime(DateTime dt, DataLayer.ISessionContext context, string tz)
        {
            tz = (!string.IsNullOrEmpty(tz) && tz != "none") ? tz : context.TimezoneName();
            var tzinfo = DataLayer.DateTimeConversions.GetTimeZoneInfo(tz);
            var utcTime = DataLayer.DateTimeConversions.ToUtc(dt, context, tzinfo);
            return utcTime.ToLocalTime();
        }

        /// <summary>
        /// Reads dt as server local time through ToUniversalTime and converts that UTC instant into
        /// the client zone.
        /// </summary>
        private static DateTime ConvertSSRSToClientTime(DateTime dt, DataLayer.ISessionContext context, string tz)
        {
            tz = (!string.IsNullOrEmpty(tz) && tz != "none") ? tz : context.TimezoneName();
            var tzinfo = DataLayer.DateTimeConversions.GetTimeZoneInfo(tz);
            var dis = DataLayer.DateTimeConversions.ToLocal(dt.ToUniversalTime(), context, tzinfo);
            return dis;
        }

        /// <summary>
        /// Classifies the present moment by whether the client zone and the server zone are each
        /// observing DST right now.
        /// </summary>
        private static ClientServerDSTState GetCurrentCaseForDST(TimeZoneInfo tzinfo)
        {
            DateTime now= DateTime.Now;
            DateTime dis = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local, tzinfo);
            if (tzinfo.IsDaylightSavingTime(dis))
            {
                if (!TimeZoneInfo.Local.IsDaylightSavingTime(now))
                {
                    return ClientServerDSTState.DST_NoDST ;
                }
                else
                {
                    return ClientServerDSTState.DST_DST;
                }
            }
            else
            {
                if (!TimeZoneInfo.Local.IsDaylightSavingTime(now))
                {
                    return ClientServerDSTState.NoDST_NoDST;
                }
                else
                {
                    return ClientServerDSTState.NoDST_DST;
                }
            }
        }

        /// <summary>
        /// Builds the same classification from the caller's flags: clientWasInDST for the client
        /// half and serverHadDst for the server half.
        /// </summary>
        private static ClientServerDSTState GetPreviousCaseForDST(bool serverHadDst, bool clientWasInDST, TimeZoneInfo tzinfo)
        {

            if (clientWasInDST)
            {
                if (!serverHadDst)
                {
                    return ClientServerDSTState.DST_NoDST;
                }
                else
                {
                    return ClientServerDSTState.DST_DST;
                }
            }
            else
            {

                if (serverHadDst)
                {
                    return ClientServerDSTState.NoDST_DST;
                }
                else
                {

                    return ClientServerDSTState.NoDST_NoDST;

                }


            }

        }

        /// <summary>
        /// Compares the DST state given by the flags with the current one and moves dt by one
        /// daylight delta when they disagree. The direction of each step (+1 or -1) is added to
        /// dstShift.
        /// </summary>
        private static DateTime ConvertSSRSToDST(DateTime dt, DataLayer.ISessionContext context, string tz, bool dst, bool serverDST, ref int? dstShift)
        {
            int? _dstShift = null;
            tz = (!string.IsNullOrEmpty(tz) && tz != "none") ? tz : context.TimezoneName();
            var tzinfo = DataLayer.DateTimeConversions.GetTimeZoneInfo(tz);

            DateTime now = DateTime.Now;
            DateTime dis = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local, tzinfo);

            ClientServerDSTState currentCaseForDST, previousCaseForDST;

            currentCaseForDST = GetCurrentCaseForDST(tzinfo);
            previousCaseForDST = GetPreviousCaseForDST(serverDST, dst, tzinfo);
            TimeSpan deltatime;
            // The delta uses the same fallback as RemoveShiftForClient: the client zone's last
            // rule, then the server's last rule, then zero.
            deltatime = tzinfo.GetAdjustmentRules().Any() ? tzinfo.GetAdjustmentRules().Last().DaylightDelta : TimeZoneInfo.Local.GetAdjustmentRules().Any() ? TimeZoneInfo.Local.GetAdjustmentRules().Last().DaylightDelta : new TimeSpan(0);

            // If the previous state was matching (both in DST or neither), a client-only DST now
            // subtracts the delta and a server-only DST adds it. If the previous state was
            // mismatched and the current state matches, the earlier step is reversed. Every other
            // combination leaves dt unchanged and contributes no shift.
            switch (previousCaseForDST)
            {
                case ClientServerDSTState.DST_DST:
                case ClientServerDSTState.NoDST_NoDST:
                    if (currentCaseForDST == ClientServerDSTState.DST_NoDST)
                    {
                        dt = dt.Subtract(deltatime);
                        _dstShift = -1;
                    }
                    else if (currentCaseForDST == ClientServerDSTState.NoDST_DST)
                    {
                        dt = dt.Add(deltatime);
                        _dstShift = 1;
                    }
                    break;
                case ClientServerDSTState.DST_NoDST:
                    if (currentCaseForDST == ClientServerDSTState.DST_DST || currentCaseForDST == ClientServerDSTState.NoDST_NoDST)
                    {
                        dt = dt.Add(deltatime);
                        _dstShift = 1;
                    }
                    break;
                case ClientServerDSTState.NoDST_DST:
                    if (currentCaseForDST == ClientServerDSTState.DST_DST || currentCaseForDST == ClientServerDSTState.NoDST_NoDST)
                    {
                        dt = dt.Subtract(deltatime);
                        _dstShift = -1;
                    }
                    break;
            }

            // A null counter takes this call's result, which may itself be null. Otherwise the
            // step is added, so two -1 steps give -2.
            dstShift = dstShift == null ? _dstShift : dstShift = dstShift + (_dstShift ?? 0);

            return dt;
        }


        /// <summary>
        /// Converts the start to server local time and, when an end date is specified, rebuilds the
        /// end from its own date and the original start's time before converting it.
        /// </summary>
        private static void ConvertDurationToLocal(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, DataLayer.ISessionContext context, string timezone)
        {
            var orgDt = sch.StartDateTime;
            sch.StartDateTime = ConvertToSSRSLocalTime(sch.StartDateTime, context, timezone);
            if (sch.EndDateSpecified)
            {
                sch.EndDate = Convert.ToDateTime(sch.EndDate.ToShortDateString() + " " + orgDt.ToShortTimeString());
                sch.EndDate = ConvertToSSRSLocalTime(sch.EndDate, context, timezone);
            }
        }

        /// <summary>
        /// Client-direction counterpart of ConvertDurationToLocal; an unset start or end
        /// (DateTime.MinValue) is skipped.
        /// </summary>
        private static void ConvertDurationToClient(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, DataLayer.ISessionContext context, string timezone)
        {
            var orgDt = sch.StartDateTime;
            if (sch.StartDateTime != DateTime.MinValue)
            {
                sch.StartDateTime = ConvertSSRSToClientTime(sch.StartDateTime, context, timezone);
            }
            if (sch.EndDateSpecified && sch.EndDate != DateTime.MinValue)
            {
                sch.EndDate = Convert.ToDateTime(sch.EndDate.ToShortDateString() + " " + orgDt.ToShortTimeString());
                sch.EndDate = ConvertSSRSToClientTime(sch.EndDate, context, timezone);
            }
        }


        /// <summary>
        /// Applies the DST step to start and end. Only the start's step goes into the caller's
        /// dstShift unless no start was converted, in which case the end's result is used.
        /// </summary>
        private static void ConvertDurationToDST(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, DataLayer.ISessionContext context, string timezone, bool dst, bool serverDst, ref int? dstShift)
        {
            bool control = false;
            var orgDt = sch.StartDateTime;
            if (sch.StartDateTime != DateTime.MinValue)
            {
                sch.StartDateTime = ConvertSSRSToDST(sch.StartDateTime, context, timezone, dst, serverDst, ref dstShift);
                control = true;
            }
            if (sch.EndDateSpecified && sch.EndDate != DateTime.MinValue)
            {
                sch.EndDate = Convert.ToDateTime(sch.EndDate.ToShortDateString() + " " + orgDt.ToShortTimeString());
                // Copies the counter so the end's step does not add to the count already updated
                // for the start.
                int? _dstShift = dstShift;
                sch.EndDate = ConvertSSRSToDST(sch.EndDate, context, timezone, dst, serverDst, ref _dstShift);
                if (!control)
                    dstShift = _dstShift;

            }

        }

        /// <summary>
        ///Date Forward if schedule with date. Date Way if schedule with day
        /// dt is ssrs server base schedule datetime.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private static bool IsSSRSSchDateConverionRequired(DateTime dt, DataLayer.ISessionContext context, string tz, bool toLocal)
        {
            // Holds the converted value; it is compared by day only and is not necessarily UTC.
            DateTime utcDate;

            if (!toLocal)
            {
                utcDate = ConvertSSRSToClientTime(dt, context, tz);
            }
            else
            {
                utcDate = ConvertToSSRSLocalTime(dt, context, tz);
            }
            // True when the conversion lands on a different day of the month, for example 23:30
            // Mon becoming 01:30 Tue.
            return (dt.Day == utcDate.Day) ? false : true;
        }

        private static bool IsSSRSSchDSTDateConverionRequired(DateTime dt, DataLayer.ISessionContext context, string tz, bool dst, bool serverDst)
        {
            int? dstShift = null;
            // Uses a throwaway counter so that this check never changes the caller's count.
            DateTime utcDate = ConvertSSRSToDST(dt, context, tz, dst, serverDst, ref dstShift);


            return (dt.Day == utcDate.Day) ? false : true;
        }

        /// <summary>
        /// dt = convert ssrs schedule datetime at server base into utc datetime
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="context"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        private static bool IsSchSSRSDateForward(DateTime dt, DataLayer.ISessionContext context, string timezone, bool isLocal)
        {

            // Converts in the requested direction, so the result can be earlier or later than dt.
            var utc = isLocal ? ConvertToSSRSLocalTime(dt, context, timezone) : ConvertSSRSToClientTime(dt, context, timezone);
            // Returns false only when the converted date is earlier; the same date counts as
            // forward.
            return (utc.Date < dt.Date) ? false : true;
        }
        private static bool IsSchSSRSDSTDateForward(DateTime dt, DataLayer.ISessionContext context, string timezone, bool dst, bool serverDst)
        {
            int? dstShift = null;
            DateTime utcDate = ConvertSSRSToDST(dt, context, timezone, dst, serverDst, ref dstShift);

            return (utcDate.Date < dt.Date) ? false : true;
        }

        /// <summary>
        /// Works out the direction of the day change for a local or client conversion and rotates
        /// the weekdays to match.
        /// </summary>
        private static void ConvertSSRSWeekly(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, DateTime dt, DataLayer.ISessionContext context, string timezone, bool toLocal)
        {
            bool isForward = IsSchSSRSDateForward(dt, context, timezone, toLocal);
            ConvertSSRSWeekly(sch, isForward);
        }

        /// <summary>
        /// DST counterpart of the method above; the direction comes from a trial ConvertSSRSToDST
        /// call.
        /// </summary>
        private static void ConvertSSRSDSTWeekly(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, DateTime dt, DataLayer.ISessionContext context, string timezone, bool dst, bool serverDst)
        {
            bool isForward = IsSchSSRSDSTDateForward(dt, context, timezone, dst, serverDst);
            ConvertSSRSWeekly(sch, isForward);

        }

        /// <summary>
        /// Moves every selected weekday one day forward or back, wrapping Saturday to Sunday and
        /// Sunday to Saturday. For example, Mon+Fri forward gives Tue+Sat. sch.Item must be a
        /// WeeklyRecurrence or MonthlyDOWRecurrence; each caller here checks this before calling.
        /// </summary>
        public static void ConvertSSRSWeekly(ServiceManager.SSRS.RptProvisioning.ReportServices.ScheduleDefinition sch, bool isForward)
        {
            ServiceManager.SSRS.RptProvisioning.ReportServices.DaysOfWeekSelector selected = null;

            if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence)
            {
                selected = (sch.Item as ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence).DaysOfWeek;
            }
            else if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence)
            {
                selected = (sch.Item as ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence).DaysOfWeek;
            }

            // A fresh selector is filled instead of editing the old one, so reading the old days
            // is never affected by days already moved.
            var newSelected = new ServiceManager.SSRS.RptProvisioning.ReportServices.DaysOfWeekSelector();

            if (selected.Monday)
            {
                if (isForward)
                    newSelected.Tuesday = true;
                else
                    newSelected.Sunday = true;
            }
            if (selected.Tuesday)
            {
                if (isForward)
                    newSelected.Wednesday = true;
                else
                    newSelected.Monday = true;
            }
            if (selected.Wednesday)
            {
                if (isForward)
                    newSelected.Thursday = true;
                else
                    newSelected.Tuesday = true;
            }
            if (selected.Thursday)
            {
                if (isForward)
                    newSelected.Friday = true;
                else
                    newSelected.Wednesday = true;
            }
            if (selected.Friday)
            {
                if (isForward)
                    newSelected.Saturday = true;
                else
                    newSelected.Thursday = true;
            }
            if (selected.Saturday)
            {
                if (isForward)
                    newSelected.Sunday = true;
                else
                    newSelected.Friday = true;
            }
            if (selected.Sunday)
            {
                if (isForward)
                    newSelected.Monday = true;
                else
                    newSelected.Saturday = true;
            }

            // Writes the rotated selector back to whichever of the two recurrence types sch.Item
            // holds.
            if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence)
            {
                (sch.Item as ServiceManager.SSRS.RptProvisioning.ReportServices.WeeklyRecurrence).DaysOfWeek = newSelected;
            }
            else if (sch.Item is ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence)
            {
                (sch.Item as ServiceManager.SSRS.RptProvisioning.ReportServices.MonthlyDOWRecurrence).DaysOfWeek = newSelected;
            }
        }


        #endregion

        /// <summary>
        /// The first half of each name is the client zone's DST state and the second half is the
        /// server's; for example, DST_NoDST means the client is in DST and the server is not.
        /// </summary>
        private enum ClientServerDSTState
        {
            DST_DST,
            DST_NoDST,
            NoDST_NoDST,
            NoDST_DST
        };
    }
}
