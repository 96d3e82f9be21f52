/*
 * Json.NET read-only converter that turns a JSON object into the concrete expression node class
 * named by its Kind property. ReadJson buffers the object, reads Kind as a number or a
 * case-insensitive name, asks ResolveType for the class, creates it with its parameterless
 * constructor and lets the serializer fill its properties. Writing is switched off, so nodes are
 * written by the default contract.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Converters
{
	/// <summary>
	/// Reads an expression tree's node (rules, conditions, stored expressions) as the node class of its Kind; a literal
	/// with TemplateItems is a template.
	/// </summary>
	public class ExpressionNodeJsonConverter : JsonConverter
	{
		private const string KindProperty = "Kind";

		/// <summary>
		/// Returning false keeps Json.NET from calling WriteJson, which throws.
		/// </summary>
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			// Matches only the exact base node type, so a property declared as a derived node
			// class bypasses this converter.
			return objectType == typeof(ExpressionMetaData.ExpressionNode);
		}

		public static Type ResolveType(ExpressionMetaData.NodeKind kind, JObject json)
		{
			switch (kind)
			{
				case ExpressionMetaData.NodeKind.Binary:
					return typeof(ExpressionMetaData.BinaryNode);
				case ExpressionMetaData.NodeKind.CaseItem:
					return typeof(ExpressionMetaData.CaseItemNode);
				case ExpressionMetaData.NodeKind.Case:
					return typeof(ExpressionMetaData.CaseNode);
				case ExpressionMetaData.NodeKind.Condition:
					return typeof(ExpressionMetaData.ConditionNode);
				case ExpressionMetaData.NodeKind.Field:
					return typeof(ExpressionMetaData.FieldNode);
				case ExpressionMetaData.NodeKind.Function:
					return typeof(ExpressionMetaData.FunctionNode);
				case ExpressionMetaData.NodeKind.Literal:
					// A Literal kind with a TemplateItems property in any letter case becomes a
					// TemplateNode; the property's value is not checked, so even a null value
					// selects it.
					return json.Property("TemplateItems", StringComparison.OrdinalIgnoreCase) != null
						? typeof(ExpressionMetaData.TemplateNode)
						: typeof(ExpressionMetaData.LiteralNode);
				case ExpressionMetaData.NodeKind.PlaceHolder:
					return typeof(ExpressionMetaData.PlaceHolderNode);
				case ExpressionMetaData.NodeKind.Qualifier:
					return typeof(ExpressionMetaData.QualifierNode);
				case ExpressionMetaData.NodeKind.RegularExpression:
					return typeof(ExpressionMetaData.RegularExpressionNode);
				case ExpressionMetaData.NodeKind.Relationship:
					return typeof(ExpressionMetaData.RelationshipNode);
				case ExpressionMetaData.NodeKind.Selection:
					return typeof(ExpressionMetaData.SelectionNode);
				case ExpressionMetaData.NodeKind.Set:
					return typeof(ExpressionMetaData.SetNode);
				case ExpressionMetaData.NodeKind.StoredExpression:
					return typeof(ExpressionMetaData.StoredExpressionNode);
				case ExpressionMetaData.NodeKind.SubExpression:
					return typeof(ExpressionMetaData.SubExpressionNode);
				case ExpressionMetaData.NodeKind.Unary:
					return typeof(ExpressionMetaData.UnaryNode);
				default:
					// An integer Kind that matches none of the cases above reaches here and
					// throws.
					throw new JsonSerializationException("Expression node kind '" + kind + "' has no node class.");
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			// Loading the whole object first lets Kind be found wherever it appears among the
			// properties.
			JObject json = JObject.Load(reader);
			JToken kind;
			if (!json.TryGetValue(KindProperty, StringComparison.OrdinalIgnoreCase, out kind))
			{
				throw new JsonSerializationException("Expression node without Kind.");
			}

			// Integer kinds are cast with no range check, while strings are matched to enum names
			// ignoring case; a string naming no member makes Enum.Parse throw.
			ExpressionMetaData.NodeKind parsed = kind.Type == JTokenType.Integer
				? (ExpressionMetaData.NodeKind)(int)kind
				: (ExpressionMetaData.NodeKind)Enum.Parse(typeof(ExpressionMetaData.NodeKind), (string)kind, true);
			object result = Activator.CreateInstance(ResolveType(parsed, json));
			// A fresh reader over the buffered object lets Populate fill the new instance with the
			// same serializer and its converters, so nested node properties are read the same way.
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
