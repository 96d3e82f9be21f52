/*
 * Holds a key and a value and enumerates them as two objects, key first, so code that treats it as
 * a sequence sees exactly two items, key then value.
 */
using System.Collections;
using System.Collections.Generic;

namespace SaaS.WebUI.Escalation.src
{
    public class KeyValueArray<TKey, TValue> : IEnumerable<object>
    {
        public KeyValueArray(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }

        public TValue Value { get; }

        public IEnumerator<object> GetEnumerator()
        {
            yield return Key;
            yield return Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
