/*
 * Maps references to cached items through an abstract get/add pair, with a dictionary-backed
 * implementation; the comparer chosen at construction decides which references count as the same
 * key.
 */
using System.Collections.Generic;

namespace DataLayer.AbsoluteReferences
{
	/// <summary>
	/// Base class for reference caching strategies.
	/// </summary>
	/// <typeparam name="TRef"></typeparam>
	/// <typeparam name="TItem"></typeparam>
	public abstract class CachingStrategy<TRef, TItem> where TRef : class
		where TItem : class
	{
		private IEqualityComparer<TRef> comparer;

		/// <summary>
		/// A null comparer falls back to EqualityComparer&lt;TRef&gt;.Default, so Comparer is never
		/// null after construction.
		/// </summary>
		public CachingStrategy(IEqualityComparer<TRef> comparer = null)
		{
			if (comparer == null)
			{
				comparer = EqualityComparer<TRef>.Default;
			}

			this.comparer = comparer;
		}

		protected IEqualityComparer<TRef> Comparer
		{
			get
			{
				return this.comparer;
			}
		}

		public abstract TItem GetItem(TRef reference);

		public abstract bool AddItem(TRef reference, TItem item);
	}

	/// <summary>
	/// Dictionary-based reference caching strategy.
	/// </summary>
	/// <typeparam name="TRef"></typeparam>
	/// <typeparam name="TItem"></typeparam>
	public class DictionaryCachingStrategy<TRef, TItem> : CachingStrategy<TRef, TItem> where TRef : class
		where TItem : class
	{
		private Dictionary<TRef, TItem> cache;
		public DictionaryCachingStrategy(IEqualityComparer<TRef> comparer = null)
			: base(comparer)
		{
			this.cache = new Dictionary<TRef, TItem>(this.Comparer);
		}

		public override TItem GetItem(TRef reference)
		{
			TItem result;
			// A miss returns null, so a stored null item looks the same as no entry; a null
			// reference makes the dictionary throw.
			if (this.cache.TryGetValue(reference, out result) == true)
			{
				return result;
			}
			return null;
		}

		public override bool AddItem(TRef reference, TItem item)
		{
			// Indexer assignment replaces any item already stored for an equal reference, so
			// AddItem always reports true.
			this.cache[reference] = item;
			return true;
		}
	}
}
