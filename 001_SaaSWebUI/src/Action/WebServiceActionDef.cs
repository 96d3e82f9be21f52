/*
 * Execute reads the service's WSDL and builds a SOAP envelope with LINQ to XML. It posts the
 * envelope with HttpWebRequest and passes the HTTP status code and the response text to the caller
 * as a "WebService" entry in postActions. A WebException becomes an action error that carries the
 * fault text when one is found. Values evaluates the input parameters through
 * RestWebServiceActionDef.ParameterValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services.Description;
using System.Xml.Linq;
using DataLayer;
using FrontRange.Integration.DynamicWebService;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    /// <summary>
    /// Calls a method of a SOAP web service (the workflow's web service block runs this action): the service's WSDL at the
    /// action's URL gives its namespace, address and SOAP action; each input parameter, its expression evaluated on the
    /// action's record, is an element of the call. A call that the service refuses or faults is an error of the action.
    /// </summary>
    public class WebServiceActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var definition = ActionDef as WebServiceActionMetaData;
            // This branch also catches metadata of another type, since the as-cast then gives
            // null.
            if (definition == null || string.IsNullOrWhiteSpace(definition.Url))
            {
                response.errors.AddError(S._S("The web service quick action '{0}' has no URL.", ActionDef.Name));
                return;
            }

            // The address is set before the try block, so the error message can name it even when
            // reading the WSDL fails.
            string address = definition.Url;
            try
            {
                var description = ServiceDescriptionExt.ReadEx(definition.Url, null);
                // Uses the location of the first SOAP address found across all services and ports.
                // If there is none, it uses the action's URL up to its first '?'.
                address = description.Services.Cast<Service>().SelectMany(s => s.Ports.Cast<Port>()).SelectMany(p => p.Extensions.OfType<SoapAddressBinding>())
                    .Select(a => a.Location).FirstOrDefault() ?? definition.Url.Split('?')[0];
                // Looks up the operation by method name across all bindings and takes the first
                // SOAP action found. If there is none, the header gets empty quotes.
                var soapAction = description.Bindings.Cast<Binding>().SelectMany(b => b.Operations.Cast<OperationBinding>())
                    .Where(o => o.Name == definition.MethodName).SelectMany(o => o.Extensions.OfType<SoapOperationBinding>())
                    .Select(o => o.SoapAction).FirstOrDefault() ?? string.Empty;

                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                // Without a target namespace, the method and parameter elements are unqualified.
                XNamespace ns = description.TargetNamespace ?? string.Empty;
                // Parameter elements follow the order of InputParameters. A method "Add" with a=1
                // and b=2 becomes <Add><a>1</a><b>2</b></Add> in the target namespace.
                var call = new XElement(ns + definition.MethodName, Values(transaction, recId, definition.InputParameters).Select(p => new XElement(ns + p.Key, p.Value)));
                // Formatting is disabled, so no whitespace is added. ContentLength is set from the
                // byte count of this UTF-8 array, not from the character count.
                var body = Encoding.UTF8.GetBytes(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", call))).ToString(SaveOptions.DisableFormatting));

                var request = (HttpWebRequest)WebRequest.Create(address);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers["SOAPAction"] = "\"" + soapAction + "\"";
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                using (var answer = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(answer.GetResponseStream()))
                {
                    // The status code is written as an invariant-culture number, and the whole
                    // response body is read. With HttpWebRequest, a non-success status throws
                    // WebException from GetResponse, so that case goes to the catch block instead.
                    postActions.Add(new object[] { "WebService", new KeyValuePair<string, string>(((int)answer.StatusCode).ToString(CultureInfo.InvariantCulture), reader.ReadToEnd()) });
                }
            }
            catch (WebException ex)
            {
                // a SOAP fault answers 500 with the fault's text
                var message = ex.Message;
                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        // The match is non-greedy and Singleline, so it takes the first fault text
                        // even when it spans lines. The text is then entity-decoded.
                        var fault = Regex.Match(reader.ReadToEnd(), "<faultstring>(.*?)</faultstring>", RegexOptions.Singleline);
                        message = fault.Success ? WebUtility.HtmlDecode(fault.Groups[1].Value) : message;
                    }
                }
                response.errors.AddError(S._S("The web service quick action '{0}' failed calling {1} at {2}: {3}", ActionDef.Name, definition.MethodName, address, message));
            }
        }

        private List<KeyValuePair<string, string>> Values(ObjectTransaction transaction, string recId, List<WSParameterValue> parameters)
        {
            var result = new List<KeyValuePair<string, string>>();
            foreach (var p in parameters ?? new List<WSParameterValue>())
            {
                // No type and no composite recId are passed. An exception raised here other than
                // WebException is not caught by Execute.
                result.Add(new KeyValuePair<string, string>(p.Parameter, RestWebServiceActionDef.ParameterValue(this, transaction, recId, p.Expression, p.ExpressionText, null)));
            }
            return result;
        }
    }
}
