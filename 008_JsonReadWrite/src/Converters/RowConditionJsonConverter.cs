/*
 * Creates the RowConditionDefinition subclass named by the JSON's Kind and populates it from the
 * buffered object. ReadJson turns Kind into a RowConditionKind. ResolveType maps four kinds to
 * their own classes and every other kind to the base class. Writing is left to the default
 * serializer.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	/// <summary>
	/// Reads a role's row condition (AccessPolicyDefinition.BusinessObjectRowConditions, a group's Conditions) as the
	/// condition class of its Kind, which AppDesignRoleController and RowConditionQuery cast it to.
	/// </summary>
	public class RowConditionJsonConverter : JsonConverter
	{
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(RowConditionDefinition);
		}

		public static Type ResolveType(RowConditionKind kind)
		{
			switch (kind)
			{
				case RowConditionKind.Expression:
					return typeof(ExpressionRowCondition);
				case RowConditionKind.Group:
					return typeof(GroupRowCondition);
				case RowConditionKind.UserAssociatedList:
					return typeof(UserAssociatedListRowCondition);
				case RowConditionKind.UserAssociatedSubtree:
					return typeof(UserAssociatedSubtreeRowCondition);
				default:
					return typeof(RowConditionDefinition);
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject json = JObject.Load(reader);
			JToken kind;
			// A missing or null Kind counts as CurrentUser, which has no case in ResolveType and
			// so yields a plain RowConditionDefinition.
			RowConditionKind parsed = RowConditionKind.CurrentUser;
			if (json.TryGetValue("Kind", StringComparison.OrdinalIgnoreCase, out kind) && kind.Type != JTokenType.Null)
			{
				// An integer is cast without checking that it names a member, so an undefined
				// number also ends in the base class. A string is matched ignoring case, e.g.
				// "group" gives GroupRowCondition, and an unknown name makes Enum.Parse throw
				// ArgumentException.
				parsed = kind.Type == JTokenType.Integer
					? (RowConditionKind)(int)kind
					: (RowConditionKind)Enum.Parse(typeof(RowConditionKind), (string)kind, true);
			}
			object result = Activator.CreateInstance(ResolveType(parsed));
			using (JsonReader objectReader = json.CreateReader())
			{
				serializer.Populate(objectReader, result);
			}
			return result;
		}

		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
