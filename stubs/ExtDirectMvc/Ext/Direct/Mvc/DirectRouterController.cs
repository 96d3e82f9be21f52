// Stands in for the Ext.Direct.Mvc router (DirectRouter/Index): dispatches Ext.Direct calls to DirectController methods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Mvc;
using Ext.Direct.Mvc.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ext.Direct.Mvc
{
	public class DirectRouterController : Controller
	{
		private static readonly ConcurrentDictionary<string, Type> ControllerTypes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		[ValidateInput(false)]
		public ActionResult Index()
		{
			var requests = ReadRequests();
			var responses = requests.Select(Execute).ToList();
			if (requests.Count == 1 && requests[0].IsUpload)
			{
				var text = JsonConvert.SerializeObject(responses[0]).Replace("&quot;", "\\&quot;");
				return Content("<html><body><textarea>" + text + "</textarea></body></html>", "text/html");
			}

			object body = responses.Count == 1 ? (object)responses[0] : responses;
			return Content(JsonConvert.SerializeObject(body), "application/json", Encoding.UTF8);
		}

		private List<DirectRequest> ReadRequests()
		{
			if (Request.Form.Count > 0 && Request.Form[DirectRequest.FormActionKey] != null)
			{
				return new List<DirectRequest> { DirectRequest.GetDirectRequestForPostForm(Request) };
			}

			string payload;
			Request.InputStream.Position = 0;
			using (var reader = new StreamReader(Request.InputStream, Encoding.UTF8, true, 4096, true))
			{
				payload = reader.ReadToEnd();
			}

			if (string.IsNullOrWhiteSpace(payload))
			{
				return new List<DirectRequest> { DirectRequest.GetDirectRequestForGet(Request) };
			}

			payload = payload.Trim();
			return payload.StartsWith("[", StringComparison.Ordinal)
				? JsonConvert.DeserializeObject<List<DirectRequest>>(payload)
				: new List<DirectRequest> { JsonConvert.DeserializeObject<DirectRequest>(payload) };
		}

		private JObject Execute(DirectRequest request)
		{
			try
			{
				var controllerType = FindControllerType(request.Action);
				var method = controllerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.FirstOrDefault(m => string.Equals(m.Name, request.Method, StringComparison.OrdinalIgnoreCase) && typeof(ActionResult).IsAssignableFrom(m.ReturnType));
				if (method == null)
				{
					throw new DirectException(string.Format("Method {0}.{1} was not found.", request.Action, request.Method));
				}

				var controller = (Controller)(DependencyResolver.Current.GetService(controllerType) ?? Activator.CreateInstance(controllerType));
				controller.ControllerContext = new ControllerContext(ControllerContext.RequestContext, controller);
				var arguments = BindArguments(method, request);
				object result;
				try
				{
					// Only the authorization filters run before the method is invoked. Unlike
					// MVC's own ControllerActionInvoker, no action, result or exception filters
					// run here, and the arguments come from Json.NET conversion of the request
					// data instead of MVC model binding and validation.
					result = new FilterRunner().Authorize(controller.ControllerContext, method) ?? method.Invoke(controller, arguments);
				}
				finally
				{
					var disposable = controller as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}

				return BuildResponse(request, "rpc", ToToken(result));
			}
			catch (Exception ex)
			{
				var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
				var response = BuildResponse(request, "exception", null);
				response["message"] = error.Message;
				return response;
			}
		}

		private static JObject BuildResponse(DirectRequest request, string type, JToken result)
		{
			return new JObject
			{
				{ "type", type },
				{ "tid", request.Tid },
				{ "action", request.Action },
				{ "method", request.Method },
				{ "result", result ?? JValue.CreateNull() }
			};
		}

		/// <summary>
		/// The action's result is never executed against the response as MVC would do; it is only
		/// converted to JSON here. An HttpStatusCodeResult becomes an exception reply instead of
		/// setting the HTTP status code.
		/// </summary>
		private static JToken ToToken(object result)
		{
			var direct = result as DirectResult;
			if (direct != null)
			{
				return JToken.Parse(direct.Serialize());
			}

			var json = result as JsonResult;
			if (json != null)
			{
				return json.Data == null ? JValue.CreateNull() : JToken.FromObject(json.Data);
			}

			var status = result as HttpStatusCodeResult;
			if (status != null)
			{
				throw new DirectException(string.Format("{0} {1}", status.StatusCode, status.StatusDescription ?? System.Web.HttpWorkerRequest.GetStatusDescription(status.StatusCode)));
			}

			var content = result as ContentResult;
			if (content != null)
			{
				return new JValue(content.Content);
			}

			return JValue.CreateNull();
		}

		private static object[] BindArguments(MethodInfo method, DirectRequest request)
		{
			var parameters = method.GetParameters();
			var data = request.Data ?? new JArray();
			var arguments = new object[parameters.Length];
			if (request.IsFormPost && parameters.Length > 0 && data.Count == 1 && data[0] is JObject)
			{
				var form = (JObject)data[0];
				for (var i = 0; i < parameters.Length; i++)
				{
					JToken value;
					arguments[i] = form.TryGetValue(parameters[i].Name, StringComparison.OrdinalIgnoreCase, out value)
						? value.ToObject(parameters[i].ParameterType)
						: DefaultValue(parameters[i]);
				}

				return arguments;
			}

			for (var i = 0; i < parameters.Length; i++)
			{
				arguments[i] = i < data.Count && data[i].Type != JTokenType.Null
					? data[i].ToObject(parameters[i].ParameterType)
					: DefaultValue(parameters[i]);
			}

			return arguments;
		}

		private static object DefaultValue(ParameterInfo parameter)
		{
			if (parameter.HasDefaultValue)
			{
				return parameter.DefaultValue;
			}

			return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
		}

		private static Type FindControllerType(string action)
		{
			if (string.IsNullOrEmpty(action))
			{
				throw new DirectException("The Direct request names no action.");
			}

			return ControllerTypes.GetOrAdd(action, name =>
			{
				var candidates = AppDomain.CurrentDomain.GetAssemblies()
					.SelectMany(SafeTypes)
					.Where(IsDirectController)
					.ToList();
				var type = candidates.FirstOrDefault(t => string.Equals(t.Name, name + "Controller", StringComparison.OrdinalIgnoreCase))
					?? candidates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
					?? candidates.FirstOrDefault(t => string.Equals(ApiName(t) + "." + t.Name, name + "Controller", StringComparison.OrdinalIgnoreCase));
				if (type == null)
				{
					throw new DirectException(string.Format("No Direct controller serves the action '{0}'.", name));
				}

				return type;
			});
		}

		// the MVC pipeline's own step before an action: the authorization filters (global, controller and method attributes)
		private sealed class FilterRunner : ControllerActionInvoker
		{
			public ActionResult Authorize(ControllerContext context, MethodInfo method)
			{
				var action = new ReflectedActionDescriptor(method, method.Name, new ReflectedControllerDescriptor(context.Controller.GetType()));
				return InvokeAuthorizationFilters(context, GetFilters(context, action).AuthorizationFilters, action).Result;
			}
		}

		private static string ApiName(Type type)
		{
			var attribute = type.GetCustomAttributes(typeof(DirectApiAttribute), true).OfType<DirectApiAttribute>().FirstOrDefault();
			return attribute == null ? null : attribute.Name;
		}

		private static bool IsDirectController(Type type)
		{
			try
			{
				return typeof(DirectController).IsAssignableFrom(type) && !type.IsAbstract;
			}
			catch (TypeLoadException)
			{
				return false; // Mono: a type whose field types are missing (e.g. Owin's DpapiDataProtector) can't be cast-checked
			}
		}

		private static IEnumerable<Type> SafeTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				return ex.Types.Where(t => t != null);
			}
		}
	}
}
