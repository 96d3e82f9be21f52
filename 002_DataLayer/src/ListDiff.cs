/*
 * List result of DefinitionCompare.CompareLists: each entry has an element id, old and new index
 * (-1 when absent), an operation and optional nested changes.
 */
using System.Collections.Generic;

namespace DataLayer {

	public class ListDiff {
		public enum ElementOp {
			Insert,
			Delete,
			Change
		}

		public class ElementDiff {
			public ElementOp Op;
			public string ElementId;
			public int OldIndex, NewIndex;
			public DictionaryDiff.ElementDiff Changes;
		}

		public string ElementTypeName;
		public int OldListSize;
		public List<ElementDiff> Elements;
	}
}
