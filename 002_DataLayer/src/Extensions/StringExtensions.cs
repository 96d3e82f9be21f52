using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DataLayer.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// encryption
        /// </summary>
        private const string EncryptionKey = "<encryption-key>";

        /// <summary>
        /// initialization vector
        /// </summary>
        private const string InitializationVector = "<initialization-vector>";
      

        public static bool IsValidRecId(this string value)
        {
            int[] validRecIdLengths = new int[] { 32, 42 };
            return value != null && validRecIdLengths.Contains(value.Length);
        }
        
        public static bool EqualsCI(this string thisString, string value)
        {
            return string.Equals(thisString, value, StringComparison.OrdinalIgnoreCase);
        }

        public static string Quoted(this string thisStr)
        {
            return string.Format("\"{0}\"", thisStr);
        }
        public static string Encrypt(this string unEncryptedString)
        {
            SymmetricKey symmetricKey=null;
            if (CryptoConfig.AllowOnlyFipsAlgorithms)
            {
                symmetricKey = new SymmetricKey(EncryptionKey, InitializationVector,SymmetricKeyType.DES);
            }
            else
            {
                symmetricKey = new SymmetricKey(EncryptionKey, InitializationVector, SymmetricKeyType.RC2);
            }
            return SecuredField.EncryptString(unEncryptedString, symmetricKey);
        }

        public static string Decrypt(this string encryptedString)
        {
            try
            {
                if (CryptoConfig.AllowOnlyFipsAlgorithms)
                {
                    return SecuredField.DecryptString(encryptedString, new SymmetricKey(EncryptionKey, InitializationVector,SymmetricKeyType.DES));
                }
                else
                {
                    return SecuredField.DecryptString(encryptedString, new SymmetricKey(EncryptionKey, InitializationVector,SymmetricKeyType.RC2));
                }
            }
            catch (CryptographicException)
            {
                return encryptedString;
            }

        }
        /// <summary>
        /// checks if a string value is equal to value converted as a string or and string converted to object
        /// </summary>
        /// <param name="thisString"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static bool IsEqualStringValue(this string thisString, object other)
        {
            if (thisString != null)
            {
                if (other != null)
                {
                    if (!(other is string))
                    {
                        return thisString.Equals(Convert.ToString(other, CultureInfo.InvariantCulture), StringComparison.InvariantCulture);
                    }
                    return thisString.Equals((string)other, StringComparison.InvariantCulture);
                }
                return false;
            }
            return other == null;            
        }
        /// <summary>
        /// checks if a non string object value equals a string value.
        /// </summary>
        /// <param name="thisObject"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static bool IsEqualValue(this object thisObject, object other)
        {
            if (thisObject is string)
            {
                return IsEqualStringValue((string)thisObject, other);
            }
            else
            {
                if (!(other is string))
                {
                    return Equals(thisObject, other);
                }
                return IsEqualStringValue((string)other, thisObject);
            }
        }
        /// <summary>
        /// checks if an object is null or empty
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNullOrEmptyValue(this object value)
        {
            return (value == null) || (value is string && string.IsNullOrEmpty((string)value));
        }

        public static string ToBase64UrlString(this byte[] toConvert)
        {
            if (toConvert == null) { throw new ArgumentNullException("toConvert"); }
            return Convert.ToBase64String(toConvert).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// check if string is base64 encoded
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsBase64String(this string value)
        {
            return (value != null) && (value.Length % 4 == 0)
                             && Regex.IsMatch(value, @"^[a-zA-Z0-9\+/]*={0,2}$", RegexOptions.None);            
        }
        /// <summary>
        /// check if is an object is a number
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNumber(this object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
        /// <summary>
        /// findn index of all 
        /// </summary>
        /// <param name="str"></param>
        /// <param name="searchstring"></param>
        /// <returns></returns>
        public static IEnumerable<int> AllIndexesOf(this string str, string searchstring)
        {
            int minIndex = str.IndexOf(searchstring);
            while (minIndex != -1)
            {
                yield return minIndex;
                minIndex = str.IndexOf(searchstring, minIndex + searchstring.Length);
            }
        }

        public static bool CompareText(this string str, string compareWithText, bool caseSensitive)
        {
            if (caseSensitive || ((str == null) || (compareWithText == null)))
            {
                return (str == compareWithText) ? true : false;
            }
            return str.Equals(compareWithText, StringComparison.InvariantCultureIgnoreCase) ? true : false;
        }

        /// <summary>
        /// Truncate longer than its maximum length
        /// </summary>
        /// <param name="toTruncate"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string TruncateIfExceedsLength(this string toTruncate, int maxLength)
        {
            if (string.IsNullOrEmpty(toTruncate) || maxLength < 0) { return toTruncate; }
            if (toTruncate.Length > maxLength) { return toTruncate.Substring(0, maxLength); }
            return toTruncate;
        }

        public static bool IsValidJson(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();

            if (!value.StartsWith("{") || !value.EndsWith("}"))
                if (!value.StartsWith("[") || !value.EndsWith("]"))
                    return false;

            try
            {
                JsonConvert.DeserializeObject(value);
                return true;
            }
            catch
            {
                // invalid json format
                return false;
            }
        }
        /// <summary>
        /// extracts all the root elements in XML if they are or identical type (level) as the collection. For example the return List<string> of
        /// <Object>
        ///     <Hobby id="101" Name="Baseball">
        ///        <HobbyBase>
        ///            <HobbyBaseTag>HOB002</HobbyBaseTag>
        ///            <HobbyBaseName>Baseball</HobbyBaseName>
        ///        </HobbyBase>
        ///    </Hobby>
        ///     <Hobby id="103" Name="Music">
        ///        <HobbyBase>
        ///            <HobbyBaseTag>HOB003</HobbyBaseTag>
        ///            <HobbyBaseName>Music</HobbyBaseName>
        ///        </HobbyBase>
        ///    </Hobby>        
        ///    <Object1 id="103" Name="Sleeping">
        ///        <HobbyBase>
        ///            <HobbyBaseTag>HOB004</HobbyBaseTag>
        ///            <HobbyBaseName>Sleeping</HobbyBaseName>
        ///        </HobbyBase>
        ///    </Object1>
        ///</Object>
        ///
        ///will be: 
        ///<Hobby id="101" Name="Baseball">
        ///        <HobbyBase>
        ///            <HobbyBaseTag>HOB002</HobbyBaseTag>
        ///            <HobbyBaseName>Baseball</HobbyBaseName>
        ///        </HobbyBase>
        ///    </Hobby>
        ///     <Hobby id="103" Name="Music">
        ///        <HobbyBase>
        ///            <HobbyBaseTag>HOB003</HobbyBaseTag>
        ///            <HobbyBaseName>Music</HobbyBaseName>
        ///        </HobbyBase>
        ///</Hobby>
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="xmlCollection"></param>
        /// <returns></returns>
        public static bool TryParseXmlCollection(this string xml, out List<string> xmlCollection)
        {
            xmlCollection = null;
            try
            {
                var root = XDocument.Parse(xml).Root;
                if (root == null) return false;
                var xmlElements = root.Elements().ToList();
                string firstNodeName = xmlElements.First().Name.ToString();
                if (xmlElements.Any(x => !x.Name.ToString().Equals(firstNodeName, StringComparison.OrdinalIgnoreCase))) return false;
                xmlCollection = xmlElements.ConvertAll(x => x.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// extracts all the root elements in Json if they are or identical type (level) as the collection.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<string> GetJsonCollection(this string json)
        {
            //check single object or collection of objects
            var jObject = JToken.Parse(json);
            if (jObject.Type != JTokenType.Array) return null;
            return JArray.Parse(json).Children().ToList().ConvertAll(x => x.ToString());            
        }

		/// <summary>
		/// Use <see cref="HtmlFieldEncoder"/> instead.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
        public static string RemoveHtmlTags(this string input)
        {
            var omittedContent = new HtmlDocument();
            omittedContent.LoadHtml(input);
            return ReplaceAllNoRegex(omittedContent.DocumentNode.InnerText);
        }
        
        public static string ReplaceAllNoRegex (this string input)
        {
            return new Dictionary<string, string>()
                {
                    {"&amp;", ""},
                    {"&lt;", ""},
                    {"&gt;", ""},
                    {"&quot;", ""},
                    {"&#39;", ""},
                    {"&nbsp;", ""}
                }.Aggregate(input, (current, replacement) => current
                    .Replace(replacement.Key, replacement.Value)).Trim();
        }


        public static string StripClientSecretFromParamString(this string source)
        {
            string startString = "client_secret";
            string returnString = source;
            while (returnString.Contains(startString))
            {
                int startIndex = returnString.IndexOf(startString);
                int endIndex = returnString.Substring(startIndex).IndexOf(";") + 1;
                if (endIndex == 0)
                    endIndex = returnString.Length - startIndex;
                returnString = returnString.Remove(startIndex, endIndex);
            }
            return returnString;
        }
    }
}
