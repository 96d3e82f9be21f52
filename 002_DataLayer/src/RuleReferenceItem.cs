/*
 * Pairs a rule definition type with the distinct field names it references.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class RuleReferenceItem
    {
        public string RuleDefType { get; set; }
        public HashSet<string> ReferencedFields { get; set; }
    }
}
