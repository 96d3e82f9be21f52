/*
 * Immutable qualifier value holding a SelectorQualifierType plus its arguments, with shared
 * instances without arguments for the common cases.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public class ObjectFieldQualifier : ISelectorQualifier
    {
        public static readonly ISelectorQualifier Current = new ObjectFieldQualifier(SelectorQualifierType.Current, null);
        public static readonly ISelectorQualifier Neutral = new ObjectFieldQualifier(SelectorQualifierType.Neutral, null);
        public static readonly ISelectorQualifier Original = new ObjectFieldQualifier(SelectorQualifierType.Original, null);

        public ObjectFieldQualifier(SelectorQualifierType qualifier, IEnumerable<object> arguments = null)
        {
            Qualifier = qualifier;
            // Null becomes an empty sequence, so Arguments is never null and callers can enumerate
            // it without a check.
            Arguments = arguments ?? Enumerable.Empty<object>();
        }

        public SelectorQualifierType Qualifier { get; private set; }
        public IEnumerable<object> Arguments { get; private set; }
    }
}
