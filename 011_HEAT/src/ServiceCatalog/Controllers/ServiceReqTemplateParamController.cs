/*
 * Collects a template's parameters by flattening the parameter lists of all its parameter
 * categories into one list ordered by nSequenceNum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqTemplateParamController
    {
        public static List<scServiceReqTemplateParam> GetScServiceReqTemplateParam(string templateId, IConnection connection, ISessionContext sessionContext)
        {
            // OrderBy is stable, so parameters that share a sequence number keep their category
            // order.
            return ServiceReqTemplateController.GetTemplateParamCategories(templateId, connection).SelectMany(c => c.lstParameters).OrderBy(p => p.nSequenceNum).ToList();
        }
    }
}
