/*
 * Declares the partial ASMX handler class and marks it non-reusable, so ASP.NET does not keep one
 * instance for several requests.
 */
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.handlers
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public partial class DownloadValidationReportHandler : IHttpHandler
    {
        public bool IsReusable => false;
    }
}
