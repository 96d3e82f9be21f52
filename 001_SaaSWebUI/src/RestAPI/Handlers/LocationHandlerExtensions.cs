/*
 * Extension methods that set the caller's session context on a location handler and then ask it
 * for the country list or the state list. The context is set first so that the handler's call runs
 * under that session.
 */
using System;
using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public static class LocationHandlerExtensions
    {
        public static Task<CountryListModel> GetCountriesList(this ILocationHandler handler, ISessionContext sessionContext)
        {
            // A null handler is rejected here rather than failing later on the property
            // assignment.
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            handler.SessionContext = sessionContext;
            return handler.GetCountryList();
        }

        public static Task<StateListModel> GetStatesList(this ILocationHandler handler, ISessionContext sessionContext)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            handler.SessionContext = sessionContext;
            return handler.GetStateList();
        }
    }
}
