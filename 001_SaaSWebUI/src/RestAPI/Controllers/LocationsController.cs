/*
 * Exposes read-only lookups of countries and states under the api/rest/Locations prefix. Each
 * action delegates to an ILocationHandler, passing the session context taken from the request
 * properties, and returns the resulting model with 200 OK.
 */
using System.Threading.Tasks;
using System.Web.Http;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [RoutePrefix("api/rest/Locations")]
    public class LocationsController : ApiController
    {
        private ILocationHandler _businessObjectHandler;
        private readonly LogAccess _logger;

        /// <summary>
        /// The parameterless constructor builds its own LocationHandler and LogAccess.
        /// </summary>
        public LocationsController()
        {
            _businessObjectHandler = new LocationHandler();
            _logger = new LogAccess();
        }

        public LocationsController(ILocationHandler businessObjectHandler, LogAccess logger)
        {
            _businessObjectHandler = businessObjectHandler;
            _logger = logger;
        }
        /// <summary>
        /// Sets only the handler; with this constructor the logger field stays null.
        /// </summary>
        public LocationsController(ILocationHandler businessObjectHandler)
        {
            _businessObjectHandler = businessObjectHandler;
        }

        [HttpGet]
        [Route("GetCountries")]
        public async Task<IHttpActionResult> GetCountriesList()
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // There is no try/catch here, so handler exceptions propagate to the Web API
            // pipeline's error handling.
            CountryListModel countryList = await _businessObjectHandler.GetCountriesList(sessionContext).ConfigureAwait(false);
            return Ok(countryList);
        }

        [HttpGet]
        [Route("GetStates")]
        public async Task<IHttpActionResult> GetStatesList()
        {
            ISessionContext sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            StateListModel stateList = await _businessObjectHandler.GetStatesList(sessionContext).ConfigureAwait(false);
            return Ok(stateList);
        }

    }
}
