/*
 * Models a half-open time span [Start, End): During is true from Start inclusive up to End
 * exclusive, Before only before Start, and After from End on. When Start <= End, every value meets
 * exactly one of the three.
 */
using System;

namespace DataLayer
{
    public class DateTimeInterval2
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public DateTimeInterval2()
        {
        }

        public DateTimeInterval2(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public bool During(DateTime value)
        {
            return Start <= value && value < End;
        }

        public bool Before(DateTime value)
        {
            return value < Start;
        }

        public bool After(DateTime value)
        {
            return value >= End;
        }

        public override string ToString()
        {
            // Both ends are printed in the round-trip "o" format, which keeps fractional seconds.
            return string.Format("{0:o} - {1:o}", Start, End);
        }
    }
}
