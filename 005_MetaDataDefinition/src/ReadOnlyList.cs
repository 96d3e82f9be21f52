/*
 * List subclass that also implements IReadOnlyList; a null sequence gives an empty list.
 */
using System.Collections.Generic;

namespace MetaDataDefinition
{
	public class ReadOnlyList<T> : List<T>, IReadOnlyList<T>
	{
		public ReadOnlyList()
		{
		}

		public ReadOnlyList(IEnumerable<T> items)
			: base(items ?? new T[0])
		{
		}
	}
}
