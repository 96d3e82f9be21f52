/*
 * Holds an inclusive Int64 interval in which a null bound leaves that side open, and tests values
 * against one interval or against a list of them.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public struct Range
    {
        public Int64? Start;
        public Int64? End;

        /// <summary>
        /// Start is not checked against end, so Range(10, 5) contains no value.
        /// </summary>
        public Range(Int64 start, Int64 end)
        {
            Start = start;
            End = end;
        }
        public Range(Int64 value, Boolean isStart)
        {
            if (isStart)
            {
                Start = value;
                End = null;
            }
            else
            {
                Start = null;
                End = value;
            }
        }

        public Boolean IsWithinRange(Int64 value)
        {
            if (Start != null && value < Start)
            {
                return false;
            }
            if (End != null && value > End)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or empty list contains nothing. For example, with [1,3] and [10,open), the value
        /// 12 matches and 5 does not.
        /// </summary>
        public static Boolean IsWithinRange(Int64 value, Range[] list)
        {
            if (list == null)
            {
                return false;
            }
            for (var i = 0; i < list.Length; i++)
            {
                if (list[i].IsWithinRange(value))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
