/*
 * Supplies the argument and document helpers shared by the expression functions. The Get...Arg
 * methods read one slot of an argument array, apply a default or throw a FormatException naming
 * the 1-based argument and the calling function, and coerce the value to a number, currency,
 * integer, boolean or date. The JSON and XML helpers take a document string plus a name or 1-based
 * position, disable external resolution, reparse selected nodes into fresh documents, and differ
 * in whether a miss returns the input, an empty string or an enclosing element. The rest compute
 * current dates, check constant arguments at parse time, and format recommendation data.
 */
namespace DataLayer.Expressions
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;
    using MetaDataDefinition;
    using MetaDataDefinition.Revisions.R1;
    using Mindbox.Data.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using QuerySyntax = Mindbox.Data.Linq;


    public static partial class ExpressionFunctionImpl
    {

        /// <summary>
        /// Deserializes JSON into an ExpandoObject, takes the node GetSpecificNodeOfChildNodes
        /// returns for nodeName, and serializes it back. An empty object "{}" becomes "", and null
        /// or empty input returns "" without parsing.
        /// </summary>
        private static string GetObject(string jsonString, string nodeName, string function)
        {
            string result = "";
            bool isNodeExisting = false;
            try
            {
                if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName))
                {
                    dynamic json = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, new ExpandoObjectConverter());
                    var node = GetSpecificNodeOfChildNodes(json, nodeName, ref isNodeExisting);
                    result = JsonConvert.SerializeObject(node);

                    result = result == "{}" ? "" : result;
                }
            }
            catch (Exception)
            {
                // Any exception inside the try, including one raised by the node lookup, is
                // reported as a FormatException naming the input and nodeName.
                throw new FormatException(S._S("The Json string {0} is invalid in argument {1} of a call to {2}.", jsonString, nodeName, function));
            }
            return result;

        }

        /// <summary>
        /// Returns the key at a 0-based position among the object's keys and sets isFindtheNode to
        /// match. Keys follow the ExpandoObject's order, so for {"a":1,"b":2} position 1 gives "b"
        /// and position 2 gives "" with the flag false.
        /// </summary>
        public static dynamic GetFieldNameFromNode(dynamic message, int position, ref bool isFindtheNode)
        {
            string result = "";
            IDictionary<string, Object> messageDic;
            ExpandoObject notesnode;
            notesnode = new ExpandoObject();
            // Anything that is not a string-keyed dictionary is treated as empty, so no position
            // matches it.
            messageDic = message as IDictionary<string, Object> ?? new Dictionary<string, Object>();

            if (messageDic.Keys.Count > position)
            {
                isFindtheNode = true;

                result = messageDic.Keys.ElementAt(position);

            }
            else
            {
                isFindtheNode = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the property name at a 0-based position of the top-level JSON object.
        /// </summary>
        private static string GetJSONPropertyName(string jsonString, int position, string function)
        {
            string result = "";
            bool isFindtheNode = false;
            try
            {
                // A negative position or empty input returns "" without parsing; malformed JSON
                // surfaces as a FormatException.
                if (!string.IsNullOrEmpty(jsonString) && position > -1)
                {
                    var json = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, new ExpandoObjectConverter());
                    result = GetFieldNameFromNode(json, position, ref isFindtheNode);
                }
            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Json string {0} is invalid in argument {1} of a call to {2}.", jsonString, result, function));
            }
            return result;

        }

        /// <summary>
        /// Returns the OuterXml of the first element named tagName inside the root's first child,
        /// or "" when none exists or an argument is empty.
        /// </summary>
        private static string GetXmlElement(string XmlString, string tagName, string function)
        {
            string result = "";
            try {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(tagName)) {
                    XmlDocument doc = new XmlDocument();
                    // Clearing XmlResolver stops LoadXml from fetching external DTDs or entities;
                    // each helper below does the same.
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0) {
                        // The root's first child is reparsed as its own document.
                        // GetElementsByTagName on a document includes its root, so the first child
                        // itself matches when its name equals tagName. A root without children, or
                        // a first child that is not well-formed alone such as a text node, throws
                        // and is reported as the FormatException below.
                        string input = doc.DocumentElement.FirstChild.OuterXml;

                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(input);
                        XmlNodeList xNodeList = xDoc.GetElementsByTagName(tagName);
                        if (xNodeList.Count > 0) {
                            result = xNodeList[0].OuterXml;

                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of a call to {2}.", XmlString, tagName, function));
            }

            return result;

        }

        /// <summary>
        /// Like GetXmlElement but searches the root's last child, and on a miss returns the whole
        /// input string instead of "".
        /// </summary>
        private static string GetXmlElementCollection(string XmlString, string elementName, string function)
        {

            string result = "";
            bool isEntireXMLString = false;
            try
            {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(elementName))
                {
                    //To derive the last element
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        isEntireXMLString = true;
                        string input = doc.DocumentElement.LastChild.OuterXml;

                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(input);
                        XmlNodeList xNodeList = xDoc.GetElementsByTagName(elementName);
                        if (xNodeList.Count > 0)
                        {
                            isEntireXMLString = true;
                            result = xNodeList[0].OuterXml;
                        }
                        else
                        {
                            isEntireXMLString = false;
                        }

                    }
                    else
                    {
                        isEntireXMLString = false;
                    }
                }
            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of a call to {2}.", XmlString, elementName, function));
            }
            // The input comes back whenever nothing was found: empty arguments, no matching
            // element, or a document with no children. A found element always sets the flag, so
            // its OuterXml is kept.
            result = (string.IsNullOrEmpty(result) && !isEntireXMLString) ? XmlString : result;
            return result;

        }

        /// <summary>
        /// Finds elements named elementName anywhere below the root and returns the OuterXml of the
        /// last one whose attribute value equals attributeVal ignoring case; with no match, or any
        /// empty argument, the whole input string is returned.
        /// </summary>
        public static string GetXmlElementwithAttribute(string XmlString, string elementName, string attribute, string attributeVal, string function)
        {
            string result = "";
            bool isEntireXMLString = false;
            try
            {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(elementName) && !string.IsNullOrEmpty(attribute) && !string.IsNullOrEmpty(attributeVal))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        isEntireXMLString = true;
                        // Calling GetElementsByTagName on the root element searches its
                        // descendants only, so the root itself never matches here.
                        XmlNodeList xNodeList = doc.DocumentElement.GetElementsByTagName(elementName);
                        if (xNodeList.Count > 0)
                        {
                            // Each iteration overwrites the flag, but result keeps the latest
                            // match, so a later non-matching element does not undo an earlier
                            // match; the fallback at the end applies only while result is still
                            // empty.
                            for (int i = 0; i < xNodeList.Count; i++)
                            {
                                XmlDocument xDoc = new XmlDocument();
                                xDoc.LoadXml(xNodeList[i].OuterXml);
                                if (xDoc.DocumentElement.GetAttributeNode(attribute) != null)
                                {
                                    if (xDoc.DocumentElement.GetAttributeNode(attribute).Name == attribute)
                                    {
                                        // ToLower uses the current culture on both sides of the
                                        // comparison.
                                        if (xDoc.DocumentElement.GetAttributeNode(attribute).Value.ToLower() == attributeVal.ToLower())
                                        {
                                            isEntireXMLString = true;
                                            result = xDoc.DocumentElement.OuterXml;
                                        }
                                        else
                                        {
                                            isEntireXMLString = false;
                                        }
                                    }
                                    else
                                    {
                                        isEntireXMLString = false;
                                    }
                                }
                                else
                                {
                                    isEntireXMLString = false;
                                }

                            }
                        }
                        else
                        {
                            isEntireXMLString = false;
                        }

                    }
                    else
                    {
                        isEntireXMLString = false;
                    }

                }
            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of {2} of {3} a call to {4}.", XmlString, elementName, attribute, attributeVal, function));
            }

            result = (string.IsNullOrEmpty(result) && isEntireXMLString == false) ? XmlString : result;
            return result;
        }
        /// <summary>
        /// The 1-based position picks the nth element named elementName below the root; returns the
        /// inner text of its first subElementName descendant. On any miss, or an invalid argument
        /// such as position 0, the whole input string is returned instead.
        /// </summary>
        public static string GetLogicalfromElementForXML(string XmlString, string elementName, int position, string subElementName, string function)
        {
            string result = "";
            bool isSubelementPresent = false;
            try
            {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(elementName) && position > 0 && !string.IsNullOrEmpty(subElementName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        isSubelementPresent = true;
                        XmlNodeList xNodeList = doc.DocumentElement.GetElementsByTagName(elementName);
                        if (xNodeList.Count > position - 1)
                        {
                            isSubelementPresent = true;
                            XmlDocument xDoc = new XmlDocument();
                            // Indexing with position - 1 stays in range because Count > position -
                            // 1 was checked; position 2 needs at least two matching elements.
                            xDoc.LoadXml(xNodeList[position - 1].OuterXml);
                            XmlNodeList subNodeList = xDoc.DocumentElement.GetElementsByTagName(subElementName);
                            if (subNodeList.Count > 0)
                            {
                                isSubelementPresent = true;
                                result = subNodeList[0].InnerText;
                            }
                            else
                            {
                                isSubelementPresent = false;
                            }

                        }
                        else
                        {
                            isSubelementPresent = false;
                        }

                    }
                    else
                    {
                        isSubelementPresent = false;
                    }

                }
            }
            catch (Exception)
            {

                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", XmlString, elementName, position, subElementName, function));
            }
            result = (string.IsNullOrEmpty(result) && isSubelementPresent == false) ? XmlString : result;
            return result;
        }

        /// <summary>
        /// Same lookup as GetLogicalfromElementForXML, but every miss yields an empty string rather
        /// than the input.
        /// </summary>
        public static string GetStringFromElementForXML(string XmlString, string elementName, int position, string subElementName, string function)
        {
            string result = string.Empty;
            bool isSubelementPresent = false;
            try
            {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(elementName) && position > 0 && !string.IsNullOrEmpty(subElementName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        isSubelementPresent = true;
                        XmlNodeList xNodeList = doc.DocumentElement.GetElementsByTagName(elementName);
                        if (xNodeList.Count > position - 1)
                        {
                            isSubelementPresent = true;
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xNodeList[position - 1].OuterXml);
                            XmlNodeList subNodeList = xDoc.DocumentElement.GetElementsByTagName(subElementName);
                            if (subNodeList.Count > 0)
                            {
                                isSubelementPresent = true;
                                result = subNodeList[0].InnerText;

                            }
                            else
                            {
                                isSubelementPresent = false;
                            }

                        }
                        else
                        {
                            isSubelementPresent = false;
                        }

                    }
                    else
                    {
                        isSubelementPresent = false;
                    }

                }
                // Misses already leave result empty, so the empty string is kept in every case
                // where the flag is false.
                result = (string.IsNullOrEmpty(result) && isSubelementPresent == false) ? string.Empty : result;

            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", XmlString, elementName, position, subElementName, function));
            }
            return result;
        }


        /// <summary>
        /// Picks the nth (1-based) element named elementName below the root and returns the value
        /// of the given attribute on it; a missing attribute, element or argument gives "".
        /// </summary>
        public static string GetStringFromAttributeForXML(string xmlString, string elementName, int position, string attribute, string function)
        {
            string result = string.Empty;
            bool isAttributePresent = false;
            try
            {
                if (!string.IsNullOrEmpty(xmlString) && !string.IsNullOrEmpty(elementName) && position > 0 && !string.IsNullOrEmpty(attribute))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(xmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        isAttributePresent = true;
                        XmlNodeList xNodeList = doc.DocumentElement.GetElementsByTagName(elementName);
                        if (xNodeList.Count > position - 1)
                        {
                            isAttributePresent = true;
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xNodeList[position - 1].OuterXml);
                            // GetAttribute returns an empty string for a missing attribute, so an
                            // attribute present with an empty value is treated the same as an
                            // absent one.
                            var subNode = xDoc.DocumentElement.GetAttribute(attribute);
                            if (!string.IsNullOrEmpty(subNode))
                            {
                                isAttributePresent = true;
                                result = subNode;

                            }
                            else
                            {
                                isAttributePresent = false;
                            }

                        }
                        else
                        {
                            isAttributePresent = false;
                        }

                    }
                    else
                    {
                        isAttributePresent = false;
                    }

                }
                result = (string.IsNullOrEmpty(result) && isAttributePresent == false) ? string.Empty : result;

            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", xmlString, elementName, position, attribute, function));
            }
            return result;
        }

        /// <summary>
        /// Picks the nth (1-based) elementName below the root and its first subElementName
        /// descendant. If that sub-element has more than one child node, the whole nth element's
        /// OuterXml is returned; otherwise its text, normalized as a number when it parses. Misses
        /// return "".
        /// </summary>
        public static string GetNumberFromElementForXML(string XmlString, string elementName, int position, string subElementName, string function)
        {
            string result = "";
            try
            {
                if (!string.IsNullOrEmpty(XmlString) && !string.IsNullOrEmpty(elementName) && position > 0 && !string.IsNullOrEmpty(subElementName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(XmlString);
                    if (doc.ChildNodes.Count > 0)
                    {
                        XmlNodeList xNodeList = doc.DocumentElement.GetElementsByTagName(elementName);

                        if (xNodeList.Count > 0 && xNodeList.Count > position - 1)
                        {
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(xNodeList[position - 1].OuterXml);
                            XmlNodeList subNodeList = xDoc.DocumentElement.GetElementsByTagName(subElementName);
                            if (subNodeList.Count > 0)
                            {
                                var value = subNodeList[0].OuterXml;

                                XmlDocument xxDoc = new XmlDocument();
                                xxDoc.LoadXml(value);
                                // Child nodes include text nodes, so a sub-element holding only
                                // plain text has one child and takes the numeric branch.
                                if (xxDoc.DocumentElement.ChildNodes.Count > 1)
                                {
                                    result = xNodeList[position - 1].OuterXml;

                                }
                                else
                                {
                                    result = subNodeList[0].InnerText;
                                    double convertedNumber = 0;
                                    //Convert the string to number
                                    if (double.TryParse(result, out convertedNumber))
                                    {
                                        // The round trip through double uses the current culture
                                        // in both directions; with "." as decimal separator,
                                        // "007.50" becomes "7.5". Text that does not parse is
                                        // returned unchanged.
                                        result = convertedNumber.ToString();

                                    };
                                }


                            }
                        }

                    }

                }
            }
            catch (Exception)
            {
                throw new FormatException(S._S("The Xml string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", XmlString, elementName, position, subElementName, function));
            }
            return result;
        }

        /// <summary>
        /// Requires an already-built Regex object in slot n; a missing, null or other-typed
        /// argument throws a FormatException with the 1-based position.
        /// </summary>
        private static Regex GetRegexArg(object[] args, int n, string function)
        {
            if (n >= args.Length || args[n] == null || !(args[n] is Regex))
            {
                throw new FormatException(S._S("Argument must be a regular expresion in argument {0} of a call to {1}.", n + 1, function));
            }
            return args[n] as Regex;
        }

        private static double GetDoubleArg(object[] args, int n, string function, double? defaultValue = null)
        {
            if (n >= args.Length || args[n] == null)
            {
                if (defaultValue == null)
                {
                    throw new FormatException(S._S("Argument cannot be null in argument {0} of a call to {1}.", n + 1, function));
                }
                else
                {
                    return (double)defaultValue;
                }
            }
            try
            {
                return Convert.ToDouble(args[n]);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to a number in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// A missing or null argument returns defaultValue, or throws when none is given.
        /// </summary>
        private static object GetNumberArg(object[] args, int n, string function, object defaultValue = null)
        {

            if (n >= args.Length || args[n] == null)
            {
                if (defaultValue == null)
                {
                    throw new FormatException(S._S("Argument cannot be null in argument {1} of a call to {2}.", null, n + 1, function));
                }
                else
                {
                    return defaultValue;
                }
            }
            object obj = args[n];
            // Numeric primitives are returned unchanged with their own type, so callers may
            // receive decimal, double, float, int, long or short.
            if (obj is decimal || obj is double || obj is float || obj is int || obj is long || obj is Int16)
            {
                return obj;
            }
            else if (obj is Currency)
            {
                return ((Currency)obj).Value;
            }
            try
            {
                return Convert.ToDouble(obj);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to a number in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Nullable form: a missing or null argument returns null instead of a default.
        /// Convert.ToInt32 rounds fractional numbers to even, so 2.5 gives 2, while the text "2.5"
        /// throws and is rewrapped.
        /// </summary>
        private static int? GetInt32Arg(object[] args, int n, string function)
        {
            if (n >= args.Length || args[n] == null)
            {
                return null;
            }
            try
            {
                return Convert.ToInt32(args[n]);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to an integer in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Same conversion, returning defaultValue for a missing or null argument; LastYears calls
        /// it with a default of 0.
        /// </summary>
        internal static int GetInt32Arg(object[] args, int n, string function, int defaultValue)
        {
            if (n >= args.Length || args[n] == null)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToInt32(args[n]);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to an integer in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Int64 counterpart of the nullable overload, returning null for a missing or null
        /// argument.
        /// </summary>
        private static long? GetInt64Arg(object[] args, int n, string function)
        {
            if (n >= args.Length || args[n] == null)
            {
                return null;
            }
            try
            {
                return Convert.ToInt64(args[n]);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to an integer in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Int64 counterpart returning defaultValue when the argument is missing or null.
        /// </summary>
        private static long GetInt64Arg(object[] args, int n, string function, long defaultValue)
        {
            if (n >= args.Length || args[n] == null)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToInt64(args[n]);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to an integer in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Unlike GetNumberArg, a missing argument returns defaultValue even when that is null, so
        /// this never throws for absence.
        /// </summary>
        private static object GetNumberOrCurrencyArg(object[] args, int n, string function, object defaultValue = null)
        {
            if (n >= args.Length || args[n] == null)
            {
                return defaultValue;
            }

            object obj = args[n];
            // Currency is kept as is here rather than unwrapped.
            if (obj is decimal || obj is double || obj is float || obj is int || obj is long || obj is short || obj is Currency)
            {
                return obj;
            }

            Currency currencyValue;
            if (obj is string)
            {
                if (Currency.TryParse(obj as string, out currencyValue))
                {
                    return currencyValue;
                }
                else
                {
                    decimal decimalValue;
                    if (decimal.TryParse(obj as string, out decimalValue))
                        return decimalValue;
                }
            }

            try
            {
                return Convert.ToDouble(obj);
            }
            catch (Exception)
            {
                throw new FormatException(S._S("Cannot convert {0} to a number or currency value in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// Always returns a Currency unless a default is supplied for a missing argument; a missing
        /// argument without a default throws.
        /// </summary>
        private static object GetCurrencyArg(ExpressionEvalContext ec, object[] args, int n, string function, object defaultValue = null)
        {
            if (n >= args.Length || args[n] == null)
            {
                if (defaultValue == null)
                {
                    throw new FormatException(S._S("Argument cannot be null in argument {1} of a call to {2}.", null, n + 1, function));
                }
                else
                {
                    return defaultValue;
                }
            }
            object obj = args[n];
            if (obj is Currency)
            {
                return obj;
            }
            if (obj is decimal || obj is double || obj is float || obj is int || obj is long || obj is Int16)
            {
                // Plain numbers are wrapped with the default currency code fetched through
                // CurrencyController on the context's session and connection.
                return new Currency(Convert.ToDecimal(obj), CurrencyController.GetDefaultCurrencyInfo(ec.SessionContext, ec.Connection).CurrencyCode);
            }
            Currency result;
            try
            {
                // Any other value is parsed from its string form as Currency, else converted to
                // decimal with the default code. Only FormatException is rewrapped; other
                // exceptions, such as overflow from Convert.ToDecimal, pass through unchanged.
                if (Currency.TryParse(obj.ToString(), out result))
                {
                    return result;
                }
                else
                    return new Currency(Convert.ToDecimal(obj), CurrencyController.GetDefaultCurrencyInfo(ec.SessionContext, ec.Connection).CurrencyCode);
            }
            catch (FormatException)
            {
                throw new FormatException(S._S("Cannot convert {0} to a number in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }
        /// <summary>
        /// Missing, null or whitespace-only values return defaultValue. Convert.ToBoolean accepts
        /// "true"/"false" in any case for strings and nonzero/zero for numbers; text such as "1"
        /// throws and is rewrapped.
        /// </summary>
        internal static bool GetBooleanArg(object[] args, int n, string function, bool defaultValue = false)
        {
            if (n >= args.Length || args[n] == null || String.IsNullOrWhiteSpace(args[n].ToString()))
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToBoolean(args[n]);
            }
            catch (FormatException)
            {
                throw new FormatException(S._S("Cannot convert {0} to a boolean in argument {1} of a call to {2}.", args[n], n + 1, function));
            }
        }

        /// <summary>
        /// A missing or null argument returns defaultValue, or the current UTC time when none is
        /// given.
        /// </summary>
        private static DateTime GetDateTimeArg(object[] args, int n, string function, ISessionContext context, DateTime? defaultValue = null)
        {
            if (args.Length <= n || args[n] == null)

                if (defaultValue.HasValue)
                {
                    return defaultValue.Value;
                }
                else
                {
                    return DateTime.UtcNow;
                }


            object argObj;
            // Other values are converted through DBDataTypeConversion as a Timestamp using the
            // session context; failure throws a plain Exception rather than a FormatException.
            if (!DBDataTypeConversion.TryConvertValueToType(DBDataType.Timestamp, args[n], out argObj, context: context).ok)
            {
                throw new Exception(S._S("Cannot convert value {0} to DateTime in argument {1} of a call to {2}.", args[n].ToString(), n + 1, function));
            }

            // After a successful conversion, an argument equal to the empty string still yields
            // the current UTC time instead of the converted value.
            if (n < args.Length && args[n] != null && !args[n].Equals(string.Empty))
            {
                return (DateTime)argObj;
            }
            else
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// No conversion is done: the argument must already be a Date, or the cast throws
        /// InvalidCastException.
        /// </summary>
        private static Date GetDateArg(object[] args, int n, string function, Date defaultValue)
        {
            if (n >= args.Length || args[n] == null)
            {
                return defaultValue;
            }
            return (Date)args[n];
        }

        /// <summary>
        /// Current time, in server local time or UTC, with its millisecond part removed:
        /// 10:15:30.742 becomes 10:15:30.
        /// </summary>
        private static DateTime GetApplicationDateTime(bool useServerTimeZone)
        {
            DateTime result = (useServerTimeZone ? DateTime.UtcNow.ToLocalTime() : DateTime.UtcNow);
            return result.AddMilliseconds(-result.Millisecond);
        }

        /// <summary>
        /// tzOffset is in minutes and subtracted from UTC before the date is taken: with 300 at
        /// 03:00 UTC on the 5th, the result is the 4th. When the server time zone is used, the
        /// offset is ignored.
        /// </summary>
        private static DateTime GetApplicationDate(bool useServerTimeZone, int tzOffset = 0)
        {
            if (!useServerTimeZone)
            {
                return DateTime.UtcNow.AddMinutes(-tzOffset).Date;
            }
            else
            {
                return DateTime.UtcNow.ToLocalTime().Date;
            }
        }

        /// <summary>
        /// The session's offset is applied only when the context requests it; otherwise the offset
        /// is 0 and the plain UTC date, or the server's local date, is returned.
        /// </summary>
        private static DateTime GetCurrentDate(ExpressionEvalContext ec)
        {
            int tzOffset = 0;
            if (ec.UseTZOffset)
            {
                tzOffset = ec.SessionContext.SessionTZOffset();
            }
            return GetApplicationDate(ec.Connection.UseServerTimeZone, tzOffset);
        }

        /// <summary>
        /// Checks only constant text formats; non-constant or non-text arguments pass. A valid
        /// format adds an info message showing the current UTC time rendered with it for the author
        /// to confirm; an invalid one adds a warning and returns false.
        /// </summary>
        private static bool CheckDateTimeFormatString(TypedValue formatString, ExpressionStatus.Status status, string function, int n)
        {
            if (formatString.IsCTE && formatString.Type == TypeDescriptor.Text)
            {
                string datetime;
                try
                {
                    datetime = DateTime.UtcNow.ToString((string)formatString.Value);
                    status.AddInfo(S._S("The format string {0} formats the DateTime as follows: {1} in argument {2} of {3}.  Make sure this is correct.", formatString.Value, datetime, n + 1, function));
                    return true;
                }
                catch (FormatException)
                {
                    status.AddWarning(S._S("The format string {0} is invalid in argument {1} of {2}.", formatString.Value, n + 1, function));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates a constant text action name at parse time: a null name or unknown action adds
        /// an error and returns false, the latter with suggestions drawn from all action names. An
        /// ambiguous name only warns and still returns true; non-constant arguments are not
        /// checked.
        /// </summary>
        private static bool CheckActionArg(IList<TypedValue> args, int n, string function, ExpressionStatus.Status status)
        {
            TypedValue arg = args[n];
            if (arg.IsCTE && arg.Type == TypeDescriptor.Text)
            {
                string actionName = arg.Value as string;
                if (actionName == null)
                {
                    status.AddError(S._S("The quick action name is null in argument {0} of a call to {1}.", n + 1, function));
                    return false;
                }
                try
                {
                    if (GetActionIDByName(actionName, status.context, status.outerConnection) == null)
                    {
                        status.AddError(S._S("The quick action {0} does not exist in argument {1} of a call to {2}{3}", actionName, n + 1, function, ExpressionSuggestions.ChoicesOrDoYouMean(actionName, GetAllActionNames(status.context, status.outerConnection), status)));
                        return false;
                    }
                }
                catch (AmbiguousQuickActionException)
                {
                    status.AddWarning(S._S("The quick action name {0} is ambiguous in argument {1} of a call to {2}.", actionName, n + 1, function));
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the caller's connection when given, otherwise opens its own and closes it in
        /// finally; the caller's connection is left open.
        /// </summary>
        private static string GetRecommendations(int incidentNumber, string fieldvalue, string tableRef, ISessionContext context, IConnection outerConnection = null)
        {
            var conn = outerConnection ?? new Connection(context);
            try
            {
                using (var q = new Query((ObjectTableMap)null) { Connection = conn })
                {
                    q.AddTable(tableRef);
                    q.AddField("RecommendedService");
                    q.AddField("RecommendedCategory");
                    q.AddField("RecommendedSubCategory");
                    q.AddField("Accuracy");
                    q.AddField("IsRecommended");
                    // SingleOrDefault returns null when no row has the incident number and throws
                    // when more than one does; that exception leaves through the catch below.
                    q.AddWhere<Record>(r => r.tf["IncidentNumber"] == incidentNumber);
                    // With category "Net", service "VPN", subcategory "Login", accuracy "80" and
                    // fieldvalue "x", the format produces "Net|VPN:Login:80%, Net:VPN:Login%,
                    // 80:x".
                    return q
                        .Select(r => string.Format(
                            CultureInfo.CurrentCulture,
                            "{0}|{1}:{2}:{3}%, {4}:{5}:{6}%, {7}:{8}",
                            r["RecommendedCategory"].AsString(),
                            r["RecommendedService"].AsString(),
                            r["RecommendedSubCategory"].AsString(),
                            r["Accuracy"].AsString(),
                            r["RecommendedCategory"].AsString(),
                            r["RecommendedService"].AsString(),
                            r["RecommendedSubCategory"].AsString(),
                            r["Accuracy"].AsString(),
                            fieldvalue,
                            r["IsRecommended"].AsString()))
                        .SingleOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally { if (outerConnection == null) { conn.Close(); } }
        }
    }
}
