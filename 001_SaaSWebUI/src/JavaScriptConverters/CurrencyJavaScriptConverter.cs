/*
 * Maps Currency values to and from the JavaScriptSerializer dictionary form. Both directions use
 * the keys _value and _code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.JavaScriptConverters
{
    public class CurrencyJavaScriptConverter : JavaScriptConverter
    {
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // A missing _value key yields 0, and a missing _code key yields an empty code. Values
            // are converted with the invariant number format, so a string such as "1.5" parses the
            // same under any culture.
            decimal value = default(decimal);
            if (dictionary.TryGetValue("_value", out object valueObj))
            {
                value = Convert.ToDecimal(valueObj, CultureInfo.InvariantCulture.NumberFormat);
            }

            string code = "";
            if (dictionary.TryGetValue("_code", out object codeObj))
            {
                code = Convert.ToString(codeObj, CultureInfo.InvariantCulture.NumberFormat); ;
            }

            return new Currency(value, code);
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // The cast throws InvalidCastException for anything that is not a Currency;
            // JavaScriptSerializer only hands this converter the types listed in SupportedTypes.
            Currency curr = (Currency)obj;

            return new Dictionary<string, object>
            {
                ["_value"] = curr.Value,
                ["_code"] = curr.Code,
            };
        }

        /// <summary>
        /// Static, so every read of SupportedTypes returns the same array.
        /// </summary>
        private static readonly Type[] SupportedTypeArr = new Type[] { typeof(Currency) };

        public override IEnumerable<Type> SupportedTypes
        {
            get { return SupportedTypeArr; }
        }
    }
}
