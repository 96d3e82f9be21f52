/*
 * Walks an object graph depth first and reports each step to a caller's handler, passing the
 * value, an ElementInfo that records where it sits and the caller's parameter. Each ElementInfo
 * links to its parent and names its slot by member, list index or dictionary key. A container gets
 * PushContainer before its children and PopContainer after them. GetPathString later turns such a
 * chain into a readable path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace MetaDataDefinition.Revisions.R1
{
	public class ElementInfo
	{
		public enum Op
		{
			Primitive,
			PushContainer,
			PopContainer
		}

		public ElementInfo parent;
		public object container;
		public MemberInfo memberInfo;
		public string dictionaryKey;
		/// <summary>
		/// Stays -1 unless the element is a list item.
		/// </summary>
		public int listIndex = -1;

		public bool IsList { get; private set; }

		/// <summary>
		/// A dictionary key takes precedence, then a list index, then the member name; an element
		/// with none of these gives null.
		/// </summary>
		public string GetElementName()
		{
			if (dictionaryKey != null)
				return dictionaryKey;
			if (listIndex >= 0)
				return listIndex.ToString(CultureInfo.InvariantCulture);
			return memberInfo?.Name;
		}

		/// <summary>
		/// Climbs from element to the root, passing each element together with the one below it
		/// (null for the first), drops empty names and reverses the list. With e.GetElementName()
		/// and '.', the Name of entry 2 in the root's Items list yields 'Items.2.Name', because the
		/// root itself has no ElementInfo.
		/// </summary>
		public static string GetPathString(ElementInfo element, string separator, Func<ElementInfo, ElementInfo, string> getElementName)
		{
			var parts = new List<string>();
			ElementInfo child = null;
			for (var current = element; current != null; child = current, current = current.parent)
			{
				var name = getElementName(current, child);
				if (!string.IsNullOrEmpty(name))
					parts.Add(name);
			}
			parts.Reverse();
			return string.Join(separator, parts);
		}

		public static void EnumerateObject<T>(object root, T param, Action<Op, object, ElementInfo, T> handler)
		{
			Enumerate(root, null, param, handler, new HashSet<object>());
		}

		static void Enumerate<T>(object value, ElementInfo info, T param, Action<Op, object, ElementInfo, T> handler, HashSet<object> visited)
		{
			// A leaf, meaning null or a primitive-like value, also receives PopContainer, with no
			// PushContainer before it.
			if (value == null || IsPrimitive(value.GetType()))
			{
				handler(Op.Primitive, value, info, param);
				handler(Op.PopContainer, value, info, param);
				return;
			}
			// A value is in visited only while it is on the current path, since it is removed
			// after its children. A cycle back to an ancestor is therefore skipped with no handler
			// call, while a value shared by two branches is walked twice. Matching uses the
			// values' own Equals.
			if (!visited.Add(value))
				return;

			handler(Op.PushContainer, value, info, param);
			// Dictionaries are tested before IEnumerable, and strings are caught as primitive
			// above, because both are enumerable too.
			if (value is IDictionary dictionary)
			{
				foreach (DictionaryEntry entry in dictionary)
					Enumerate(entry.Value, new ElementInfo { parent = info, container = value, dictionaryKey = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) }, param, handler, visited);
			}
			else if (value is IEnumerable list)
			{
				var index = 0;
				foreach (var item in list)
					Enumerate(item, new ElementInfo { parent = info, container = value, listIndex = index++, IsList = true }, param, handler, visited);
			}
			else
			{
				// Only public instance fields and readable, non-indexed properties are walked.
				foreach (var member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
				{
					object memberValue;
					if (member is FieldInfo field)
						memberValue = field.GetValue(value);
					else if (member is PropertyInfo property && property.CanRead && property.GetIndexParameters().Length == 0)
						memberValue = property.GetValue(value);
					else
						continue;
					Enumerate(memberValue, new ElementInfo { parent = info, container = value, memberInfo = member }, param, handler, visited);
				}
			}
			handler(Op.PopContainer, value, info, param);
			visited.Remove(value);
		}

		static bool IsPrimitive(Type type)
		{
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
				|| type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);
		}
	}
}
