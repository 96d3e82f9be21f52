/*
 * Serializes ExpressionNode objects with the reflection helper in JavaScriptConverterBase. It
 * deserializes them by writing the received dictionary back out as JSON text with the
 * JsonReadWrite serializer and then reading that text as the requested type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.JavaScriptConverters
{
    public class ExpressionNodeJavaScriptConverter : JavaScriptConverterBase
    {
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // The round trip through JSON text lets JsonSerializer build the node instead of
            // mapping dictionary entries to members here.
            var json = JsonSerializer.Instance.Serialize(dictionary);
            var expressionNode = JsonSerializer.Instance.Deserialize(json, type);
            return expressionNode;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            return SerializeToDictionary(obj);
        }

        public override IEnumerable<Type> SupportedTypes
        {
            // A new array is built on every read.
            get { return new[] { typeof(ExpressionMetaData.ExpressionNode) }; }
        }
    }
}
