/*
 * WCF contract that receives log entries as the raw body of a POST to log.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SaaS.WebUI.LoggingServices
{
	[ServiceContract]
	public interface ILog4AllListener
	{
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "log")]
		void Log(Stream requestStream);
	}
}
