/*
 * Picks the concrete form-control class for a FormControlMetaData from the JSON's Category, then
 * fills an instance of it. ReadJson buffers the object into a JObject and parses Category into
 * FormControlCategory. It passes that value to ResolveType, together with whether a FieldRef
 * property exists, and ResolveType maps groups of category spellings to one class each. A missing
 * or unparsable Category, or one that is neither a string nor an integer, keeps the requested
 * type. The instance is then populated from the buffered JSON by the same serializer, so its
 * members still go through the serializer's other converters.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	/// <summary>
	/// Reads a form control as the control class of its Category (the classes that the form designer writes for each category).
	/// </summary>
	public class FormControlMetaDataJsonConverter : JsonConverter
	{
		private const string CategoryProperty = "Category";

		/// <summary>
		/// With CanWrite false, Json.NET writes these objects with its default serialization.
		/// </summary>
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(FormControlMetaData);
		}

		/// <summary>
		/// Several members map to one class, e.g. link, Link, LinkField and LookupCombo all give
		/// FormLinkFieldControlMetaData; hasField is consulted only in the default branch.
		/// </summary>
		public static Type ResolveType(FormControlCategory category, bool hasField)
		{
			switch (category)
			{
				case FormControlCategory.link:
				case FormControlCategory.combo:
				case FormControlCategory.Link:
				case FormControlCategory.LinkField:
				case FormControlCategory.Combobox:
				case FormControlCategory.LookupCombo:
					return typeof(FormLinkFieldControlMetaData);
				case FormControlCategory.FormLinkFieldOnCondition:
					return typeof(FormLinkFieldOnConditionControlMetaData);
				case FormControlCategory.currency:
				case FormControlCategory.Currency:
					return typeof(FormCurrencyControlMetaData);
				case FormControlCategory.Radio:
				case FormControlCategory.RadioButton:
					return typeof(FormRadioButtonControlMetaData);
				case FormControlCategory.CommandButton:
					return typeof(FormCommandButtonControlMetaData);
				case FormControlCategory.HyperLink:
					return typeof(FormURLButtonControlMetaData);
				case FormControlCategory.FlexList:
				case FormControlCategory.V4FlexList:
					return typeof(FormFlexListControlControlMetaData);
				case FormControlCategory.FlexUploadList:
					return typeof(FormFlexUploadListControlMetaData);
				case FormControlCategory.Grid:
				case FormControlCategory.GridView:
				case FormControlCategory.DataGrid:
					return typeof(GridControlMetaData);
				case FormControlCategory.Image:
				case FormControlCategory.image:
					return typeof(FormPictureControlMetaData);
				case FormControlCategory.Label:
				case FormControlCategory.Header:
				case FormControlCategory.Section:
					return typeof(FormLabelControlMetaData);
				default:
					// the data categories (text, numeric, date, multiline, checkBox, ...) show and edit one field
					return hasField ? typeof(FormDataControlMetaData) : typeof(FormControlMetaData);
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			// Loading the whole object first lets Category be found wherever it stands among the
			// properties, before an instance is chosen.
			JObject json = JObject.Load(reader);
			JToken category;
			// Enum.TryParse is case-sensitive here, so link and Link parse to their own members.
			// An integer Category parses as its number, and a number that names no member still
			// succeeds and lands in ResolveType's default branch.
			FormControlCategory parsed;
			// the category is named, or numbered as the metadata writer writes enums
			Type concreteType = json.TryGetValue(CategoryProperty, StringComparison.OrdinalIgnoreCase, out category) && (category.Type == JTokenType.String || category.Type == JTokenType.Integer)
				&& Enum.TryParse((string)category, false, out parsed)
				? ResolveType(parsed, json.GetValue("FieldRef", StringComparison.OrdinalIgnoreCase) != null)
				: objectType;

			// Activator.CreateInstance needs a public parameterless constructor on the chosen
			// class. Populate fills this instance in place rather than deserializing it again, so
			// the converter is not asked to read the same object twice.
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
