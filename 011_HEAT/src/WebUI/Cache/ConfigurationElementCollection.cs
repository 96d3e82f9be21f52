/*
 * Typed base for configuration element collections. A subclass only supplies each element's key
 * and gets lookup by index or key, Add, and typed enumeration; new elements are made with new
 * TElement().
 */
using System.Collections.Generic;
using System.Configuration;

namespace HEAT.WebUI.Cache
{
	public abstract class ConfigurationElementCollection<TKey, TElement> : ConfigurationElementCollection, IEnumerable<TElement>
		where TElement : ConfigurationElement, new()
	{
		public TElement this[int index] => (TElement)BaseGet(index);

		public TElement this[TKey key] => (TElement)BaseGet(key);

		protected override ConfigurationElement CreateNewElement()
		{
			return new TElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return GetElementKey((TElement)element);
		}

		protected abstract TKey GetElementKey(TElement element);

		public void Add(TElement element)
		{
			BaseAdd(element);
		}

		public new IEnumerator<TElement> GetEnumerator()
		{
			// Walks the base class's non-generic enumerator and casts each item, since this new
			// GetEnumerator hides the base one.
			foreach (var element in (System.Collections.IEnumerable)this)
			{
				yield return (TElement)element;
			}
		}

		IEnumerator<TElement> IEnumerable<TElement>.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
