using System;
using System.Web;

namespace SaaS.WebUI
{
	/// <summary>
	/// Keeps HttpContext.Current set in the pipeline events that run after an asynchronous step, as .NET Framework does.
	/// Mono's HttpApplication resumes the pipeline on the thread that completed an IHttpAsyncHandler (or an async event
	/// hook) without setting HttpContext.Current there, so modules reading it afterwards (e.g. in EndRequest) got null.
	/// Registered right after CaseInsensitivePathModule, so its handlers run before those of the program's modules.
	/// </summary>
	public class HttpContextCurrentModule : IHttpModule
	{
		public void Init(HttpApplication context)
		{
			EventHandler restore = (sender, e) => Restore((HttpApplication)sender);
			context.PostAuthenticateRequest += restore;
			context.AuthorizeRequest += restore;
			context.PostAuthorizeRequest += restore;
			context.ResolveRequestCache += restore;
			context.PostResolveRequestCache += restore;
			context.PostMapRequestHandler += restore;
			context.AcquireRequestState += restore;
			context.PostAcquireRequestState += restore;
			context.PreRequestHandlerExecute += restore;
			context.PostRequestHandlerExecute += restore;
			context.ReleaseRequestState += restore;
			context.PostReleaseRequestState += restore;
			context.UpdateRequestCache += restore;
			context.PostUpdateRequestCache += restore;
			context.EndRequest += restore;
			context.Error += restore;
		}

		public void Dispose()
		{
		}

		private static void Restore(HttpApplication application)
		{
			if (HttpContext.Current == null && application.Context != null)
			{
				HttpContext.Current = application.Context;
			}
		}
	}
}
