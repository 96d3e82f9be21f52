/*
 * Holds the raw parts of an HTTP authorization header: status, scheme and credentials.
 */
using SaaS.Shared;
using System.Collections.Generic;

namespace SaaS.WebUI.Extensions
{
	public class HttpAuthRawData
	{
		public HttpAuthRawStatus Status { get; set; }

		public HttpAuthSchemeType SchemeType { get; set; }

		/// <summary>
		/// Starts as an empty list, so it is never null unless a caller assigns null.
		/// </summary>
		public List<string> Credentials { get; set; } = new List<string>();
	}
}
