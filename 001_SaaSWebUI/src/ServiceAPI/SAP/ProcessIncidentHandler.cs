/*
 * Serves the ProcessIncident SAP call. It runs the shared SaveIncident flow with the
 * ProcessIncident template id and extension hook, then maps the outcome into the SAP response
 * shape. An SAPInternalException becomes a response carrying its errors and the id "-1". Other
 * exception types propagate to the caller.
 */
using System.Globalization;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Service.Common;
using SaaS.SAPShared;
using DataLayer;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Action;
using CentralConfig.Contract;
using DataLayer.Modularization;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.ServiceAPI.SAP;
using DataLayer.Security.APIKeys;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class ProcessIncidentHandler : IncidentHandlerBase
    {
        /// <summary>
        /// Holds the request because CallExtensionBeforeSaveProcessing receives only the package.
        /// It is set before SaveIncident runs, so concurrent calls on one instance would overwrite
        /// each other's request.
        /// </summary>
        private ProcessIncidentRequest _request;
        public ProcessIncidentHandler(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension) : base(sapIntegrationService, wsExtension)
        {
        }

        public ProcessIncidentResponse1 ProcessIncident(ProcessIncidentRequest request)
        {

            try
            {
                _request = request;
                decimal incidentNumber = SaveIncident(request);
                // The number is formatted with the invariant culture, so 1234.5 becomes "1234.5"
                // on any server culture. The error and person-map arrays are empty on success.
                return new ProcessIncidentResponse1
                {
                    ProcessIncidentResponse = new ProcessIncidentResponse
                    {
                        Errors = new IctError[]{},
                        PersonMaps = new IctPersonMap[]{},
                        PrdIctId = incidentNumber.ToString(CultureInfo.InvariantCulture)
                    }
                };
                
            }
            catch (SAPInternalException ex)
            {
                // "-1" stands in for the incident id whenever the save failed with an
                // SAPInternalException.
                return new ProcessIncidentResponse1
                {
                    ProcessIncidentResponse = new ProcessIncidentResponse
                    {
                        Errors = ex.GetIctErrors(),
                        PersonMaps = new IctPersonMap[]{},
                        PrdIctId = "-1"
                    }
                };
               
            }
        }

        protected override string GetTemplateId()
        {
            // Reads the template id from the loaded SAP configuration. An empty value means no
            // template is applied.
            return _sapIntegrationService.SapConfiguration.ProcessIncidentTemplateId;
        }
        
        protected override void CallExtensionBeforeSaveProcessing(SAPUpdatePackage updatePackage)
        {
            // Gives the extension the original request together with the package, before the
            // package is applied.
            _wsExtension.ProcessIncidentBeforeSaveProcessing(_request, updatePackage);
        }
    }
}
