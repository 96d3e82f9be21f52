/*
 * Chooses the QuickActionMetaData subclass from the JSON's string ActionType, through
 * QuickActionMetaData.GetRuntimeTypeByActionType, and fills an instance of it from the buffered
 * object. CanConvert accepts the base class and every subclass, so members declared as a specific
 * action type are also routed here.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	public class QuickActionMetaDataJsonConverter : JsonConverter
	{
		private const string ActionTypeProperty = "ActionType";

		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return typeof(QuickActionMetaData).IsAssignableFrom(objectType);
		}

		public Type ResolveType(string actionType)
		{
			return QuickActionMetaData.GetRuntimeTypeByActionType(actionType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject json = JObject.Load(reader);
			JToken actionType;
			// A missing or numeric ActionType skips the lookup and uses the existing value's type,
			// or else the requested type.
			Type concreteType = json.TryGetValue(ActionTypeProperty, StringComparison.OrdinalIgnoreCase, out actionType) && actionType.Type == JTokenType.String
				? ResolveType((string)actionType)
				: existingValue?.GetType() ?? objectType; // no type of its own: the one its container made (BusinessRuleDefJsonConverter, by the rule's type)

			// Populate fills the instance in place, so the converter is not entered again for it.
			object result = Activator.CreateInstance(concreteType);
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
