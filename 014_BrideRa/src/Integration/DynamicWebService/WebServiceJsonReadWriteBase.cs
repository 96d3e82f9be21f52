/*
 * Describes method parameters and return types as JSON arrays of nodes. Each node has text, a type
 * name and a leaf flag. It also lists parameter default values as one JSON object. ToNode recurses
 * through public instance properties, and null parameter arrays serialize as empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace BrideRa.Integration.DynamicWebService
{
	public static class WebServiceJsonReadWriteBase
	{
		/// <summary>
		/// Nodes at depths 0 to 3 get children, while a non-simple node at depth 4 is written
		/// without any.
		/// </summary>
		private const int MaxDepth = 4;

		public static string GetMethodParamsInfoAsJsonTree(ParameterInfo[] parameters, bool isInternal)
		{
			return JsonConvert.SerializeObject((parameters ?? new ParameterInfo[0]).Select(p => ToNode(p.Name, p.ParameterType, 0)).ToList());
		}

		public static string GetReturnTypeAsJsonTree(ParameterInfo returnInfo)
		{
			var nodes = new List<Dictionary<string, object>>();
			// A void return or null info yields "[]", and an unnamed return parameter is labelled
			// "return".
			if (returnInfo != null && returnInfo.ParameterType != typeof(void))
			{
				nodes.Add(ToNode(returnInfo.Name ?? "return", returnInfo.ParameterType, 0));
			}
			return JsonConvert.SerializeObject(nodes);
		}

		public static string GetMethodParamsValues(ParameterInfo[] parameters, bool isInternal)
		{
			var values = new Dictionary<string, object>();
			foreach (var parameter in parameters ?? new ParameterInfo[0])
			{
				// A parameter without a default maps to null, so (int a, string b = "x") gives
				// {"a":null,"b":"x"}.
				values[parameter.Name] = parameter.HasDefaultValue ? parameter.DefaultValue : null;
			}
			return JsonConvert.SerializeObject(values);
		}

		private static Dictionary<string, object> ToNode(string name, System.Type type, int depth)
		{
			var isSimple = type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(System.DateTime);
			var node = new Dictionary<string, object>
			{
				{ "text", name },
				{ "type", type.Name },
				{ "leaf", isSimple }
			};
			// Nullable, collection and class types are not simple, so their public properties
			// become child nodes, for example HasValue and Value for int?.
			if (!isSimple && depth < MaxDepth)
			{
				node["children"] = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
					.Select(p => ToNode(p.Name, p.PropertyType, depth + 1))
					.ToList();
			}
			return node;
		}
	}
}
