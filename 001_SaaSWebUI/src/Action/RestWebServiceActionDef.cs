/*
 * Runs a REST call as a quick action and reports the answer to the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    /// <summary>
    /// Calls a REST web service: the end-point parameters fill the {Name} places of the URL, the standard parameters go
    /// in the query string (GET, DELETE) or as a JSON body (POST, PUT, PATCH), the header parameters as request headers;
    /// each value is its expression evaluated on the action's record. A call that the service refuses is an error of the action.
    /// </summary>
    public class RestWebServiceActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var definition = ActionDef as RestWebServiceActionMetaData;
            // Metadata of another type, or a blank URL, adds an error and sends nothing.
            if (definition == null || string.IsNullOrWhiteSpace(definition.Url))
            {
                response.errors.AddError(S._S("The web service quick action '{0}' has no URL.", ActionDef.Name));
                return;
            }

            // The method defaults to GET and is upper-cased, so "post" also sends a body.
            var method = string.IsNullOrEmpty(definition.Method) ? "GET" : definition.Method.ToUpperInvariant();
            var url = definition.Url;
            foreach (var p in Values(transaction, recId, definition.EndPointParameters, compositeActionRecId))
            {
                // Every occurrence of the placeholder is replaced with the escaped value. For
                // example, with parameter id = "a b", "/items/{id}" becomes "/items/a%20b". A
                // placeholder with no parameter stays in the URL as written.
                url = url.Replace("{" + p.Key + "}", Uri.EscapeDataString(p.Value));
            }

            var standard = Values(transaction, recId, definition.StandardParameters, compositeActionRecId);
            var hasBody = method == "POST" || method == "PUT" || method == "PATCH";
            if (!hasBody && standard.Count > 0)
            {
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", standard.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            foreach (var p in Values(transaction, recId, definition.HeaderParameters, compositeActionRecId))
            {
                // Headers are set by indexer, so a later parameter with the same name replaces an
                // earlier one.
                request.Headers[p.Key] = p.Value;
            }

            try
            {
                if (hasBody)
                {
                    // The body is a JSON object of parameter names to string values.
                    var body = Encoding.UTF8.GetBytes(JsonReadWrite.JsonSerializer.Instance.Serialize(standard.ToDictionary(p => p.Key, p => p.Value)));
                    request.ContentType = "application/json";
                    // The length is the count of UTF-8 bytes, not characters.
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                using (var answer = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(answer.GetResponseStream()))
                {
                    // The client gets the status code as an invariant string, for example "200",
                    // together with the whole response text.
                    postActions.Add(new object[] { "RestWebService", new KeyValuePair<string, string>(((int)answer.StatusCode).ToString(CultureInfo.InvariantCulture), reader.ReadToEnd()) });
                }
            }
            catch (WebException ex)
            {
                response.errors.AddError(S._S("The web service quick action '{0}' failed calling {1}: {2}", ActionDef.Name, url, ex.Message));
            }
        }

        /// <summary>
        /// Keeps the parameters' order and any repeated names; a null list gives an empty result.
        /// </summary>
        private List<KeyValuePair<string, string>> Values(ObjectTransaction transaction, string recId, List<RWSParameterValue> parameters, string compositeActionRecId)
        {
            var result = new List<KeyValuePair<string, string>>();
            foreach (var p in parameters ?? new List<RWSParameterValue>())
            {
                result.Add(new KeyValuePair<string, string>(p.Name, ParameterValue(this, transaction, recId, p.Expression, p.ExpressionText, p.DataType, compositeActionRecId)));
            }
            return result;
        }

        /// <summary>A web service parameter's value: its expression (or expression text) evaluated on the action's record (and the variables of its composite).</summary>
        internal static string ParameterValue(SystemActionDef action, ObjectTransaction transaction, string recId, ExpressionMetaData expression, string expressionText, string dataType, string compositeActionRecId = null)
        {
            expression = expression ?? ParseExpressionText(expressionText, string.IsNullOrEmpty(dataType) ? "Text" : dataType,
                action.ActionDef.TableRef, null, false, transaction.SessionContext);
            // Without a record, the expression is evaluated with no field values but still with
            // the composite's variables.
            var value = expression == null ? null
                : string.IsNullOrEmpty(recId)
                    ? ExpressionEvalContext.GetValue(expression, NullFieldResolver.Instance, null, (IFieldResolver)null, transaction.SessionContext, transaction.GetConnection(), compositeActionId: compositeActionRecId)
                    : transaction.EvalExpression(recId, expression, (IFieldResolver)null, actionId: action.ActionDef.Id, actionObjectType: action.ActionDef.TableRef, compositeActionRecId: compositeActionRecId);
            // A null expression or a null result gives an empty string; numbers use invariant
            // formatting, for example 2.5 becomes "2.5".
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
