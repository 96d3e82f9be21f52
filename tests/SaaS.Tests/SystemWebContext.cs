using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using DataLayer.Security.Sso;

namespace SaaS.Tests
{
	internal static class SystemWebContext
	{
		// the first System.Web request installs the web configuration system, which hides the sections of App.config from
		// classes that read them later: the SSO settings and the configuration stand-in's are read before it
		public static HttpContext Create(string url, string query, TextWriter output)
		{
			RuntimeHelpers.RunClassConstructor(typeof(SsoAuthenticationConfiguration).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(CentralConfig.StandIn.ConfigServiceStandIn).TypeHandle);
			return new HttpContext(new HttpRequest("", url, query), new HttpResponse(output));
		}
	}
}
