/*
 * Result of DefinitionCompare keyed by member name; for ListChange and DictionaryChange, NewValue
 * holds a nested ListDiff or DictionaryDiff.
 */
using System;
using System.Collections.Generic;

namespace DataLayer {
	public class DictionaryDiff : Dictionary<string, DictionaryDiff.ElementDiff> {
		public enum ElementOp {
			Add,
			Delete,
			UnitChange,
			ListChange,
			DictionaryChange,
			TotalChange
		}

		public class ElementDiff {
			public ElementOp Op;
			public Object OldValue;
			public Object NewValue;
		}
	}
}
