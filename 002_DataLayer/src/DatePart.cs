/*
 * Names a date or time part, from year down to nanosecond, plus the ISO week.
 */
namespace DataLayer
{
    public enum DatePart
    {
        Year,
        Quarter,
        Month,
        DayOfYear,
        Day,
        Week,
        WeekDay,
        Hour,
        Minute,
        Second,
        MilliSecond,
        MicroSecond,
        NanoSecond,
        ISO_Week
    }
}
