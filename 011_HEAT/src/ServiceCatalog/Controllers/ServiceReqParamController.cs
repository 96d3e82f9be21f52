/*
 * Puts an offering's parameter categories on a request and, when asked, replaces each parameter's
 * defaults with the values stored on that saved request, matching by parameter name.
 */
using System;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqParamController
    {
        /// <summary>
        /// Fills the request with the offering's parameter categories; <paramref name="withValues"/> puts the request's own values (ServiceReqParam) in place
        /// of the defaults.
        /// </summary>
        public static void GetServiceReqParameters(string templateId, scServiceReqRequest request, bool withValues, IConnection connection, ISessionContext sessionContext)
        {
            request.lstParamCategories = ServiceReqTemplateController.GetTemplateParamCategories(templateId, connection);
            // A request without a saved id has no stored values, so the offering defaults are
            // kept.
            if (!withValues || string.IsNullOrEmpty(request.strRecId))
                return;
            var stored = ServiceReqController.GetServiceRequest(request.strRecId, connection, sessionContext);
            if (stored == null)
                return;
            // The request's own parameter list is replaced by the stored one, apart from the
            // category overlay below.
            request.lstParameters = stored.lstParameters;
            foreach (var parameter in request.lstParamCategories.SelectMany(c => c.lstParameters))
            {
                // Names match ignoring case; a parameter with no stored value keeps its offering
                // default.
                var value = stored.lstParameters.FirstOrDefault(p => string.Equals(p.strName, parameter.strName, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                    continue;
                parameter.strDefaultValue = value.strValue;
                parameter.strDefaultDisplayValue = value.strDisplayValue;
                parameter.strDefaultPureDisplayValue = value.strDisplayValue;
            }
        }
    }
}
