using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	/// <summary>
	/// Reads a tree node as the container class its members show: a self relationship (TreeRelationshipTag), a relationship
	/// (RelationshipKey or ParentIdProperty), a group-by (GroupByField), a selection of business objects (TableRef), else a literal node;
	/// a container read as TreeContainer keeps only its self-relationship kind, so its records' children are again its records.
	/// </summary>
	public class TreeNodeJsonConverter : JsonConverter
	{
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(TreeNode) || objectType == typeof(TreeContainer);
		}

		public static Type ResolveType(JObject json)
		{
			if (Has(json, "TreeRelationshipTag"))
			{
				return typeof(TreeSelfRelationshipContainer);
			}
			if (Has(json, "RelationshipKey") || Has(json, "ParentIdProperty"))
			{
				return typeof(TreeRelationshipContainer);
			}
			if (Has(json, "GroupByField"))
			{
				return typeof(TreeGroupByContainer);
			}
			return Has(json, "TableRef") ? typeof(TreeSelectBOContainer) : typeof(TreeLiteralContainer);
		}

		private static bool Has(JObject json, string name)
		{
			JToken value;
			return json.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value) && value.Type != JTokenType.Null;
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject json = JObject.Load(reader);
			object result = Activator.CreateInstance(objectType == typeof(TreeContainer) && !Has(json, "TreeRelationshipTag") ? objectType : ResolveType(json));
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
