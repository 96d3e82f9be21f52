// Stands in for Ext.Direct.Mvc.DirectResult of the Ext.Direct.Mvc library: an MVC result that writes its data as JSON.
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Mvc;
using Newtonsoft.Json;

namespace Ext.Direct.Mvc
{
	public class DirectResult : ActionResult
	{
		public DirectResult()
		{
			Converters = new List<JsonConverter>();
		}

		public DirectResult(object data)
			: this()
		{
			Data = data;
		}

		public object Data { get; set; }

		public JsonSerializerSettings Settings { get; set; }

		public IList<JsonConverter> Converters { get; set; }

		public string ContentType { get; set; }

		public Encoding ContentEncoding { get; set; }

		public JsonSerializerSettings GetSerializerSettings()
		{
			var settings = Settings ?? new JsonSerializerSettings();
			if (Converters != null)
			{
				foreach (var converter in Converters)
				{
					if (!settings.Converters.Contains(converter))
					{
						settings.Converters.Add(converter);
					}
				}
			}

			return settings;
		}

		public string Serialize()
		{
			return JsonConvert.SerializeObject(Data, GetSerializerSettings());
		}

		public override void ExecuteResult(ControllerContext context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			var response = context.HttpContext.Response;
			response.ContentType = string.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;
			if (ContentEncoding != null)
			{
				response.ContentEncoding = ContentEncoding;
			}

			response.Write(Serialize());
		}
	}
}
