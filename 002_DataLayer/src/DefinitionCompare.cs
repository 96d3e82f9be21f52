/*
 * Computes a nested diff between two object graphs. Each object is flattened into a sorted
 * name-to-value dictionary, and values under matching names are compared by CompareElements. That
 * method classifies each pair as unit values, lists or structures and recurses into structures
 * through CompareObjects. Lists are matched element by element through a string identity from
 * GetElementIdentityDelegate and reported as a ListDiff of inserts, deletes and changes. A shared
 * Trace holds the path of element names currently being compared and is read only when building
 * CompareException messages. A null result at any level means no difference was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SaaS.Shared;
using MetaDataDefinition.Attributes;
using System.Reflection;
using System.Dynamic;

namespace DataLayer {

	// compare of application definitions
	public static class DefinitionCompare {

		// compares application definitions 
		// The compare function starts at the top-level object and compares fields by introspection.
        public static DictionaryDiff Compare(object oldDef, object newDef) {
			// Both definitions must be non-null because GetType is called on them; the path starts
			// empty and grows and shrinks as CompareElements descends.
			var trace = new Trace() { OldToplevelType = oldDef.GetType().FullName, NewToplevelType = newDef.GetType().FullName, Path = new List<string>() };
			return CompareObjects(oldDef, newDef, trace);
		}

		/// <summary>
		/// Mutable state shared by the whole comparison: Path works as a stack, with one name
		/// pushed per nested element, and is read by CompareException.BuildExceptionString.
		/// </summary>
		public class Trace
		{
			public string OldToplevelType;
			public string NewToplevelType;
			public List<string> Path;
		}

		// generic object compare
		private static DictionaryDiff CompareObjects(object oldDef, object newDef, DefinitionCompare.Trace trace) {
			DictionaryDiff result = null;
			// Result stays null unless CompareDestroyDictionaries finds a difference, so callers
			// treat null as "equal".
			CompareDestroyDictionaries(DefinitionCompare.ObjectToSortedDictionary(oldDef), DefinitionCompare.ObjectToSortedDictionary(newDef), ref result, trace);
			return result;
		}

		/// <summary>
		/// Changes newDict in place: keys matched with oldDict are removed, so only new-only keys
		/// remain for the addition pass. Deletions and changes are recorded in old-key order, then
		/// additions, and result is created only on the first difference.
		/// </summary>
		private static void CompareDestroyDictionaries(SortedDictionary<string, object> oldDict, SortedDictionary<string, object> newDict, ref DictionaryDiff result, DefinitionCompare.Trace trace)
		{
			var matchedKeys = new List<string>();

			foreach (var entry in oldDict)
			{
				object newValue;
				if (!newDict.TryGetValue(entry.Key, out newValue))
				{
					// old element no longer exists
					if (result == null)
						result = new DictionaryDiff();
					result.Add(entry.Key, new DictionaryDiff.ElementDiff()
					{
						Op = DictionaryDiff.ElementOp.Delete,
						OldValue = entry.Value
					});
				}
				else
				{
					var ed = DefinitionCompare.CompareElements(entry.Value, newValue, trace, entry.Key);
					if (ed != null)
					{
						if (result == null)
							result = new DictionaryDiff();
						result.Add(entry.Key, ed);
					}
					matchedKeys.Add(entry.Key);
				}
			}

			// After removing the matched keys, newDict holds exactly the keys missing from
			// oldDict.
			foreach (var k in matchedKeys)
				newDict.Remove(k);

			foreach (var entry in newDict)
			{
				// new elements - report as additions
				if (result == null)
					result = new DictionaryDiff();
				result.Add(entry.Key, new DictionaryDiff.ElementDiff()
				{
					Op = DictionaryDiff.ElementOp.Add,
					NewValue = entry.Value
				});
			}
		}

		/// <summary>
		/// Returns null when the values are equal or both null. The element name is pushed before
		/// the comparison and popped in finally, so the path stays balanced even when a nested list
		/// comparison throws. A CompareException builds its message while the path is still intact.
		/// </summary>
		internal static DictionaryDiff.ElementDiff CompareElements(object oldValue, object newValue, Trace trace, string elementName) {
			trace.Path.Add(elementName);
			try {
				DictionaryDiff.ElementDiff r = null;

				if (newValue == null && oldValue != null) {
					r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.TotalChange, OldValue = oldValue };
				}
				else if (oldValue == null && newValue != null) {
					r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.TotalChange, NewValue = newValue };
				}
				else if ( oldValue != null && newValue != null ) {
					var isOldUnit = DefinitionCompare.IsUnitType(oldValue.GetType());
					var isNewUnit = DefinitionCompare.IsUnitType(newValue.GetType());

					// One side is a unit value and the other is not, so there is nothing finer to
					// compare.
					if (isOldUnit != isNewUnit) {
						r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.TotalChange, OldValue = oldValue, NewValue = newValue };
					} else if (isOldUnit) {
						// Unit values compare with Equals, so a boxed 5 against a boxed 5 gives no
						// entry.
						if (!oldValue.Equals(newValue))
							r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.UnitChange, OldValue = oldValue, NewValue = newValue };
					} else {
						// check if this element is a list:
						Type oldElementType = null;
						Type newElementType = null;
						// IsList also reports the element type, which selects the identity
						// function for CompareLists.
						bool isOldList = ReflectionUtils.IsList(oldValue.GetType(), out oldElementType);
						bool isNewList = ReflectionUtils.IsList(newValue.GetType(), out newElementType);

						if (isOldList != isNewList) {
							r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.TotalChange, OldValue = oldValue, NewValue = newValue };
						} else if (isOldList) {
							// When element types differ, identities cannot be compared, so the
							// whole list counts as replaced.
							if (oldElementType != newElementType) {
								// element types differ
                                r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.TotalChange, OldValue = oldValue, NewValue = newValue };
							} else {
								var ld = DefinitionCompare.CompareLists(oldValue as IList, newValue as IList, newElementType, trace);
								if (ld != null) {
                                    // For ListChange and DictionaryChange, NewValue carries the
                                    // nested ListDiff or DictionaryDiff and OldValue is left null.
                                    r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.ListChange, NewValue = ld };
								}
							}
						} else {

							// otherwise handle as structure:

							var dd = DefinitionCompare.CompareObjects(oldValue, newValue, trace);
							if (dd != null) {
                                r = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.DictionaryChange, NewValue = dd };
							}
						}
					}
				}

				return r;
			} finally {
				trace.Path.RemoveAt(trace.Path.Count - 1);
			}
		}

		// convert an object into a dictionary:
		internal static SortedDictionary<string, object> ObjectToSortedDictionary(object o) {
			// A null input gives null, not an empty dictionary.
			if (o == null) {
				return null;
			}

			SortedDictionary<string, object> result = new SortedDictionary<string, object>();

            // Dictionary keys are turned into strings; two keys with the same string form make
            // SortedDictionary.Add throw.
            if (o is IDictionary)
            {
                foreach (DictionaryEntry e in o as IDictionary)
                {
                    result.Add(e.Key.ToString(), e.Value);
                }
            }
            else
            {
                foreach (var m in ReflectionUtils.EnumerateDataMembers(o))
                {
                    result.Add(m.Name, m.Value);
                }
            }            
			return result;
		}

		/// <summary>
		/// Only these listed types, enums and types that ReflectionUtils.IsNullable accepts count
		/// as unit values; anything else goes on to the list or structure checks.
		/// </summary>
		internal static bool IsUnitType(Type t) {
			Type nullableType = null;
			return t == typeof(string) || t == typeof(int) || t == typeof(bool) || t == typeof(DateTime) || t == typeof(Date) || t == typeof(decimal) || t == typeof(Guid) || t.IsEnum || ReflectionUtils.IsNullable(t, out nullableType);
		}

		/// <summary>
		/// Counters shared by the old and new elements that have the same id. Duplicate ids throw,
		/// so each count ends as 0 or 1, and OldIndex is the old position.
		/// </summary>
		private class CompareListsEntry {
			public int NewCount;
			public int OldCount;
			public int OldIndex;
		}

		/// <summary>
		/// One entry per list position. Entry is set to null once the element is matched
		/// one-to-one, and OppositeIndex then holds its index in the other list.
		/// </summary>
		private class CompareListsElement {
			public string Id;
			public CompareListsEntry Entry;
			public int OppositeIndex;
		}

		/// <summary>
		/// Example with ids old [a,b,c] and new [b,a,d]: b and a are matched to old positions 1 and
		/// 0, d has no old entry and c has no new entry. The output is Change b 1→0, Change a 0→1,
		/// Insert d at 2, then Delete c from 2.
		/// </summary>
		private static ListDiff CompareLists(IList oldList, IList newList, Type elementType, Trace trace) {

			// Two empty lists are equal; if only one is empty, the other side's elements all
			// become inserts or deletes.
			if (oldList.Count == 0 && newList.Count == 0) {
				return null;
			}

			// The identity function is resolved once for the whole list from the element type.
			ElementIdentity ide = DefinitionCompare.GetElementIdentityDelegate(elementType, trace);

			var entries = new Dictionary<string, CompareListsEntry>();

			CompareListsElement[] oldElements = new CompareListsElement[oldList.Count];
			CompareListsElement[] newElements = new CompareListsElement[newList.Count];

			for (int i = 0, n = newList.Count; i < n; i++) {
				var element = newList[i];
				if (element == null) {
					throw new DefinitionCompare.CompareException(S._S("null value in new list - not supported"), trace);
				}
				string id = ide(element, i);
				CompareListsEntry ce;
				if (!entries.TryGetValue(id, out ce)) {
					ce = new CompareListsEntry() { NewCount = 0, OldCount = 0, OldIndex = -1 };
					entries.Add(id, ce);
				}
				// Ids must be unique within each list, which keeps every count at 0 or 1.
				if (ce.NewCount > 0) {
					throw new DefinitionCompare.CompareException(S._S("two entries in new list with the same id: {0}", id), trace);
				}
				ce.NewCount++;
				newElements[i] = new CompareListsElement() { Id = id, Entry = ce, OppositeIndex = -1 };
			}

			for (int i = 0, n = oldList.Count; i < n; i++) {
				var element = oldList[i];
				if (element == null) {
					throw new DefinitionCompare.CompareException(S._S("null value in old list - not supported"), trace);
				}
				string id = ide(element, i);
				CompareListsEntry ce;
				if (!entries.TryGetValue(id, out ce)) {
					ce = new CompareListsEntry() { NewCount = 0, OldCount = 0, OldIndex = -1 };
					entries.Add(id, ce);
				}
				// OldIndex is set before the duplicate check, but a duplicate throws anyway, so
				// the overwrite is never used.
				ce.OldIndex = i;
				if (ce.OldCount > 0) {
					throw new DefinitionCompare.CompareException(S._S("two entries in old list with the same id: {0}", id), trace);
				}
				ce.OldCount++;
				oldElements[i] = new CompareListsElement() { Id = id, Entry = ce, OppositeIndex = -1 };
			}

			// find elements that were present both in the new and old set, and were not involved in anything that might need a match-up
			for (int i = 0, n = newElements.Length; i < n; i++) {
				CompareListsElement ne = newElements[i];
				if (ne.Entry.OldCount == 1 && ne.Entry.NewCount == 1) {
					CompareListsElement oe = oldElements[ne.Entry.OldIndex];

					ne.OppositeIndex = ne.Entry.OldIndex;
					oe.OppositeIndex = i;

					ne.Entry = null;
					oe.Entry = null;
				}
			}

			// ld is created only at the first difference. AddSameElements then backfills the
			// earlier positions, which must all be unchanged elements at the same index, so once
			// ld exists every new position is listed.
			ListDiff ld = null;

			for (int i = 0, n = newElements.Length; i < n; i++) {
				CompareListsElement ne = newElements[i];
				if (ne.Entry != null) { // the element was freestanding
					if (ld == null) {
						ld = DefinitionCompare.AddSameElements(newElements, i, elementType, oldList.Count);
					}
					ld.Elements.Add(new ListDiff.ElementDiff() { Op = ListDiff.ElementOp.Insert, ElementId = ne.Id, OldIndex = -1, NewIndex = i, Changes = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.Add, NewValue = newList[i] } });
				} else {
					// The nested path name is the element's old index, for example "[2]".
					var cd = DefinitionCompare.CompareElements(oldList[ne.OppositeIndex], newList[i], trace, "[" + ne.OppositeIndex + "]");
					// An element is recorded if a diff already exists, if its content changed, or
					// if it moved (new index differs from old index).
					if (ld != null || cd != null || i != ne.OppositeIndex) {
						if (ld == null) {
							ld = DefinitionCompare.AddSameElements(newElements, i, elementType, oldList.Count);
						}
						ld.Elements.Add(new ListDiff.ElementDiff() { Op = ListDiff.ElementOp.Change, ElementId = ne.Id, OldIndex = ne.OppositeIndex, NewIndex = i, Changes = cd });
					}
				}
			}

			for (int i = 0, n = oldElements.Length; i < n; i++) {
				CompareListsElement oe = oldElements[i];
				if (oe.Entry != null) { // the element was freestanding
					if (ld == null) {
						// Only deletions were found, so every new element sits unchanged at its
						// old position and all of them are backfilled.
						ld = DefinitionCompare.AddSameElements(newElements, newElements.Length, elementType, oldList.Count);
					}
					ld.Elements.Add(new ListDiff.ElementDiff() { Op = ListDiff.ElementOp.Delete, ElementId = oe.Id, OldIndex = i, NewIndex = -1, Changes = new DictionaryDiff.ElementDiff() { Op = DictionaryDiff.ElementOp.Delete, OldValue = oldList[i] } });
				}
			}

			return ld;
		}

		/// <summary>
		/// Adds Change entries with null Changes for the first n elements, using the same index for
		/// old and new. This is valid only because each of them stayed in place.
		/// </summary>
		private static ListDiff AddSameElements(CompareListsElement[] elements, int n, Type elementType, int oldListSize) {
			var ld = new ListDiff() { Elements = new List<ListDiff.ElementDiff>(), ElementTypeName = elementType.FullName, OldListSize = oldListSize };

			for (int i = 0; i < n; i++) {
				CompareListsElement e = elements[i];
				ld.Elements.Add(new ListDiff.ElementDiff() { Op = ListDiff.ElementOp.Change, ElementId = e.Id, OldIndex = i, NewIndex = i, Changes = null });
			}
			return ld;
		}

        /// <summary>
        /// Produces the string id for a list element; index is the element's position in its own
        /// list.
        /// </summary>
        public delegate string ElementIdentity(object element, int index);

		/// <summary>
		/// Resolution order: strings are their own id; otherwise a method found by
		/// ListElementIdentityAttribute with one or two parameters, invoked with no instance;
		/// otherwise the single member marked with the id attribute. Every id is cast to string.
		/// </summary>
		public static ElementIdentity GetElementIdentityDelegate(Type t, Trace trace) {

			if (t == typeof(string)) 
                return (o, i) => (string)o;
							
			MethodInfo mi = ListElementIdentityAttribute.FindMethodInfo( t );
			if ( mi != null ) {
				if ( mi.GetParameters().Length == 2 )
					return (o, i) => (string)mi.Invoke(null, new object[] { o, i });
				else if ( mi.GetParameters().Length == 1 )
					return (o, i) => (string)mi.Invoke(null, new object[] { o });
                else
                    throw new DefinitionCompare.CompareException(S._S("bad ListElementIdentity method"), trace);
			} else {
                // fall back to the member marked with the id attribute
			    List<IdMemberInfo> ids = IdAttribute.GetIdMemberInfo(t);
			    // This error is a plain Exception, so its message carries no trace path, unlike
			    // the CompareExceptions in this method.
			    if (ids.Count != 1)
			        throw new Exception(S._S("no id attribute or multiple id attributes in list member type {0}", t.ToString()));
			        
                if(ids[0].mi is FieldInfo)
                {
                    var mf = ids[0].mi as FieldInfo;
                    return (o,i) => (string)mf.GetValue(o);
                }
                else if(ids[0].mi is PropertyInfo)
                {
                    var mp = ids[0].mi as PropertyInfo;
                    return (o,i) => (string)mp.GetValue(o, new object[] { });
                }
								
                // Reached only when the single id member is neither a field nor a property.
                throw new DefinitionCompare.CompareException(S._S("unable to find identity producing method for type {0}", t.FullName), trace);
			}
		}

		public class CompareException : Exception {
			public CompareException(string message, Trace trace) 
                : base(BuildExceptionString(message, trace))
            {
			}

            /// <summary>
            /// Example: both top-level types "X", Path ["Pages","[1]"], message "m" gives
            /// "comparing X::Pages::[1]:m". The new type is appended only when it differs from the
            /// old one.
            /// </summary>
            public static string BuildExceptionString(string message, Trace trace)
            {
                string path = "comparing " + trace.OldToplevelType;
                if (trace.NewToplevelType != trace.OldToplevelType)
                    path += " " + trace.NewToplevelType;
                foreach (var p in trace.Path)
                    path += "::" + p;
                path += ":" + message;
                return path;
            }
		}
	}
}
