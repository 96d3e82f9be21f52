/*
 * Holds one month choice for a schedule entry: a record id, a display name and a month number, all
 * kept as strings and set once by the constructor.
 */
using System.Diagnostics;

namespace SaaS.WebUI.ScheduleEntry
{
    public class MonthName
    {
        private readonly string recId;

        public MonthName(string recId, string name, string monthNumber)
        {
            this.recId = recId;
            this.name = name;
            this.monthNumber = monthNumber;
        }

        public string RecId
        {
            // DebuggerStepThrough makes the debugger step over these getters instead of into them.
            [DebuggerStepThrough]
            get { return recId; }
        }

        private readonly string name;

        public string Name
        {
            [DebuggerStepThrough]
            get { return name; }
        }

        private readonly string monthNumber;

        public string MonthNumber
        {
            [DebuggerStepThrough]
            get { return monthNumber; }
        }
    }
}
