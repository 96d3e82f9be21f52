// Stand-in for .NET Framework's System.ServiceModel.Web.WebFaultException (a REST fault carrying an HTTP status), which Mono's System.ServiceModel.Web lacks.
using System.Net;

namespace System.ServiceModel.Web
{
	public class WebFaultException : FaultException
	{
		public WebFaultException(HttpStatusCode statusCode)
			: base(statusCode.ToString())
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; private set; }
	}
}
