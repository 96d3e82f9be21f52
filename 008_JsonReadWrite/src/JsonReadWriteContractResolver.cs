/*
 * Contract resolver that adds two rules to Newtonsoft's defaults. Members carrying this library's
 * JsonIgnoreAttribute, declared or inherited, are ignored. Object types with a public instance
 * field or property marked TypeResolverAttribute get a TypeResolvingConverter, unless a converter
 * is already set. Contracts are cached per resolver, so each type is checked once.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JsonReadWrite
{
	public class JsonReadWriteContractResolver : DefaultContractResolver
	{
		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			JsonProperty property = base.CreateProperty(member, memberSerialization);
			if (member.IsDefined(typeof(JsonIgnoreAttribute), true))
			{
				property.Ignored = true;
			}
			return property;
		}

		protected override JsonObjectContract CreateObjectContract(Type objectType)
		{
			JsonObjectContract contract = base.CreateObjectContract(objectType);
			if (contract.Converter == null && HasTypeResolvers(objectType))
			{
				contract.Converter = new TypeResolvingConverter();
			}
			return contract;
		}

		internal static bool HasTypeResolvers(Type type)
		{
			return type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
				.Any(m => (m is FieldInfo || m is PropertyInfo) && m.IsDefined(typeof(TypeResolverAttribute), true));
		}
	}
}
