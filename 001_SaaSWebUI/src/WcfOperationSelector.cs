using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// A webHttp endpoint's operation selector that, as .NET's, prefers the operation of the same method and path without
	/// query variables when the request has none of the query variables of the one Mono chose: Mono's UriTemplateTable
	/// takes the first template that matches, with or without its query (GET Roles?sessionKey= before GET Roles)
	/// (WcfHttpContextBehavior).
	/// </summary>
	public class WcfOperationSelector : IDispatchOperationSelector
	{
		private readonly IDispatchOperationSelector selector;
		private readonly OperationDescriptionCollection operations;

		public WcfOperationSelector(IDispatchOperationSelector selector, OperationDescriptionCollection operations)
		{
			this.selector = selector;
			this.operations = operations;
		}

		public string SelectOperation(ref Message message)
		{
			string name = selector.SelectOperation(ref message);
			var chosen = Web(operations.Find(name));
			var query = HttpUtility.ParseQueryString(message.Headers.To?.Query ?? "");
			if (chosen == null || chosen[1].IndexOf('?') < 0 || chosen[1].Substring(chosen[1].IndexOf('?') + 1).Split('&').Any(pair => query[pair.Split('=')[0]] != null))
				return name;
			var other = operations.FirstOrDefault(o => Web(o) is string[] web && web[0] == chosen[0] && web[1].IndexOf('?') < 0
				&& string.Equals(web[1].Trim('/'), chosen[1].Substring(0, chosen[1].IndexOf('?')).Trim('/'), StringComparison.OrdinalIgnoreCase));
			return other?.Name ?? name;
		}

		// the operation's HTTP method and UriTemplate, as its method's [WebGet]/[WebInvoke] give them
		private static string[] Web(OperationDescription operation)
		{
			var get = operation?.SyncMethod?.GetCustomAttribute<WebGetAttribute>();
			var invoke = operation?.SyncMethod?.GetCustomAttribute<WebInvokeAttribute>();
			return get != null ? new[] { "GET", get.UriTemplate ?? "" } : invoke != null ? new[] { invoke.Method ?? "POST", invoke.UriTemplate ?? "" } : null;
		}
	}
}
