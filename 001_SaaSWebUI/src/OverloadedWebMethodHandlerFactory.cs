using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.SessionState;

namespace SaaS.WebUI
{
	/// <summary>
	/// Serves the JSON calls (POST .../Service.asmx/Method) of the .asmx services whose [WebMethod]s overload a name
	/// (FormService, AdminAPI): Mono's script handler keys web methods by their C# name and fails for every method of
	/// such a class, where .NET Framework keys them by MessageName. The call goes to the overload whose MessageName, else
	/// name, is the method of the URL and whose parameters the JSON names. Every other request goes to the script
	/// handler as before.
	/// </summary>
	public class OverloadedWebMethodHandlerFactory : IHttpHandlerFactory
	{
		// the script handler factory that web.config's *.asmx entry named before (internal to System.Web.Extensions)
		private readonly IHttpHandlerFactory _scriptHandlerFactory = (IHttpHandlerFactory)Activator.CreateInstance(
			typeof(ScriptMethodAttribute).Assembly.GetType("System.Web.Script.Services.ScriptHandlerFactory"), true);

		public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
		{
			var request = context.Request;
			if (request.HttpMethod == "POST" && (request.ContentType ?? string.Empty).StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
				&& request.PathInfo.Length > 1)
			{
				var type = System.Web.UI.WebServiceParser.GetCompiledType(request.FilePath, context);
				var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
					.Where(m => m.GetCustomAttributes(typeof(WebMethodAttribute), true).Length > 0).ToList();
				if (methods.GroupBy(m => m.Name).Any(g => g.Count() > 1))
				{
					return new OverloadedWebMethodHandler(type, methods, request.PathInfo.Substring(1));
				}
			}

			return _scriptHandlerFactory.GetHandler(context, requestType, url, pathTranslated);
		}

		public void ReleaseHandler(IHttpHandler handler)
		{
			if (!(handler is OverloadedWebMethodHandler))
			{
				_scriptHandlerFactory.ReleaseHandler(handler);
			}
		}

		private class OverloadedWebMethodHandler : IHttpHandler, IRequiresSessionState
		{
			private readonly Type _type;
			private readonly List<MethodInfo> _methods;
			private readonly string _methodName;

			public OverloadedWebMethodHandler(Type type, List<MethodInfo> methods, string methodName)
			{
				_type = type;
				_methods = methods;
				_methodName = methodName;
			}

			public bool IsReusable
			{
				get { return false; }
			}

			public void ProcessRequest(HttpContext context)
			{
				var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
				context.Response.ContentType = "application/json; charset=utf-8";
				try
				{
					string body;
					using (var reader = new StreamReader(context.Request.InputStream))
					{
						body = reader.ReadToEnd();
					}

					var args = string.IsNullOrWhiteSpace(body)
						? new Dictionary<string, object>()
						: (Dictionary<string, object>)serializer.DeserializeObject(body);
					var named = _methods.Where(m => MessageName(m) == _methodName).ToList();
					if (named.Count == 0)
					{
						named = _methods.Where(m => m.Name == _methodName).ToList();
					}

					var method = named.FirstOrDefault(m => m.GetParameters().All(p => args.ContainsKey(p.Name)) && m.GetParameters().Length == args.Count)
						?? named.FirstOrDefault(m => m.GetParameters().All(p => args.ContainsKey(p.Name)));
					if (method == null)
					{
						throw new InvalidOperationException("Unknown web service method " + _methodName + ".");
					}

					// a JSON array for a list or array parameter, or an object holding one, is read from its text (Mono's ConvertToType
					// fails to convert an array to a List<T> or a T[])
					var values = method.GetParameters().Select(p => args[p.Name] is object[] && (p.ParameterType.IsGenericType || p.ParameterType.IsArray) || args[p.Name] is IDictionary<string, object>
						? serializer.Deserialize(serializer.Serialize(args[p.Name]), p.ParameterType)
						: serializer.ConvertToType(args[p.Name], p.ParameterType)).ToArray();
					var result = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(_type), values);
					context.Response.Write(serializer.Serialize(new Dictionary<string, object> { { "d", result } }));
				}
				catch (Exception ex)
				{
					var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
					context.Response.ClearContent();
					context.Response.StatusCode = 500;
					context.Response.Write(serializer.Serialize(new Dictionary<string, object>
					{
						{ "Message", error.Message }, { "StackTrace", error.StackTrace }, { "ExceptionType", error.GetType().FullName }
					}));
				}
			}

			private static string MessageName(MethodInfo method)
			{
				var attribute = (WebMethodAttribute)method.GetCustomAttributes(typeof(WebMethodAttribute), true)[0];
				return string.IsNullOrEmpty(attribute.MessageName) ? method.Name : attribute.MessageName;
			}
		}
	}
}
