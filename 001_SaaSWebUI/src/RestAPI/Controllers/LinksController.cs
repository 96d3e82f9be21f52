/*
 * Declares an API controller marked with the same ValidationFilter attribute as the form metadata
 * controller; it defines no actions of its own, so it adds no routes.
 */
using Autofac;
using DataLayer;
using DataLayer.Security;
using HEAT.Form;
using HEAT.ServiceHelpers.Data;
using HEAT.ServiceHelpers.Data.DataLoaders;
using HEAT.ServiceHelpers.Data.Links.Loader.Output.Links;
using Newtonsoft.Json;
using SaaS.WebUI.RestAPI.BusinessLogic;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using System.Net.Http;
using System.Web.Http;
using SaaS.WebUI.RestAPI.Handlers;
using System.Data.SqlClient;
using HEAT.ServiceHelpers.Data.Links;
using HEAT.ServiceHelpers.Data.Links.Utils;
using Newtonsoft.Json.Linq;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public class LinksController : ApiController
    {
    }
}
