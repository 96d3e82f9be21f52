using CentralConfig.Contract;
using ServiceManager.Service.Common;
using HEAT.Cache;
using System;
using System.Linq;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Builds the cached model API URL for the ticket classification configuration
    /// </summary>
    public class ModelAPIURLBuilder : ICacheItemBuilder
    {
        /// <summary>
        /// Reads the model API URL from the ticket classification configuration
        /// </summary>
        public T Build<T>()
        {
            return (T)System.Convert.ChangeType(GetModelAPIURL(), typeof(T));
        }

        /// <summary>
        /// This method gets web service URL from the ticketclassificationconfig table.
        /// </summary>
        /// <returns>string</returns>
        private string GetModelAPIURL()
        {
            TicketClassificationConfiguration result = ServiceFactory.GetService<IConfigServiceAPI>().GetTicketClassificationConfiguration();
            if (result != null && result.ModelAPIURL != null)
            {                
                    return result.ModelAPIURL;              
            }
            return null;
        }
    }
}
