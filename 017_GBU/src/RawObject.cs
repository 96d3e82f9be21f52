/*
 * Holds one source row as field names and values, with names compared ignoring case; the copying
 * constructor throws if two given names differ only in case.
 */
using System;
using System.Collections.Generic;

namespace GBU
{
    [Serializable]
    public class RawObject
    {
        public RawObject()
        {
            Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public RawObject(IDictionary<string, object> fields)
        {
            Fields = new Dictionary<string, object>(fields, StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Fields { get; private set; }
    }
}
