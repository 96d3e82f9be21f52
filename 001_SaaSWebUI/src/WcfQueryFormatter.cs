using System;
using System.Reflection;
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
