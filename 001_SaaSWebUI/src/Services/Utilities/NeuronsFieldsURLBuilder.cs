/*
 * Builds a cache item holding the Neurons fields URL, read from the central config service's
 * ticket classification configuration. It yields null when either the configuration or the URL is
 * missing. Build<T> then converts the value with Convert.ChangeType, so T should be string.
 */
using HEAT.Cache;
using ServiceManager.CentralConfig.Contract.Models;
using ServiceManager.Service.Common;
using System;
using System.Web;

namespace SaaS.WebUI.Services.Utilities
{
    public class NeuronsFieldsURLBuilder: ICacheItemBuilder
    {
        public T Build<T>()
        {
            return (T)Convert.ChangeType(GetNeuronsFieldsURL(), typeof(T));
        }

        private string GetNeuronsFieldsURL()
        {
            var config = ServiceFactory.GetService<ServiceManager.CentralConfig.Contract.IConfigServiceAPI>().GetTicketClassificationConfiguration();
            if (config != null && config.NeuronsFieldsURL != null)
            {
                return config.NeuronsFieldsURL;
            }
            return null;
        }
    }
}
