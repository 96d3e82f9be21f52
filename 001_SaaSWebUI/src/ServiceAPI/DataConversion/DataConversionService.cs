/*
 * Exposes WCF operations for field data conversion. Each operation validates the session key,
 * wraps the current HTTP request and the session into a SessionContext, and hands the work to
 * DataConversionController.
 */
using System.Web;
using System.ServiceModel.Activation;
using SaaS.WebUI.Context;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Management;
using SaaS.WebUI.SDK;

namespace SaaS.WebUI.ServiceAPI.DataConversion {
    /// <summary>
    /// HttpContext.Current is only available when the host enables ASP.NET compatibility, and this
    /// attribute allows but does not require that.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class DataConversionService : IDataConversionService
    {
        public string ConvertFieldData(string tableRef, string fieldName, string conversionMethod, string sessionKeyString)
        {
            // Validates the key before any conversion starts, so the controller only receives a
            // context built from a validated session.
            var sessionInfo = ManagementInstance.ValidateSession(sessionKeyString);
            var context = ContextConverter.Convert(HttpContext.Current);
            var sessionContext = new SessionContext(sessionInfo, context);
            return DataConversionController.ConvertFieldData(tableRef, fieldName, conversionMethod, sessionContext);
        }

        public DataConversionConfig CheckFieldDataConversion(string conversionId, string sessionKeyString)
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            var sessionInfo = ManagementInstance.ValidateSession(sessionKeyString);
            var sessionContext = new SessionContext(sessionInfo, context);
            return DataConversionController.CheckFieldDataConversion(conversionId, sessionContext);
        }
    }
}
