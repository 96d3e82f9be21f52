/*
 * Deserializes objects with type-resolved members one JSON property at a time; CanWrite is false,
 * so writing is left to the serializer's default handling. Each property is matched to a public
 * instance field or property by case-insensitive name. Members without a matching
 * TypeResolverAttribute, and null values, go through serializer.Populate on a one-property copy,
 * so normal contract rules apply. Otherwise the attribute's static method is invoked with this
 * converter and a ResolveTypeArgs. The value is then converted to the ActualMemberType that the
 * method leaves and assigned directly.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	internal sealed class TypeResolvingConverter : JsonConverter
	{
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return JsonReadWriteContractResolver.HasTypeResolvers(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject json = JObject.Load(reader);
			// Fills existingValue when one is given; otherwise the type needs a parameterless
			// constructor, which may be non-public.
			object target = existingValue ?? Activator.CreateInstance(objectType, true);

			foreach (JProperty property in json.Properties())
			{
				MemberInfo member = FindMember(objectType, property.Name);
				TypeResolverAttribute resolver = member == null ? null : member.GetCustomAttributes(typeof(TypeResolverAttribute), true).Cast<TypeResolverAttribute>()
					.FirstOrDefault(a => string.IsNullOrEmpty(a.ForMember) || string.Equals(a.ForMember, member.Name, StringComparison.OrdinalIgnoreCase));

				if (resolver == null || property.Value.Type == JTokenType.Null)
				{
					using (JsonReader propertyReader = new JObject(new JProperty(property.Name, property.Value.DeepClone())).CreateReader())
					{
						serializer.Populate(propertyReader, target);
					}
					continue;
				}

				var args = new TypedObjectJsonSink.ResolveTypeArgs
				{
					Container = target,
					Member = member,
					MemberName = member.Name,
					Value = property.Value,
					ActualMemberType = GetMemberType(member)
				};

				// The method is found by name only, on the attribute's Type or on objectType when
				// Type is null. It must be static and take two parameters compatible with this
				// converter and ResolveTypeArgs.
				MethodInfo method = (resolver.Type ?? objectType).GetMethod(resolver.Method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
				if (method == null)
				{
					throw new JsonSerializationException("Type resolver method '" + resolver.Method + "' was not found on " + (resolver.Type ?? objectType).FullName + ".");
				}
				method.Invoke(null, new object[] { this, args });

				// ActualMemberType starts as the declared member type, so a resolver that leaves
				// it alone gets ordinary conversion.
				object value = property.Value.ToObject(args.ActualMemberType, serializer);
				SetMemberValue(member, target, value);
			}

			return target;
		}

		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		internal static MemberInfo FindMember(Type type, string name)
		{
			return type.GetMember(name, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
				.FirstOrDefault();
		}

		internal static Type GetMemberType(MemberInfo member)
		{
			return member is FieldInfo ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
		}

		internal static void SetMemberValue(MemberInfo member, object target, object value)
		{
			if (member is FieldInfo)
			{
				((FieldInfo)member).SetValue(target, value);
			}
			else
			{
				((PropertyInfo)member).SetValue(target, value, null);
			}
		}
	}
}
