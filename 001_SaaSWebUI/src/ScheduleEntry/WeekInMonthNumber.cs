/*
 * Holds one week-of-month option for a schedule, with a record id, a display name and a number,
 * read-only after construction.
 */
using System.Diagnostics;

namespace SaaS.WebUI.ScheduleEntry
{
    public class WeekInMonthNumber
    {
        private readonly string recId;

        /// <summary>
        /// Arguments are stored without checks or conversion; number stays a string, so callers
        /// must parse it before doing arithmetic or numeric comparison.
        /// </summary>
        public WeekInMonthNumber(string recId, string name, string number)
        {
            this.recId = recId;
            this.name = name;
            this.number = number;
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

        private readonly string number;

        public string Number
        {
            [DebuggerStepThrough]
            get
            {
                return number;
            }
        }
    }
}
