/*
 * Dictionary subclass that also implements IReadOnlyDictionary; Add and the indexer setter stay
 * available.
 */
using System.Collections.Generic;

namespace MetaDataDefinition
{
	public class ReadOnlyDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
	{
		public ReadOnlyDictionary()
		{
		}

		public ReadOnlyDictionary(IEqualityComparer<TKey> comparer)
			: base(comparer)
		{
		}

		/// <summary>
		/// A source that is a Dictionary passes on its comparer; any other source, or null, gets
		/// the default comparer.
		/// </summary>
		public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
			: this(dictionary, (dictionary as Dictionary<TKey, TValue>)?.Comparer)
		{
		}

		/// <summary>
		/// A null dictionary gives an empty one instead of an exception.
		/// </summary>
		public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
			: base(dictionary ?? new Dictionary<TKey, TValue>(), comparer)
		{
		}

		public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items)
			: this(items, null)
		{
		}

		public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items, IEqualityComparer<TKey> comparer)
			: base(comparer)
		{
			// Null items give an empty dictionary, while a duplicate key throws from Add.
			if (items == null)
				return;
			foreach (var item in items)
				Add(item.Key, item.Value);
		}

		/// <summary>
		/// Each read makes a new instance, so adding to one Empty does not affect the next.
		/// </summary>
		public static ReadOnlyDictionary<TKey, TValue> Empty => new ReadOnlyDictionary<TKey, TValue>();
	}
}
