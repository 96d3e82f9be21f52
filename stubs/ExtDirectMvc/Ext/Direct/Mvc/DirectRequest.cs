// Stands in for Ext.Direct.Mvc.DirectRequest of the Ext.Direct.Mvc library: one Ext.Direct remoting call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ext.Direct.Mvc
{
	public class DirectRequest
	{
		public const string FormActionKey = "extAction";
		public const string FormMethodKey = "extMethod";
		public const string FormTidKey = "extTID";
		public const string FormUploadKey = "extUpload";
		public const string FormTypeKey = "extType";

		[JsonProperty("action")]
		public string Action { get; set; }

		[JsonProperty("method")]
		public string Method { get; set; }

		[JsonProperty("data")]
		public JArray Data { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("tid")]
		public int Tid { get; set; }

		[JsonIgnore]
		public bool IsFormPost { get; set; }

		[JsonIgnore]
		public bool IsUpload { get; set; }

		[JsonIgnore]
		public IDictionary<string, string> FormData { get; set; }

		public static DirectRequest GetDirectRequestForGet(HttpRequestBase request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			var query = request.QueryString;
			int tid;
			int.TryParse(query["tid"], out tid);
			return new DirectRequest
			{
				Action = query["action"],
				Method = query["method"],
				Type = query["type"] ?? "rpc",
				Tid = tid,
				Data = ParseData(query["data"])
			};
		}

		public static DirectRequest GetDirectRequestForPostForm(HttpRequestBase request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			var form = request.Form;
			int tid;
			int.TryParse(form[FormTidKey], out tid);
			var formData = form.AllKeys
				.Where(k => k != null && k != FormActionKey && k != FormMethodKey && k != FormTidKey && k != FormUploadKey && k != FormTypeKey)
				.ToDictionary(k => k, k => form[k]);
			return new DirectRequest
			{
				Action = form[FormActionKey],
				Method = form[FormMethodKey],
				Type = form[FormTypeKey] ?? "rpc",
				Tid = tid,
				IsFormPost = true,
				IsUpload = string.Equals(form[FormUploadKey], "true", StringComparison.OrdinalIgnoreCase),
				FormData = formData,
				Data = new JArray(JObject.FromObject(formData))
			};
		}

		private static JArray ParseData(string data)
		{
			if (string.IsNullOrEmpty(data))
			{
				return new JArray();
			}

			var token = JToken.Parse(data);
			return token as JArray ?? new JArray(token);
		}
	}
}
