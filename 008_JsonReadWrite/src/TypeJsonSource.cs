/*
 * Writes a JSON description of a type to a sink. The description holds the type's name, its base
 * type unless that is object or absent, and a members array with a name and type for each public
 * instance field and each settable, non-indexed property. Members marked with either
 * JsonIgnoreAttribute are left out. The rest are sorted by ordinal name, so output order does not
 * depend on reflection order.
 */
using System;
using System.Linq;
using System.Reflection;

namespace JsonReadWrite
{
	public class TypeJsonSource
	{
		private readonly Type _type;

		public TypeJsonSource(Type type)
		{
			_type = type ?? throw new ArgumentNullException(nameof(type));
		}

		public void WriteTo(IJsonSink sink)
		{
			sink.StartJson();
			sink.StartAttribute("name");
			sink.PutValue(TypeName(_type));
			if (_type.BaseType != null && _type.BaseType != typeof(object))
			{
				sink.StartAttribute("base");
				sink.PutValue(TypeName(_type.BaseType));
			}
			sink.StartAttribute("members");
			sink.StartArray();

			var members = _type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => (m is FieldInfo || (m is PropertyInfo && ((PropertyInfo)m).CanWrite && ((PropertyInfo)m).GetIndexParameters().Length == 0))
					&& !m.IsDefined(typeof(JsonIgnoreAttribute), true)
					&& !m.IsDefined(typeof(Newtonsoft.Json.JsonIgnoreAttribute), true))
				.OrderBy(m => m.Name, StringComparer.Ordinal);

			foreach (MemberInfo member in members)
			{
				Type memberType = member is FieldInfo ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
				sink.StartObject();
				sink.StartAttribute("name");
				sink.PutValue(member.Name);
				sink.StartAttribute("type");
				sink.PutValue(TypeName(memberType));
				sink.EndObject();
			}

			sink.EndArray();
			sink.EndJson();
		}

		/// <summary>
		/// Formats generic types recursively with their arguments and cuts off the backtick arity
		/// suffix; e.g. List&lt;Dictionary&lt;string,int&gt;&gt; gives
		/// System.Collections.Generic.List&lt;System.Collections.Generic.Dictionary&lt;System.String,System.Int32&gt;&gt;.
		/// </summary>
		private static string TypeName(Type type)
		{
			if (!type.IsGenericType)
			{
				// FullName is null for generic type parameters such as T, so the bare name is
				// used.
				return type.FullName ?? type.Name;
			}
			string name = type.GetGenericTypeDefinition().FullName ?? type.Name;
			int tick = name.IndexOf('`');
			if (tick >= 0)
			{
				name = name.Substring(0, tick);
			}
			return name + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">";
		}
	}
}
