/*
 * Serializable pair of lists, categories and services, both typed as scServiceReqCategory and null
 * until set.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Configs
{
    [Serializable]
    public class ServiceCatalogConfig
    {
        public List<scServiceReqCategory> Categories { get; set; }

        public List<scServiceReqCategory> Services { get; set; }
    }
}
