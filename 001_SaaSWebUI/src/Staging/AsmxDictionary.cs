/*
 * Stores key/value pairs in a public Entries list of entry objects, so the collection can be
 * serialized as a plain list and still be used through IDictionary. Every key lookup goes through
 * IndexOfKey. IndexOfKey scans the list in order with KeysEqual, so string keys match without
 * regard to case and the first matching entry wins. Adds never check for an existing key, so
 * duplicates can exist. The indexer setter replaces a key by removing its first match and
 * appending.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.Staging
{
    [Serializable]
    public partial class AsmxDictionaryEntry<TKey, TValue>
    {
    }

    public class AsmxDictionary<TKey, TValue> : IEnumerable<AsmxDictionaryEntry<TKey, TValue>>, IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Entries keep insertion order, except that the indexer setter moves a replaced key to the
        /// end. Callers may swap in a whole new list, as CompressedDataRecord does when it filters
        /// entries.
        /// </summary>
        public List<AsmxDictionaryEntry<TKey, TValue>> Entries { get; set; }

        public AsmxDictionary()
        {
            Entries = new List<AsmxDictionaryEntry<TKey, TValue>>();
        }

        /// <summary>
        /// Every source pair is copied. Keys that differ only in case are all kept, and lookups
        /// find the first of them.
        /// </summary>
        public AsmxDictionary(IDictionary<TKey, TValue> dictionary)
            : this()
        {
            foreach (var kvp in dictionary)
                Entries.Add(new AsmxDictionaryEntry<TKey, TValue> { Key = kvp.Key, Value = kvp.Value });
        }

        /// <summary>
        /// The given entry objects are added as they are, without copying.
        /// </summary>
        public AsmxDictionary(IEnumerable<AsmxDictionaryEntry<TKey, TValue>> keyValuePairs)
            : this()
        {
            foreach (var kvp in keyValuePairs)
                Entries.Add(kvp);
        }

        public void Add(AsmxDictionaryEntry<TKey, TValue> entry)
        {
            Entries.Add(entry);
        }

        // keys are column and table names, which the database compares without regard to case
        private static bool KeysEqual(TKey a, TKey b)
        {
            // Case is ignored only when a is a string. In that case a b that is not a string
            // becomes null and fails to match. Keys that are not strings, and null keys, use
            // object.Equals.
            return a is string ? string.Equals(a as string, b as string, StringComparison.OrdinalIgnoreCase) : object.Equals(a, b);
        }

        /// <summary>
        /// Returns the position of the first entry whose key matches, or -1 when none does. For
        /// entries Name then Id, a lookup of ID returns 1.
        /// </summary>
        private int IndexOfKey(TKey key)
        {
            int i = -1;
            foreach (var kvp in Entries)
            {
                i++;
                if (KeysEqual(kvp.Key, key))
                    return i;
            }

            return -1;
        }

        #region IDictionary<TKey,TValue> Members

        /// <summary>
        /// A duplicate key does not throw. The new entry is appended and stays hidden from lookups
        /// until the earlier match is removed.
        /// </summary>
        void IDictionary<TKey, TValue>.Add(TKey key, TValue value)
        {
            Entries.Add(new AsmxDictionaryEntry<TKey, TValue> { Key = key, Value = value });
        }

        bool IDictionary<TKey, TValue>.ContainsKey(TKey key)
        {
            return IndexOfKey(key) != -1;
        }

        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get { return Entries.Select(kvp => kvp.Key).ToArray(); }
        }

        /// <summary>
        /// Only the first matching entry is removed, so a later duplicate then becomes visible.
        /// </summary>
        bool IDictionary<TKey, TValue>.Remove(TKey key)
        {
            var index = IndexOfKey(key);
            if (index == -1)
                return false;

            Entries.RemoveAt(index);
            return true;
        }

        bool IDictionary<TKey, TValue>.TryGetValue(TKey key, out TValue value)
        {
            var index = IndexOfKey(key);
            if (index == -1)
            {
                value = default(TValue);
                return false;
            }

            value = Entries[index].Value;
            return true;
        }

        ICollection<TValue> IDictionary<TKey, TValue>.Values
        {
            get { return Entries.Select(kvp => kvp.Value).ToArray(); }
        }

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (((IDictionary<TKey, TValue>)this).TryGetValue(key, out value))
                    return value;

                // A missing key throws instead of returning a default value.
                throw new KeyNotFoundException(string.Format("Key {0} not found.", key));
            }
            set
            {
                // Replacing moves the key to the end: with entries A, B, C, setting B gives A, C,
                // B.
                var index = IndexOfKey(key);
                if (index != -1)
                    Entries.RemoveAt(index);

                Entries.Add(new AsmxDictionaryEntry<TKey, TValue> { Key = key, Value = value });
            }
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            Entries.Add(new AsmxDictionaryEntry<TKey, TValue> { Key = item.Key, Value = item.Value });
        }

        void ICollection<KeyValuePair<TKey, TValue>>.Clear()
        {
            Entries.Clear();
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            // Unlike the key lookups, this compares keys with object.Equals, so string keys must
            // match in case, and the value must match too.
            return Entries.Where(kvp => object.Equals(kvp.Key, item.Key) && object.Equals(kvp.Value, item.Value)).Any();
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // The array needs room for Count items starting at arrayIndex. Otherwise the write
            // throws partway through, after the earlier items are already copied.
            for (int i = 0; i < Entries.Count; i++)
                array[arrayIndex + i] = new KeyValuePair<TKey, TValue>(Entries[i].Key, Entries[i].Value);
        }

        int ICollection<KeyValuePair<TKey, TValue>>.Count
        {
            get { return Entries.Count; }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only the first entry that matches both key and value, using the same
            // case-sensitive test as Contains.
            var positions = Entries.Select((kvp, i) => new { kvp, i }).Where(x => object.Equals(x.kvp.Key, item.Key) && object.Equals(x.kvp.Value, item.Value)).Select(x => x.i);
            if (positions.Any())
            {
                var position = positions.First();
                Entries.RemoveAt(position);
                return true;
            }
            return false;
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TValue>> System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            return Entries.Select(kvp => new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value)).GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // This resolves to the public method, so non-generic enumeration yields
            // AsmxDictionaryEntry objects, not KeyValuePairs.
            return GetEnumerator();
        }

        #endregion

        #region IEnumerable<AsmxDictionaryEntry<TKey,TValue>> Members

        public IEnumerator<AsmxDictionaryEntry<TKey, TValue>> GetEnumerator()
        {
            return Entries.GetEnumerator();
        }

        #endregion
    }
}
