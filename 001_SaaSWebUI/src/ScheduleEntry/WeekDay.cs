/*
 * Holds one weekday option for a schedule: a record id, a display name and a day number as
 * strings, set once by the constructor and exposed read-only.
 */
using System.Diagnostics;

namespace SaaS.WebUI.ScheduleEntry
{
    public class WeekDay
    {
        private readonly string recId;

        /// <summary>
        /// Values are stored without checks, so nulls come back unchanged, and dayNumber stays text
        /// that callers must parse if they need a number.
        /// </summary>
        public WeekDay(string recId, string name, string dayNumber)
        {
            this.recId = recId;
            this.name = name;
            this.dayNumber = dayNumber;
        }

        public string RecId
        {
            [DebuggerStepThrough]
            get
            {
                return recId;
            }
        }

        private readonly string name;

        public string Name
        {
            [DebuggerStepThrough]
            get
            {
                return name;
            }
        }

        private readonly string dayNumber;

        public string DayNumber
        {
            [DebuggerStepThrough]
            get
            {
                return dayNumber;
            }
        }
    }
}
