/*
 * A serializable Dictionary whose indexer throws a KeyNotFoundException naming the dictionary and
 * the key when the key is missing. The indexer hides the base one rather than overriding it, so
 * only code holding a SaasDictionary reference gets the detailed message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SaaS.Shared
{
    [Serializable]
    public class SaasDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SaasDictionary()
        {
        }

        public SaasDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        public SaasDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        public SaasDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
            : base(dictionary, comparer)
        {
        }

        /// <summary>
        /// Lets serialization rebuild the dictionary's contents through the base class.
        /// </summary>
        protected SaasDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string DictionaryName { get; set; }

        public string KeyNotFoundExceptionMessage { get; set; }

        public new TValue this[TKey key]
        {
            get
            {
                TValue value;
                // A null key is reported as not found, instead of causing the
                // ArgumentNullException that the base lookup would throw.
                if (key != null && TryGetValue(key, out value))
                {
                    return value;
                }

                // E.g. with DictionaryName unset, a missing key 7 in a SaasDictionary<int, string>
                // reads "The given key was not present in the dictionary. Dictionary:
                // 'SaasDictionary`2', key: '7'."
                throw new KeyNotFoundException(string.Format("{0} Dictionary: '{1}', key: '{2}'.",
                    KeyNotFoundExceptionMessage ?? "The given key was not present in the dictionary.",
                    DictionaryName ?? GetType().Name,
                    key));
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
