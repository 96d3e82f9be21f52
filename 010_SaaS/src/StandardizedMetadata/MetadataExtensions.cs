using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;

namespace SaaS.StandardizedMetadata
{
    public static class MetadataExtensions
    {
        private const string IdAttribute = "Id";
        private const string IndexAttribute = "Index";
        private const string ClrTypeAttribute = "ClrType";
        private const string ClrNameAttribute = "ClrName";
        private const string ObjectTypeAttribute = "ObjectType";
        private const string DisplayNameAttribute = "DisplayName";
        private const string AggregateTypeAttribute = "AggregateType";
        private const string NullAttribute = "Null";
        private const string SequenceAttribute = "Seq";
        private const string ForSequencesAttribute = "For";
        private const string BusinessObjectElement = "BusinessObject";
        private const string TableRefElement = "TableRef";

        public static string Name(this MetadataType metadataType)
        {
            return metadataType.ToString();
        }

        public static MetadataType MetadataType(this XElement element)
        {
            MetadataType result;
            return element != null && Enum.TryParse(element.Name.LocalName, true, out result) ? result : StandardizedMetadata.MetadataType.Unknown;
        }

        public static string AttributeValue(this XElement element, string name)
        {
            return element?.Attribute(name)?.Value;
        }

        public static XElement TrimAttribute(this XElement element, string name)
        {
            element?.Attribute(name)?.Remove();
            return element;
        }

        public static IEnumerable<XElement> TrimElements(this XElement element, params string[] names)
        {
            if (element == null)
            {
                return Enumerable.Empty<XElement>();
            }

            var set = new HashSet<string>(names ?? new string[0], StringComparer.OrdinalIgnoreCase);
            element.Elements().Where(e => set.Contains(e.Name.LocalName)).Remove();
            return element.Elements().ToList();
        }

        public static string Id(this XElement element)
        {
            return element.AttributeValue(IdAttribute);
        }

        public static XElement Id(this XElement element, string id)
        {
            return SetAttribute(element, IdAttribute, id);
        }

        public static string Index(this XElement element)
        {
            return element.AttributeValue(IndexAttribute);
        }

        public static XElement Index(this XElement element, string index)
        {
            return SetAttribute(element, IndexAttribute, index);
        }

        public static Type ClrType(this XElement element)
        {
            var name = element.AttributeValue(ClrTypeAttribute);
            return name == null ? null : TypeNameToType(name);
        }

        public static XElement ClrType(this XElement element, Type type)
        {
            return SetAttribute(element, ClrTypeAttribute, type?.FullName);
        }

        public static string ClrName(this XElement element)
        {
            return element.AttributeValue(ClrNameAttribute);
        }

        public static XElement ClrName(this XElement element, string name)
        {
            return SetAttribute(element, ClrNameAttribute, name);
        }

        public static string ObjectType(this XElement element)
        {
            return element.AttributeValue(ObjectTypeAttribute);
        }

        public static XElement ObjectType(this XElement element, string objectType)
        {
            return SetAttribute(element, ObjectTypeAttribute, objectType);
        }

        public static string DisplayName(this XElement element)
        {
            return element.AttributeValue(DisplayNameAttribute);
        }

        public static XElement DisplayName(this XElement element, string displayName)
        {
            return SetAttribute(element, DisplayNameAttribute, displayName);
        }

        public static AggregateType AggregateType(this XElement element)
        {
            AggregateType result;
            return Enum.TryParse(element.AttributeValue(AggregateTypeAttribute), true, out result) ? result : MetaDataDefinition.Revisions.R1.AggregateType.none;
        }

        public static XElement AggregateType(this XElement element, AggregateType aggregateType)
        {
            return SetAttribute(element, AggregateTypeAttribute, aggregateType.ToString());
        }

        public static bool Null(this XElement element)
        {
            return string.Equals(element.AttributeValue(NullAttribute), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static XElement Null(this XElement element, bool isNull)
        {
            return SetAttribute(element, NullAttribute, isNull ? "true" : null);
        }

        public static string Sequence(this XElement element)
        {
            return element.AttributeValue(SequenceAttribute);
        }

        public static string ForSequences(this XElement element)
        {
            return element.AttributeValue(ForSequencesAttribute);
        }

        public static string ReadBusinessObject(this XElement element)
        {
            if (element == null)
            {
                return null;
            }

            return element.Element(BusinessObjectElement)?.Value
                ?? element.Element(TableRefElement)?.Value
                ?? element.ObjectType();
        }

        public static string ReadBusinessObjectB4Pluralized(this XElement element)
        {
            var businessObject = element.ReadBusinessObject();
            return string.IsNullOrEmpty(businessObject) ? businessObject : businessObject.TrimEnd('#');
        }

        public static string ConvertXElementToString(this XElement element)
        {
            return element?.ToString(SaveOptions.DisableFormatting);
        }

        public static XElement Compare(this XElement element, XElement other)
        {
            if (XNode.DeepEquals(element, other))
            {
                return null;
            }

            return new XElement("Difference",
                new XElement("Old", other),
                new XElement("New", element));
        }

        public static object StandardToNative(this XElement element, ISessionContext sessionContext)
        {
            return MetadataStandardizer.StandardToNative(element, sessionContext);
        }

        public static XElement NativeToStandard(this object metadata)
        {
            return MetadataStandardizer.NativeToStandard(metadata);
        }

        public static XElement NativeToStandardAnyObject(this object metadata, string rootName, MetaDataDefinition.Revisions.R1.AggregateType aggType = MetaDataDefinition.Revisions.R1.AggregateType.none, string objectType = "")
        {
            return MetadataStandardizer.NativeToStandardAnyObject(metadata, rootName, aggType, objectType);
        }

        public static XElement Patch(this XElement element, XElement patch, List<string> warnings)
        {
            throw new NotImplementedException();
        }

        public static JToken StandardToJson(this XElement element, IDictionary<string, Func<XElement, object>> converters)
        {
            if (element == null || element.Null())
            {
                return JValue.CreateNull();
            }

            Func<XElement, object> converter;
            var clrTypeName = element.AttributeValue(ClrTypeAttribute);
            if (clrTypeName != null && converters != null && converters.TryGetValue(clrTypeName, out converter))
            {
                var converted = converter(element);
                return converted as JToken ?? (converted == null ? JValue.CreateNull() : JToken.FromObject(converted));
            }

            var children = element.Elements().ToList();
            switch (element.AggregateType())
            {
                case MetaDataDefinition.Revisions.R1.AggregateType.list:
                case MetaDataDefinition.Revisions.R1.AggregateType.set:
                    return new JArray(children
                        .OrderBy(c => int.TryParse(c.Index(), out var i) ? i : int.MaxValue)
                        .Select(c => c.StandardToJson(converters)));
                case MetaDataDefinition.Revisions.R1.AggregateType.dictionary:
                    var dictionary = new JObject();
                    foreach (var child in children)
                    {
                        dictionary[child.Id() ?? child.Name.LocalName] = child.StandardToJson(converters);
                    }

                    return dictionary;
            }

            if (children.Count == 0)
            {
                return element.Attribute(AggregateTypeAttribute) != null ? (JToken)new JObject() : new JValue(element.Value);
            }

            var result = new JObject();
            foreach (var child in children)
            {
                result[child.ClrName() ?? child.Name.LocalName] = child.StandardToJson(converters);
            }

            return result;
        }

        public static Type TypeNameToType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            var type = Type.GetType(typeName, false);
            if (type != null)
            {
                return type;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        private static XElement SetAttribute(XElement element, string name, string value)
        {
            element?.SetAttributeValue(name, value);
            return element;
        }
    }
}
