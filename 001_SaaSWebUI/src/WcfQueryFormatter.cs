using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// A webHttp operation's formatter that binds the query variables of its UriTemplate as .NET's does (each name=value pair
	/// split at its first '=', then unescaped): Mono's UriTemplate.Match unescapes the whole query before it splits it, so a
	/// value with '=' or '&amp;' (a base64 session key's padding) was cut (WcfHttpContextBehavior).
	/// A wrapped JSON body of more than one body parameter is read as .NET reads it, one member per parameter matched by its
	/// name: Mono's formatter reads only one and throws.
	/// </summary>
	public class WcfQueryFormatter : IDispatchMessageFormatter
	{
		private readonly IDispatchMessageFormatter formatter;
		private readonly ParameterInfo[] parameters;

		public WcfQueryFormatter(IDispatchMessageFormatter formatter, ParameterInfo[] parameters)
		{
			this.formatter = formatter;
			this.parameters = parameters;
		}

		public void DeserializeRequest(Message message, object[] parameters)
		{
			var invoke = (this.parameters.FirstOrDefault()?.Member as MethodInfo)?.GetCustomAttribute<WebInvokeAttribute>();
			var body = this.parameters.Where(p => invoke?.UriTemplate?.IndexOf("{" + p.Name + "}", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
			if (body.Length > 1 && (invoke.BodyStyle == WebMessageBodyStyle.Wrapped || invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest)
				&& (message.Properties[WebBodyFormatMessageProperty.Name] as WebBodyFormatMessageProperty)?.Format == WebContentFormat.Json)
			{
				// bound as Mono's formatter binds them
				var match = WebOperationContext.Current.IncomingRequest.UriTemplateMatch = new UriTemplate(invoke.UriTemplate).Match(OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri, message.Headers.To);
				foreach (string name in match.BoundVariables.AllKeys)
				{
					int i = Array.FindIndex(this.parameters, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
					if (i >= 0)
						parameters[i] = new QueryStringConverter().ConvertStringToValue(match.BoundVariables[name], this.parameters[i].ParameterType);
				}
				var reader = message.IsEmpty ? null : message.GetReaderAtBodyContents();
				if (reader != null && !reader.IsEmptyElement)
				{
					reader.ReadStartElement();
					while (reader.IsStartElement())
					{
						var p = body.FirstOrDefault(x => (x.GetCustomAttribute<MessageParameterAttribute>()?.Name ?? x.Name) == reader.LocalName);
						if (p == null)
							reader.Skip();
						else
							parameters[p.Position] = new DataContractJsonSerializer(p.ParameterType, reader.LocalName).ReadObject(reader);
					}
				}
			}
			else
				formatter.DeserializeRequest(message, parameters);
			string template = WebOperationContext.Current?.IncomingRequest.UriTemplateMatch?.Template.ToString() ?? "";
			var query = HttpUtility.ParseQueryString(message.Headers.To?.Query ?? "");
			foreach (string pair in template.IndexOf('?') < 0 ? new string[0] : template.Substring(template.IndexOf('?') + 1).Split('&'))
			{
				string[] nameValue = pair.Split('=');
				int i = Array.FindIndex(this.parameters, p => nameValue.Length == 2 && string.Equals("{" + p.Name + "}", nameValue[1], StringComparison.OrdinalIgnoreCase));
				if (i >= 0 && query[nameValue[0]] != null)
					parameters[i] = new QueryStringConverter().ConvertStringToValue(query[nameValue[0]], this.parameters[i].ParameterType);
			}
		}

		public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
		{
			return formatter.SerializeReply(messageVersion, parameters, result);
		}
	}
}
