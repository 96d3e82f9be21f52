namespace DataLayer.Expressions
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// Class that implements the auxiliar methods for the expression.
    /// </summary>
    public static partial class ExpressionFunctionImpl
    {
        /// <summary>
        /// Get the numeric value from an node with the specified position
        /// </summary>
        /// <param name="jsonString">The string that will be evaluated</param>
        /// <param name="nodeName">Node name</param>
        /// <param name="position">Node position</param>
        /// <param name="fieldName">Field name</param>
        /// <param name="function">Function name</param>
        /// <returns>The numeric value.</returns>
        private static string GetNumberFromElement(string jsonString, string nodeName, int position, string fieldName, string function)
        {
            string result = "";
            bool isFindtheNode = false;
            double number = 0;
            try
            {
                if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName) && position > -1 && !string.IsNullOrEmpty(fieldName))
                {
                    ExpandoObjectConverter converter = new ExpandoObjectConverter();
                    foreach (var item in JsonConvert.DeserializeObject<ExpandoObject>(jsonString, converter) as IDictionary<string, Object> ?? new Dictionary<string, object>())
                    {
                        if (nodeName.Trim() == item.Key.Trim())
                        {
                            isFindtheNode = true;
                            dynamic child = item.Value;
                            if (child is List<object>)
                            {
                                if (((List<object>)child).Count > position)
                                {
                                    dynamic itemp = ((List<object>)child)[position];
                                    result = GetValueFromNode(itemp, fieldName, ref isFindtheNode);
                                    result = double.TryParse(result, out number) ? result : JsonConvert.SerializeObject(itemp);
                                }
                                else
                                {
                                    isFindtheNode = true;
                                }
                            }
                            else
                            {
                                foreach (var jitem in child as IDictionary<string, Object> ?? new Dictionary<string, object>())
                                {
                                    if (fieldName.Trim() == jitem.Key.Trim())
                                    {
                                        result = Convert.ToString(jitem.Value);
                                        result = double.TryParse(result, out number) ? result : JsonConvert.SerializeObject(child);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new FormatException(string.Format("The Json string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", jsonString, nodeName, position, fieldName, function));
            }

            result = (string.IsNullOrEmpty(result) && !isFindtheNode) ? jsonString : result;
            result = position < 0 ? "" : result;

            return result;
        }

        /// <summary>
        /// Get the specific node from an object
        /// </summary>
        /// <param name="message">The object that contains the value</param>
        /// <param name="NodeName">The name of node that will be located</param>
        /// <param name="isFindtheNode">The value that indicates if the node was located</param>
        /// <returns>The value.</returns>
        public static dynamic GetSpecificNode(dynamic message, string NodeName, ref bool isFindtheNode)
        {
            dynamic result = new ExpandoObject();
            foreach (var item in message as IDictionary<string, Object> ?? new Dictionary<string, object>())
            {
                if (NodeName.Trim() == item.Key.Trim())
                {
                    isFindtheNode = true;
                    dynamic child = item.Value;
                    if (child is IDictionary<string, Object>)
                    {
                        result = child;
                    }
                    else if (child is List<object> && ((List<object>)child).Count > 0)
                    {
                        result = ((List<object>)child)[0];
                        return result;
                    }

                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Get the field value from an object
        /// </summary>
        /// <param name="message">The object that contains the value</param>
        /// <param name="FieldName">The field name of that will be located</param>
        /// <param name="isFindtheNode">The value that indicates if the field was located</param>
        /// <returns>The value.</returns>
        public static string GetValueFromNode(dynamic message, string FieldName, ref bool isFindtheNode)
        {
            string result = "";
            foreach (var item in message as IDictionary<string, Object> ?? new Dictionary<string, object>())
            {
                if (FieldName.Trim() == item.Key.Trim())
                {
                    isFindtheNode = true;
                    result = Convert.ToString(item.Value);
                    return result;
                }
                else
                {
                    isFindtheNode = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Get the value of an element in a Json string
        /// </summary>
        /// <param name="jsonString">The string that will be evaluated</param>
        /// <param name="nodeName">The name of node that will be located</param>
        /// <param name="fieldName">The field name of that will be located</param>
        /// <param name="function">Function name</param>
        /// <returns>The value.</returns>
        private static string GetFieldValueFromElement(string jsonString, string nodeName, string fieldName, string function)
        {
            string result = "";
            bool isFindtheNode = false;
            try
            {
                if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName) && !string.IsNullOrEmpty(fieldName))
                {
                    ExpandoObjectConverter converter = new ExpandoObjectConverter();

                    var data = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, converter);
                    var lastnode = GetSpecificNode(data, nodeName, ref isFindtheNode);
                    result = GetValueFromNode(lastnode, fieldName, ref isFindtheNode);
                    result = (result.ToLower() == "false" || result.ToLower() == "true") ? result : jsonString;
                }
            }
            catch (Exception)
            {
                throw new FormatException(string.Format("The Json string {0} is invalid in argument {1} of a call to {2}.", jsonString, nodeName, function));
            }

            result = (string.IsNullOrEmpty(result) && !isFindtheNode) ? jsonString : result;
            return result;
        }

        /// <summary>
        /// Get the value of an element in a Json string
        /// </summary>
        /// <param name="jsonString">The string that will be evaluated</param>
        /// <param name="nodeName">The name of node that will be located</param>
        /// <param name="fieldName">The field name of that will be located</param>
        /// <param name="function">Function name</param>
        /// <returns>The value.</returns>
        private static string GetFieldValueFromElementDateOrTime(string jsonString, string nodeName, string fieldName, string function)
        {
            string result = "";
            bool isFindtheNode = false;
            try
            {
                if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName) && !string.IsNullOrEmpty(fieldName))
                {
                    ExpandoObjectConverter converter = new ExpandoObjectConverter();
                    var data = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, converter);
                    var lastnode = GetSpecificNode(data, nodeName, ref isFindtheNode);
                    result = GetValueFromNode(lastnode, fieldName, ref isFindtheNode);
                }
            }
            catch (Exception)
            {
                throw new FormatException(string.Format("The Json string {0} is invalid in argument {1} of a call to {2}.", jsonString, nodeName, function));
            }

            result = (string.IsNullOrEmpty(result) && !isFindtheNode) ? jsonString : result;
            return result;
        }

        /// <summary>
        /// Get the specific node from an object
        /// </summary>
        /// <param name="message">The object that contains the value</param>
        /// <param name="NodeName">The name of node that will be located</param>
        /// <param name="isFindtheNode">The value that indicates if the node was located</param>
        /// <returns>The value.</returns>
        public static dynamic GetSpecificNodeOfChildNodes(dynamic message, string NodeName, ref bool isFindtheNode)
        {
            dynamic result = new ExpandoObject();
            foreach (var item in message as IDictionary<string, Object> ?? new Dictionary<string, object>())
            {
                if (NodeName.Trim() == item.Key.Trim())
                {
                    isFindtheNode = true;
                    dynamic child = item.Value;
                    {
                        result = child;
                        return result;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get the array value of an element in a Json string
        /// </summary>
        /// <param name="jsonString">The string that will be evaluated</param>
        /// <param name="nodeName">The name of node that will be located</param>
        /// <param name="function">Function name</param>
        /// <returns>The value.</returns>
        private static string GetArray(string jsonString, string nodeName, string function)
        {
            string result = "";
            bool isFindtheNode = false;
            try
            {
                if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName))
                {
                    ExpandoObjectConverter converter = new ExpandoObjectConverter();
                    var data = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, converter);
                    var lastnode = GetSpecificNodeOfChildNodes(data, nodeName, ref isFindtheNode);
                    var itemp = lastnode;
                    result = JsonConvert.SerializeObject(itemp);
                    result = result == "{}" ? "" : result;
                }
            }
            catch (Exception)
            {
                throw new FormatException(string.Format("The Json string {0} is invalid in argument {1} of a call to {2}.", jsonString, nodeName, function));
            }

            return result;
        }
    }
}
