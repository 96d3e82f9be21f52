// Stands in for Ext.Direct.Mvc.DirectController of the Ext.Direct.Mvc library: an MVC controller whose Direct methods return JSON results.
using System.Web.Mvc;
using Newtonsoft.Json;

namespace Ext.Direct.Mvc
{
	public abstract class DirectController : Controller
	{
		protected internal new DirectResult Json(object data)
		{
			return new DirectResult(data);
		}

		protected internal DirectResult Json(object data, params JsonConverter[] converters)
		{
			var result = new DirectResult(data);
			if (converters != null)
			{
				foreach (var converter in converters)
				{
					result.Converters.Add(converter);
				}
			}

			return result;
		}

		protected internal DirectResult Json(object data, JsonSerializerSettings settings)
		{
			return new DirectResult(data) { Settings = settings };
		}
	}
}
