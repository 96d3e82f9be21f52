/*
 * Makes delegates of type Func<bool, String, ObjectQuery> serialize as an empty object, so they
 * add no members to the output. Deserialization round-trips the dictionary through JsonSerializer
 * into the requested type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using DataLayer;
using JsonReadWrite;

namespace SaaS.WebUI.JavaScriptConverters
{
    public class IgnoreJavaScriptConverter : JavaScriptConverter
    {
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            var json = JsonSerializer.Instance.Serialize(dictionary);
            var node = JsonSerializer.Instance.Deserialize(json, type);
            return node;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // Always empty, whatever the delegate holds.
            return new Dictionary<string, object>();
        }

        public override IEnumerable<Type> SupportedTypes
        {
            get { return new[] { typeof(Func<bool, String, ObjectQuery>) }; }
        }
    }
}
