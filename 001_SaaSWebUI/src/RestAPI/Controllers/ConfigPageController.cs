using System.Net.Http;
using System.Web;
using System.Web.Http;
using DataLayer;
using DataLayer.Security;

namespace SaaS.WebUI.RestAPI.Controllers
{
    /// <summary>
    /// Controller class to serve the config page
    /// </summary>
    public class ConfigPageController : ApiController
    {
    }
}
