// Stands in for WCF Data Services' request pipeline: resolves an OData v2 request through the service's providers and answers verbose JSON.
using System.Collections;
using System.Collections.Generic;
using System.Data.Services.Providers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace System.Data.Services
{
	internal static class DataServiceRequest
	{
		private static readonly Dictionary<Type, DataServiceConfiguration> configurations = new Dictionary<Type, DataServiceConfiguration>();
		private static readonly MethodInfo getValue = typeof(DataServiceProviderMethods).GetMethod("GetValue");
		private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

		internal static Stream Process(object service, object dataSource, Stream body)
		{
			var response = WebOperationContext.Current.OutgoingResponse;
			var configuration = Configuration(service.GetType());
			response.StatusCode = HttpStatusCode.OK;
			try
			{
				return Answer(Handle((IServiceProvider)service, dataSource, body, configuration));
			}
			catch (Exception e)
			{
				while (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				var error = e as DataServiceException;
				response.StatusCode = (HttpStatusCode)(error?.StatusCode ?? 500);
				string message = error != null || configuration.UseVerboseErrors ? e.Message : "An error occurred while processing this request.";
				// The lang is always en-US here, whatever the exception's MessageLanguage holds,
				// unlike the library, which writes that language.
				return Answer(new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = error?.ErrorCode ?? "", ["message"] = new Dictionary<string, object> { ["lang"] = "en-US", ["value"] = message } } });
			}
		}

		private static DataServiceConfiguration Configuration(Type serviceType)
		{
			lock (configurations)
			{
				if (!configurations.TryGetValue(serviceType, out var configuration))
				{
					configuration = new DataServiceConfiguration();
					serviceType.GetMethod("InitializeService", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(DataServiceConfiguration) }, null)?.Invoke(null, new object[] { configuration });
					configurations[serviceType] = configuration;
				}
				return configuration;
			}
		}

		/// <summary>
		/// Every answer that is not text or XML is verbose JSON here, whatever the Accept header or
		/// $format asks for, unlike the library, which answers Atom by default.
		/// </summary>
		private static Stream Answer(object answer)
		{
			var response = WebOperationContext.Current.OutgoingResponse;
			response.Headers["DataServiceVersion"] = "2.0;";
			if (answer == null)
			{
				response.StatusCode = HttpStatusCode.NoContent;
				return null;
			}
			string text = answer as string ?? (answer as Xml.Linq.XDocument)?.ToString();
			response.ContentType = answer is string ? "text/plain;charset=utf-8" : text != null ? "application/xml;charset=utf-8" : "application/json;odata=verbose;charset=utf-8";
			return new MemoryStream(Encoding.UTF8.GetBytes(text ?? json.Serialize(answer)));
		}

		private static object Handle(IServiceProvider service, object dataSource, Stream body, DataServiceConfiguration configuration)
		{
			var request = WebOperationContext.Current.IncomingRequest;
			Uri uri = OperationContext.Current.IncomingMessageHeaders.To;
			string path = uri.AbsolutePath;
			int svc = path.IndexOf(".svc", StringComparison.OrdinalIgnoreCase);
			string root = uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, svc + 4);
			string[] segments = Uri.UnescapeDataString(path.Substring(svc + 4)).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			var options = HttpUtility.ParseQueryString(uri.Query);
			string method = request.Method == "POST" && request.Headers["X-HTTP-Method"] != null ? request.Headers["X-HTTP-Method"] : request.Method;

			var metadata = (IDataServiceMetadataProvider)service.GetService(typeof(IDataServiceMetadataProvider));
			var query = (IDataServiceQueryProvider)service.GetService(typeof(IDataServiceQueryProvider));
			query.CurrentDataSource = dataSource;
			if (segments.Length == 0)
				return new Dictionary<string, object> { ["d"] = new Dictionary<string, object> { ["EntitySets"] = metadata.ResourceSets.Select(s => s.Name).ToArray() } };
			if (segments[0] == "$metadata")
				return ServiceMetadata.Of(metadata);

			string name = segments[0], key = null;
			int open = name.IndexOf('(');
			if (open > 0 && name.EndsWith(")"))
			{
				key = name.Substring(open + 1, name.Length - open - 2);
				name = name.Substring(0, open);
			}
			// Any segment after the set or key other than $count gives 404 here, so navigation
			// properties, $links and $value can't be reached, unlike the library, which resolves
			// them.
			bool count = segments.Length > 1 && segments[1] == "$count";
			if (segments.Length > (count ? 2 : 1))
				throw new DataServiceException(404, "Resource not found for the segment '" + segments[1] + "'.");

			if (metadata.TryResolveServiceOperation(name, out ServiceOperation operation))
			{
				if (!string.Equals(operation.Method, method, StringComparison.OrdinalIgnoreCase))
					throw new DataServiceException(405, "The service operation '" + name + "' takes " + operation.Method + " requests.");
				if (!configuration.Allows(name, ServiceOperationRights.AllRead))
					throw new DataServiceException(403, "Forbidden");
				object[] arguments = operation.Parameters.Select(p => ChangeTo(options[p.Name] == null ? null : Literal(new Filter(options[p.Name], null, null, null).Next()), p.ParameterType.InstanceType)).ToArray();
				object result = query.InvokeServiceOperation(operation, arguments);
				if (operation.ResultKind == ServiceOperationResultKind.Void)
					return null;
				if (operation.ResultType.ResourceTypeKind == ResourceTypeKind.Primitive)
					return new Dictionary<string, object> { ["d"] = new Dictionary<string, object> { [name] = Value(result) } };
				if (operation.ResultKind == ServiceOperationResultKind.DirectValue || operation.ResultKind == ServiceOperationResultKind.QueryWithSingleResult)
					return new Dictionary<string, object> { ["d"] = Entity(query, result, operation.ResourceSet, root) };
				return new Dictionary<string, object> { ["d"] = ((IEnumerable)result).Cast<object>().Select(r => Entity(query, r, operation.ResourceSet, root)).ToArray() };
			}
			if (!metadata.TryResolveResourceSet(name, out ResourceSet set))
				throw new DataServiceException(404, "Resource not found for the segment '" + name + "'.");

			ResourceType type = set.ResourceType;
			var update = method == "GET" ? null : (IDataServiceUpdateProvider)service.GetService(typeof(IDataServiceUpdateProvider));
			if (method == "POST" && key == null)
			{
				if (!configuration.Allows(name, EntitySetRights.WriteAppend))
					throw new DataServiceException(403, "Forbidden");
				object created = update.CreateResource(set.Name, type.FullName);
				SetValues(update, created, type, body);
				update.SaveChanges();
				created = update.ResolveResource(created);
				var entity = Entity(query, created, set, root);
				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Created;
				WebOperationContext.Current.OutgoingResponse.Location = (string)((Dictionary<string, object>)entity["__metadata"])["uri"];
				return new Dictionary<string, object> { ["d"] = entity };
			}

			IQueryable resources = query.GetQueryRootForResourceSet(set);
			var it = Expression.Parameter(resources.ElementType, "it");
			Expression expression = resources.Expression;
			if (key != null)
			{
				// Only the first key property is compared here, unlike the library, which matches
				// every key property of a composite key.
				ResourceProperty keyProperty = type.KeyProperties.First();
				expression = Where(expression, it, Expression.Equal(Property(it, keyProperty), Expression.Constant(ChangeTo(Literal(new Filter(key, null, null, null).Next()), keyProperty.ResourceType.InstanceType), keyProperty.ResourceType.InstanceType)));
			}
			else if (method == "GET")
			{
				// $expand, $select, $inlinecount and $format are ignored here, unlike the library,
				// which applies them.
				if (options["$filter"] != null)
					expression = Where(expression, it, new Filter(options["$filter"], it, type, p => Property(it, p)).Parse());
				string[] order = (options["$orderby"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < order.Length; i++)
				{
					string[] words = order[i].Trim().Split(' ');
					Expression by = Property(it, Resolve(type, words[0]));
					bool descending = words.Length > 1 && words[words.Length - 1] == "desc";
					expression = Expression.Call(typeof(Queryable), (i == 0 ? "OrderBy" : "ThenBy") + (descending ? "Descending" : ""), new[] { it.Type, by.Type }, expression, Expression.Quote(Expression.Lambda(by, it)));
				}
				// A $skip or $top that is not an integer throws a FormatException here, which
				// Process answers with 500, unlike the library, which answers 400.
				if (options["$skip"] != null)
					expression = Expression.Call(typeof(Queryable), "Skip", new[] { it.Type }, expression, Expression.Constant(int.Parse(options["$skip"])));
				if (options["$top"] != null)
					expression = Expression.Call(typeof(Queryable), "Take", new[] { it.Type }, expression, Expression.Constant(int.Parse(options["$top"])));
			}
			else
				throw new DataServiceException(405, "A " + method + " request needs the key of one resource of '" + name + "'.");

			if (method != "GET")
			{
				object found = update.GetResource(resources.Provider.CreateQuery(expression), type.FullName);
				if (found == null)
					throw new DataServiceException(404, "Resource not found for the segment '" + segments[0] + "'.");
				if (method == "DELETE")
				{
					if (!configuration.Allows(name, EntitySetRights.WriteDelete))
						throw new DataServiceException(403, "Forbidden");
					update.DeleteResource(found);
				}
				else if (method == "PUT" || method == "MERGE" || method == "PATCH")
				{
					if (!configuration.Allows(name, method == "PUT" ? EntitySetRights.WriteReplace : EntitySetRights.WriteMerge))
						throw new DataServiceException(403, "Forbidden");
					SetValues(update, method == "PUT" ? update.ResetResource(found) : found, type, body);
				}
				else
					throw new DataServiceException(405, "The method " + method + " is not allowed on '" + segments[0] + "'.");
				update.SaveChanges();
				return null;
			}

			if (!configuration.Allows(name, key == null ? EntitySetRights.ReadMultiple : EntitySetRights.ReadSingle))
				throw new DataServiceException(403, "Forbidden");
			var results = ((IEnumerable)resources.Provider.CreateQuery(expression)).Cast<object>().ToList();
			if (count)
				return results.Count.ToString(CultureInfo.InvariantCulture);
			if (key == null)
				return new Dictionary<string, object> { ["d"] = new Dictionary<string, object> { ["results"] = results.Select(r => Entity(query, r, set, root)).ToArray() } };
			if (results.Count == 0)
				throw new DataServiceException(404, "Resource not found for the segment '" + segments[0] + "'.");
			return new Dictionary<string, object> { ["d"] = Entity(query, results[0], set, root) };
		}

		// a property as the host reads it from a resource whose type can't be reflected on
		private static Expression Property(ParameterExpression it, ResourceProperty property)
			=> Expression.Convert(Expression.Call(getValue, it, Expression.Constant(property)), property.ResourceType.InstanceType);

		private static Expression Where(Expression source, ParameterExpression it, Expression predicate)
			=> Expression.Call(typeof(Queryable), "Where", new[] { it.Type }, source, Expression.Quote(Expression.Lambda(predicate, it)));

		internal static ResourceProperty Resolve(ResourceType type, string name)
			=> type.Properties.FirstOrDefault(p => p.Name == name) ?? throw new DataServiceException(400, "No property '" + name + "' exists in type '" + type.FullName + "'.");

		private static void SetValues(IUpdatable update, object resource, ResourceType type, Stream body)
		{
			string text = new StreamReader(body, Encoding.UTF8).ReadToEnd();
			var values = json.DeserializeObject(text) as Dictionary<string, object> ?? throw new DataServiceException(400, "The request body is no JSON object.");
			if (values.Count == 1 && values.TryGetValue("d", out object inner) && inner is Dictionary<string, object> wrapped)
				values = wrapped;
			foreach (var value in values.Where(v => v.Key != "__metadata"))
			{
				ResourceProperty property = type.Properties.FirstOrDefault(p => p.Name == value.Key) ?? throw new DataServiceException(400, "The property '" + value.Key + "' does not exist on type '" + type.FullName + "'.");
				update.SetValue(resource, property.Name, ChangeTo(value.Value, property.ResourceType.InstanceType));
			}
		}

		private static Dictionary<string, object> Entity(IDataServiceQueryProvider query, object resource, ResourceSet set, string root)
		{
			ResourceType type = query.GetResourceType(resource);
			var entity = new Dictionary<string, object>();
			var metadata = new Dictionary<string, object> { ["type"] = type.FullName };
			entity["__metadata"] = metadata;
			// Navigation properties are left out here, unlike the library, which writes a
			// __deferred link for each one.
			foreach (var property in type.Properties.Where(p => (p.Kind & (ResourcePropertyKind.Primitive | ResourcePropertyKind.ComplexType)) != 0))
				entity[property.Name] = Value(query.GetPropertyValue(resource, property));
			if (set != null)
				metadata["uri"] = root + "/" + set.Name + "(" + string.Join(",", type.KeyProperties.Select(k => KeyLiteral(entity[k.Name]))) + ")";
			return entity;
		}

		/// <summary>
		/// Guid, long and decimal keys reach this method already turned into strings by Value, so
		/// they come out quoted, as Set('…'), unlike the library, which writes guid'…', 123L or
		/// 1.5M.
		/// </summary>
		private static string KeyLiteral(object value)
			=> value is string text ? "'" + text.Replace("'", "''") + "'" : Convert.ToString(value, CultureInfo.InvariantCulture);

		// verbose JSON: dates as \/Date(ms)\/ (the serializer's own), 64-bit and decimal numbers as strings, binary as base64
		private static object Value(object value)
		{
			if (value is long || value is decimal)
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			if (value is byte[] bytes)
				return Convert.ToBase64String(bytes);
			if (value is Guid)
				return value.ToString();
			return value is DBNull ? null : value;
		}

		internal static object ChangeTo(object value, Type type)
		{
			if (value == null || type == null)
				return value;
			Type plain = Nullable.GetUnderlyingType(type) ?? type;
			if (plain.IsInstanceOfType(value))
				return value;
			if (plain == typeof(Guid))
				return Guid.Parse(value.ToString());
			if (plain == typeof(byte[]))
				return Convert.FromBase64String(value.ToString());
			if (plain == typeof(string))
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			if (plain == typeof(DateTime) && value is string date)
				return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
			try
			{
				return Convert.ChangeType(value, plain, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
			{
				throw new DataServiceException(400, "The value '" + value + "' is no " + plain.Name + ".");
			}
		}

		internal static object Literal(string token)
		{
			if (token.StartsWith("'"))
				return token.Substring(1, token.Length - 2).Replace("''", "'");
			int quote = token.IndexOf('\'');
			if (quote > 0 && token.EndsWith("'"))
			{
				string text = token.Substring(quote + 1, token.Length - quote - 2);
				switch (token.Substring(0, quote))
				{
					case "guid": return text;
					case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					default: throw new DataServiceException(400, "Unrecognized literal '" + token + "'.");
				}
			}
			switch (token)
			{
				case "null": return null;
				case "true": return true;
				case "false": return false;
			}
			string number = token.TrimEnd('L', 'l', 'M', 'm', 'D', 'd', 'F', 'f');
			if (token.EndsWith("M") || token.EndsWith("m"))
				return decimal.Parse(number, CultureInfo.InvariantCulture);
			if (long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole))
				return whole >= int.MinValue && whole <= int.MaxValue && !token.EndsWith("L") ? (object)(int)whole : whole;
			if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
				return real;
			throw new DataServiceException(400, "Syntax error at '" + token + "'.");
		}
	}
}
