using CentralConfig.Contract;
using ServiceManager.Service.Common;
using HEAT.Cache;
using System;
using System.Linq;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Builds the cached Neurons fields URL for the ticket classification configuration
    /// </summary>
    public class InferenceEndPointFromModelEPBuilder : ICacheItemBuilder
    {
        /// <summary>
        /// Reads the Neurons fields URL from the ticket classification configuration
        /// </summary>
        public T Build<T>()
        {
            return (T)System.Convert.ChangeType(GetNeuronsFieldsURL(), typeof(T));
        }

        /// <summary>
        /// This method gets web service URL from the ticketclassificationconfig table.
        /// </summary>
        /// <returns>string</returns>
        private string GetNeuronsFieldsURL()
        {
            TicketClassificationConfiguration result = ServiceFactory.GetService<IConfigServiceAPI>().GetTicketClassificationConfiguration();
            if (result != null && result.NeuronsFieldsURL != null)
            {                
                    return result.NeuronsFieldsURL;                
            }
            return null;
        }
    }
}
