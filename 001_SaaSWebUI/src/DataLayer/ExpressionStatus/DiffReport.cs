/*
 * Formats stored string-array rows into lines appended to a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public class DiffReport : List<string[]>
    {
        public void AddDiff(String format, List<String> to)
        {
            // Each row needs at least three elements, filling {0} to {2} of the format, or
            // string.Format's argument access throws IndexOutOfRangeException.
            to.AddRange(this.Select(s => string.Format(format, s[0], s[1], s[2])));
        }
    }
}
