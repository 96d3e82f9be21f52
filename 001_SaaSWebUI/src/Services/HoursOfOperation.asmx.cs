namespace SaaS.WebUI.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Web;
    using System.Web.Script.Services;
    using System.Web.Services;

    using DataLayer;

    using JsonReadWrite;

    using SaaS.WebUI.Exceptions;

    /// <summary>
    /// Description for HoursOfOperation
    /// </summary>
    [ToolboxItem(false)]
    [ScriptService]
    public partial class HoursOfOperation : AppWebService
    {
        /// <summary>
        /// The default constructor
        /// </summary>
        public HoursOfOperation()
        {
        }

        /// <summary>
        /// The delegate constructor
        /// </summary>
        /// <param name="httpContext">Http Context</param>
        public HoursOfOperation(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }

        /// <summary>
        /// ErrorCode for Hours of Operation
        /// </summary>
        public const string ErrorCode = "Hours of Operation";

        /// <summary>
        /// Timezone reference structure.
        /// </summary>
        public class TimeZoneData
        {
            /// <summary>
            /// Timezone ID.
            /// </summary>
            public string id;

            /// <summary>
            /// Timezone name.
            /// </summary>
            public string name;

            /// <summary>
            /// UTC offset.
            /// </summary>
            public int offset;

            /// <summary>
            /// Windows timezone ID.
            /// </summary>
            public string windowsId;
        }

        /// <summary>
        /// Day value structure
        /// </summary>
        public class DayInfo
        {
            /// <summary>
            /// Calendar day
            /// </summary>
            public string day;

            /// <summary>
            /// Formatted working hours
            /// </summary>
            public string info;
        }

        /// <summary>
        /// A common format for error messages from webservice
        /// </summary>
        /// <param name="exception">the exception</param>
        private static void FormatErrorMessage(Exception exception)
        {
            throw new UserInterfaceException(S._E(exception.Message), S._E(ErrorCode).LocalizedMessage);
        }

        /// <summary>
        /// Inserts a new Hours of Operation definition.
        /// </summary>
        /// <param name="sHopDef">HOP definition object in a JSON format.</param>
        /// <returns>the ID of the created record</returns>
        [WebMethod(Description = "Inserts new Hours of Operation definition")]
        public string InsertDef(string sHopDef)
        {
            this.SessionAssert(AccessGroup.Admin);
            var objHopDef = JsonObject.JsonToObject<HOPdefinition>(sHopDef);

            using (var conn = new Connection(this.SessionContext))
            {
                var sId = string.Empty;

                try
                {
                    sId = HOPdatabase.InsertDef(objHopDef, this.SessionContext, conn);
                }
                catch (System.Exception exception)
                {
                    FormatErrorMessage(exception);
                }

                return sId;
            }
        }

        /// <summary>
        /// Updates a Hours of Operation definition.
        /// </summary>
        /// <param name="sHopDef">HOP definition object in a JSON format.</param>
        [WebMethod(Description = "Updates a Hours of Operation definition")]
        public void UpdateDef(string sHopDef)
        {
            this.SessionAssert(AccessGroup.Admin);
            var objHopDef = JsonObject.JsonToObject<HOPdefinition>(sHopDef);

            using (var conn = new Connection(this.SessionContext))
            {
                try
                {
                    HOPdatabase.UpdateDef(objHopDef, this.SessionContext, conn);
                }
                catch (Exception exception)
                {
                    FormatErrorMessage(exception);
                }
            }
        }

        /// <summary>
        /// Deletes a Hours of Operation definition.
        /// </summary>
        /// <param name="sId">HOP definition ID.</param>
        [WebMethod(Description = "Deletes a Hours of Operation definition")]
        public void DeleteDef(string sId)
        {
            this.SessionAssert(AccessGroup.Admin);
            using (var conn = new Connection(this.SessionContext))
            {
                HOPdatabase.DeleteDef(sId, conn);
            }
        }

        /// <summary>
        /// Returns a Hours of Operation definition.
        /// </summary>
        /// <param name="sHopIdOrName">Hop Id or Name.</param>
        /// <returns>A hop definition structure.</returns>
        [WebMethod(Description = "Returns a Hours of Operation definition")]
        public HOPdefinition GetDef(string sHopIdOrName)
        {
            this.SessionAssert(AccessGroup.Admin);
            using (var conn = new Connection(this.SessionContext))
            {
                HOPdefinition ret = HOPdatabase.GetDef(sHopIdOrName, conn);
                foreach (HOPdefinition.Schedule schedule in ret.Schedules)
                {
                    if (schedule.RecurringEvent != null)
                    {
                        schedule.RecurringEvent.DTStart = GetUtcDate(schedule.RecurringEvent.DTStart);
                        schedule.RecurringEvent.DTEnd = GetUtcDate(schedule.RecurringEvent.DTEnd);
                    }

                    if (schedule.SingleEvents != null)
                    {
                        foreach (SingleEvent singleEvent in schedule.SingleEvents)
                        {
                            singleEvent.DTStart = GetUtcDate(singleEvent.DTStart);
                            singleEvent.DTEnd = GetUtcDate(singleEvent.DTEnd);
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Convert date to UTC to make sure that JSON serializer writes time with Z.
        /// </summary>
        /// <param name="date">Time.</param>
        /// <returns>Time with UTC kind.</returns>
        private static DateTime GetUtcDate(DateTime date)
        {
            // Some browsers use 'Z' suffix to determine if date is UTC
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, DateTimeKind.Utc);
        }

        /// <summary>
        /// Returns names of all Hours of Operations
        /// </summary>
        /// <returns>A list of the items (id and name)</returns>
        [WebMethod(Description = "Returns names of all Hours of Operations")]
        public List<HopListItem> GetHopList()
        {
            this.SessionAssert(AccessGroup.Admin);
            using (var conn = new Connection(this.SessionContext))
            {
                return HOPdatabase.GetHopList(conn);
            }
        }

        /// <summary>
        /// Returns names of all Hours of Operations
        /// </summary>
        /// <returns>Returns an array of the items (id and name)</returns>
        [WebMethod(Description = "Returns names of all Hours of Operations")]
        public List<string[]> GetHopListArray()
        {
            this.SessionAssert(AccessGroup.Admin);

            List<string[]> lstReturnValues = new List<string[]>();
            using (var conn = new Connection(this.SessionContext))
            {
                foreach (HopListItem objHopListItem in HOPdatabase.GetHopList(conn))
                {
                    lstReturnValues.Add(new string[] { objHopListItem.id, objHopListItem.name });
                }

                return lstReturnValues;
            }
        }

        /// <summary>
        /// Returns a list of days with working time for a specified Hop definition and a year.
        /// </summary>
        /// <param name="sHopIdOrName">Hop definition name or ID.</param>
        /// <param name="year">Year.</param>
        /// <returns>A list of calendar days and working time.</returns>
        [WebMethod(Description = "")]
        public List<DayInfo> GetSchedule(string sHopIdOrName, int year)
        {
            this.SessionAssert(AccessGroup.Admin);

            using (var conn = new Connection(this.SessionContext))
            {
                var start = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var end = new DateTime(year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                IDictionary<DateTime, IList<TimePeriod>> schedule = DataLayer.HoursOfOperation.GetSchedule(sHopIdOrName, start, end, conn);

                var result = new List<DayInfo>();
                foreach (var days in schedule)
                {
                    var value = S._S("Working time: ");
                    var first = true;

                    foreach (var period in days.Value)
                    {
                        if (!first)
                        {
                            value += ", ";
                        }

                        value += period.StartTime.ToString("h:mm tt", CultureInfo.InvariantCulture)
                            + " - " + period.EndTime.ToString("h:mm tt", CultureInfo.InvariantCulture);
                        first = false;
                    }

                    result.Add(new DayInfo { day = days.Key.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), info = value });
                }

                return result;
            }
        }
    }
}
