/*
 * Resolves the property once, when the class loads, and reads it from each response passed in.
 */
using System.Reflection;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// HttpResponse.HeadersWritten of .NET Framework 4.5.2+, which Mono's System.Web names HeadersSent (internal).
	/// </summary>
	public static class HttpResponseCompat
	{
		/// <summary>
		/// Tries the public property first and the non-public one second; if neither exists, the
		/// field stays null.
		/// </summary>
		private static readonly PropertyInfo HeadersWrittenProperty =
			typeof(HttpResponse).GetProperty("HeadersWritten", BindingFlags.Instance | BindingFlags.Public)
			?? typeof(HttpResponse).GetProperty("HeadersSent", BindingFlags.Instance | BindingFlags.NonPublic);

		public static bool HeadersWritten(HttpResponse response)
		{
			// With no property found, every call returns false instead of throwing.
			return HeadersWrittenProperty != null && (bool)HeadersWrittenProperty.GetValue(response);
		}
	}
}
