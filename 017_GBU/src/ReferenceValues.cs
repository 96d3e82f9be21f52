/*
 * Maps strings to strings with case-sensitive keys, and the protected constructor lets
 * Dictionary's serialization rebuild instances of this subclass.
 */
using System;
using System.Collections.Generic;

namespace GBU
{
    [Serializable]
    public class ReferenceValues : Dictionary<string, string>
    {
        public ReferenceValues() : base(StringComparer.Ordinal)
        {
        }

        protected ReferenceValues(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
