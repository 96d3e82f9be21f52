/*
 * Holds a completion flag, false by default, plus separate lists of error and warning messages.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class PatchResult
    {
        public bool Completed = false;
        public List<string> Errors = new();
        public List<string> Warnings = new();
    }
}
