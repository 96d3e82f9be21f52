using System;
using System.Reflection;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// Gives a request that carries neither Content-Length nor Transfer-Encoding an empty body, as HTTP/1.1 and .NET
	/// Framework do. Mono's HttpRequest reads the body of such a request (e.g. a DELETE without a body, whose content the
	/// REST controllers read) until the client closes its connection, so the call hung until the request timed out.
	/// </summary>
	public class EmptyRequestBodyModule : IHttpModule
	{
		private static readonly FieldInfo MonoContentLength = typeof(HttpRequest).GetField("content_length", BindingFlags.Instance | BindingFlags.NonPublic);

		public void Init(HttpApplication context)
		{
			context.BeginRequest += (sender, e) =>
			{
				var request = ((HttpApplication)sender).Request;
				if (MonoContentLength != null && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null)
				{
					MonoContentLength.SetValue(request, 0);
				}
			};
		}

		public void Dispose()
		{
		}
	}
}
