/*
 * Builds read-only dictionary views that keep the source IDictionary and convert each value as it
 * is read. No values are copied up front, so later changes to the source show through the view. A
 * null source gives a null view. The first overload uses an identity conversion, which the TSource
 * : TResult constraint allows to pass as a TResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MetaDataDefinition
{
	public static class ReadOnlyViews
	{
		public static IReadOnlyDictionary<TKey, TResult> Dictionary<TKey, TSource, TResult>(IDictionary<TKey, TSource> source)
			where TSource : TResult
		{
			return source == null ? null : new DictionaryView<TKey, TSource, TResult>(source, v => v);
		}

		public static IReadOnlyDictionary<TKey, TResult> Dictionary<TKey, TSource, TResult>(IDictionary<TKey, TSource> source, Func<TSource, TResult> convert)
		{
			return source == null ? null : new DictionaryView<TKey, TSource, TResult>(source, convert);
		}

		private sealed class DictionaryView<TKey, TSource, TResult> : IReadOnlyDictionary<TKey, TResult>
		{
			private readonly IDictionary<TKey, TSource> _source;
			private readonly Func<TSource, TResult> _convert;

			public DictionaryView(IDictionary<TKey, TSource> source, Func<TSource, TResult> convert)
			{
				_source = source;
				_convert = convert;
			}

			/// <summary>
			/// A missing key fails the way the source indexer fails, which for a Dictionary is a
			/// KeyNotFoundException.
			/// </summary>
			public TResult this[TKey key] => _convert(_source[key]);

			public IEnumerable<TKey> Keys => _source.Keys;

			/// <summary>
			/// Values and enumeration run the conversion again on every pass, so a costly or
			/// side-effecting convert runs each time.
			/// </summary>
			public IEnumerable<TResult> Values => _source.Values.Select(_convert);

			public int Count => _source.Count;

			public bool ContainsKey(TKey key) => _source.ContainsKey(key);

			public bool TryGetValue(TKey key, out TResult value)
			{
				TSource v;
				if (_source.TryGetValue(key, out v))
				{
					value = _convert(v);
					return true;
				}
				// A missing key gives default(TResult) and false.
				value = default(TResult);
				return false;
			}

			public IEnumerator<KeyValuePair<TKey, TResult>> GetEnumerator()
			{
				return _source.Select(kv => new KeyValuePair<TKey, TResult>(kv.Key, _convert(kv.Value))).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}
	}
}
