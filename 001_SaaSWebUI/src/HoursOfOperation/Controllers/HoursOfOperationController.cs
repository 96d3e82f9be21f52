/*
 * Wraps the data layer's hours-of-operation calls for the web UI. Each public method opens one
 * Connection from the session context, runs the data-layer call once or once per array entry, and
 * disposes the connection before returning. The batch methods pair their array entries by index.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using static DataLayer.HOPdefinition;

namespace SaaS.WebUI.HoursOfOperation.Controllers
{
    public class HoursOfOperationController
    {
        public static List<Schedule> GetHOPSchedules(string hopId, ISessionContext context)
        {
            using (var conn = new Connection(context))
            {
                return DataLayer.HoursOfOperation.GetHOPSchedules(hopId, conn);
            }
        }

        /// <summary>
        /// Each duration[i] is a number of seconds added to startDateTime[i] within schedule hopId.
        /// duration must have at least as many entries as startDateTime, and the output keeps the
        /// input order.
        /// </summary>
        public static DateTime[] GetTargetDateTime(string hopId, DateTime[] startDateTime, int[] duration, ISessionContext context)
        {
            var result = new List<DateTime>();
            using (var conn = new Connection(context))
            {
                for (int i = 0; i < startDateTime.Length; i++)
                {
                    var intervalSpan = new TimeSpan(0, 0, duration[i]);

                    result.Add(DataLayer.HoursOfOperation.CalcTargetDate(hopId, startDateTime[i], intervalSpan, conn));
                }
            }
            return result.ToArray();
        }

        public static int[] GetDuration(string hopId, DateTime[] startDateTime, DateTime[] endDateTime, ISessionContext context)
        {
            var result = new List<int>();
            using (var conn = new Connection(context))
            {
                for (int i = 0; i < startDateTime.Length; i++)
                {
                    var intervalSpan = DataLayer.HoursOfOperation.CalcDuration(hopId, startDateTime[i], endDateTime[i], conn, true);
                    // The cast truncates TotalSeconds toward zero, so 90.7 seconds becomes 90.
                    result.Add((int)intervalSpan.TotalSeconds);
                }
            }

            return result.ToArray();
        }
    }
}
