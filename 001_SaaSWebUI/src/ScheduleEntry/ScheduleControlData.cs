/*
 * Groups the month, weekday and week-in-month lists that a schedule control offers as choices,
 * fixed at construction.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace SaaS.WebUI.ScheduleEntry
{
    public class ScheduleControlData
    {
        public ScheduleControlData(List<MonthName> months, List<WeekDay> weekDays, List<WeekInMonthNumber> weekNumbers)
        {
            // The lists are stored as passed, not copied, so any change made by the caller or
            // through the getters is seen by every holder; readonly only fixes which list is held.
            this.months = months;
            this.weekDays = weekDays;
            this.weekNumbers = weekNumbers;
        }

        private readonly List<MonthName> months;

        public List<MonthName> Months
        {
            [DebuggerStepThrough]
            get {
                return months;
            }
        }

        private readonly List<WeekDay> weekDays;

        public List<WeekDay> WeekDays
        {
            [DebuggerStepThrough]
            get {
                return weekDays;
            }
        }

        private readonly List<WeekInMonthNumber> weekNumbers;

        public List<WeekInMonthNumber> WeekNumbers
        {
            [DebuggerStepThrough]
            get {
                return weekNumbers;
            }
        }
    }
}
