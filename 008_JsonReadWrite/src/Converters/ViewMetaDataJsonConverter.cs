using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	/// <summary>
	/// Reads a layout's view as the view class of its Type: a list view (grid) or a form view.
	/// </summary>
	public class ViewMetaDataJsonConverter : JsonConverter
	{
		private const string TypeProperty = "Type";

		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(ViewMetaData);
		}

		public static Type ResolveType(LayoutViewType type)
		{
			switch (type)
			{
				case LayoutViewType.List:
				case LayoutViewType.ListView:
				case LayoutViewType.MobileList:
					return typeof(ListViewMetaData);
				case LayoutViewType.Form:
				case LayoutViewType.FormView:
				case LayoutViewType.DetailView:
				case LayoutViewType.MobileForm:
					return typeof(FormViewMetaData);
				default:
					return typeof(ViewMetaData);
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject json = JObject.Load(reader);
			JToken type;
			LayoutViewType parsed;
			// the Type is written by name (the seeded layouts) or by number (the layouts that the designer generates)
			Type concreteType = json.TryGetValue(TypeProperty, StringComparison.OrdinalIgnoreCase, out type)
				&& (type.Type == JTokenType.String || type.Type == JTokenType.Integer) && Enum.TryParse(type.ToString(), true, out parsed)
				? ResolveType(parsed)
				: objectType;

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
