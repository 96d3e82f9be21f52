/*
 * Implements the incident service operations on top of the per-call state that
 * SAPAuthenticationMessageInspector stores in the incoming message properties. AddInfo,
 * ProcessIncident and ReplicateIncident validate the request and delegate to handler objects built
 * in the constructor. Each handler receives this service and an extension that Ninject may supply.
 * VerifyIncidentSolution, CloseIncident and RejectIncidentSolution map the request to a status
 * value from SAPConfiguration and run UpdateIncident, which applies the change and a journal entry
 * in one transaction; they turn a SAPInternalException into response errors. The remaining
 * operations return fixed or empty responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Xml.Serialization;
using DataLayer;
using DataLayer.Modularization;
using Ninject;
using SaaS.SAPShared;
using SaaS.WebUI.Action;
using SaaS.WebUI.Notification;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    [ServiceBehavior(Namespace = "urn:sap-com:document:sap:soap:functions:mc-style")]
    [AspNetCompatibilityRequirementsAttribute(
        RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class SAPIntegrationService : ISAPIntegrationService
    {
        private readonly AddInfoHandler _addInfoHandler;
        private readonly ProcessIncidentHandler _processIncidentHandler;
        private readonly ReplicateIncidentHandler _replicateIncidentHandler;
        /// <summary>
        /// Not null after construction, because InitWebServiceExtension falls back to
        /// SAPIntegrationServiceExtensionNullable.
        /// </summary>
        private ISAPIntegrationServiceExtension _wsExtension;

        public SAPIntegrationService()
        {
            // Must run before the handlers are built, since each handler receives _wsExtension.
            InitWebServiceExtension();

            _addInfoHandler = new AddInfoHandler(this, _wsExtension);
            _processIncidentHandler = new ProcessIncidentHandler(this, _wsExtension);
            _replicateIncidentHandler = new ReplicateIncidentHandler(this, _wsExtension);
        }

        private void InitWebServiceExtension()
        {
            // The binding check skips resolving from the kernel when nothing is bound to the
            // extension interface. With no kernel or no binding, the field stays null until the
            // fallback below sets it.
            if (NinjectUtils.Kernel != null && NinjectUtils.Kernel.GetBindings(typeof(ISAPIntegrationServiceExtension)).Any())
            {
                _wsExtension = (ISAPIntegrationServiceExtension)NinjectUtils.Kernel.Get<ISAPIntegrationServiceExtension>();
            }

            _wsExtension = _wsExtension ?? new SAPIntegrationServiceExtensionNullable();
        }

        internal SAPIdentityData GetSAPintegrationData()
        {
            // This accessor and the two properties below read what the inspector stored for the
            // current call; each as-cast gives null if the stored value has another type.
            return OperationContext.Current.IncomingMessageProperties["SAPIdentityData"] as SAPIdentityData;
        }

        internal SessionContext CurrentSessionContext
        {
            get { return OperationContext.Current.IncomingMessageProperties["SessionContext"] as SessionContext; }
        }

        internal SAPConfiguration SapConfiguration
        {
            get { return OperationContext.Current.IncomingMessageProperties["SAPConfig"] as SAPConfiguration; }
        }

        private void UpdateIncident(string incidentGuid, string journalSubject, string journalText, Dictionary<string, object> values)
        {
            // With a missing guid or an empty values map, the method returns without opening a
            // connection or checking that the incident exists.
            if (string.IsNullOrEmpty(incidentGuid) || values == null || values.Count <= 0)
            {
                return;
            }

            IDictionary<string, object> incidentInfo;
            // When no incident is found for the guid, a SAPInternalException is raised, which the
            // status operations turn into response errors.
            if (!TryGetIncidentInfo(incidentGuid, out incidentInfo))
            {
                throw new SAPInternalException(S._S("Incident matching SAPIncidentGuid: {0} not found", incidentGuid));
            }

            var recId = incidentInfo["RecId"] as String;
            // Connection and transaction are disposed on exit, and Commit is reached only when
            // neither error check below throws.
            using (Connection connection = new Connection(CurrentSessionContext))
            {
                using (ObjectTransaction transaction = new ObjectTransaction(CurrentSessionContext, connection))
                {
                    IExecuteAction executeAction = new ExecuteAction();
                    SaveAndActionResponse response = new SaveAndActionResponse();
                    SaveResponseErrors responseErrors = new SaveResponseErrors();
                    SAPUpdatePackage updatePackage = new SAPUpdatePackage();

                    // The single update item targets the Incident# row with this RecId and sets
                    // every entry of values, for example Status and, when verifying, Resolution.
                    updatePackage.AddUpdateItem(new SAPUpdateItem()
                                                    {
                                                        Op = SAPOp.Update,
                                                        TableRef = "Incident#",
                                                        Id = recId,
                                                        Values = values
                                                    });

                    // The journal is built into the same update package, with the same record id,
                    // before ApplyContent runs.
                    JournalHelper.CreateJournal(CurrentSessionContext, journalSubject, journalText, updatePackage, recId);

                    // Applying the package and executing the transaction are checked separately;
                    // errors from either stop the method with their message text before Commit.
                    updatePackage.ApplyContent(transaction, out responseErrors);
                    if (responseErrors.HasErrors())
                    {
                        throw new SAPInternalException(responseErrors.GetMessageText());
                    }

                    transaction.Execute(response.errors, executeAction, response);
                    if (response.errors.HasErrors())
                    {
                        throw new SAPInternalException(response.errors.GetMessageText());
                    }

                    transaction.Commit();
                }
            }
        }

        public AddInfoResponse1 AddInfo(AddInfoRequest request)
        {
            request.Validate();
            return _addInfoHandler.AddInfo(request);
        }

        public RequestGuidResponse1 RequestGuid(RequestGuidRequest request)
        {
            // Each call returns a new GUID in "N" format, 32 hex digits without hyphens, and
            // nothing is stored.
            var result = new RequestGuidResponse1
                             {
                                 RequestGuidResponse =
                                     new RequestGuidResponse
                                         {
                                             Guid = Guid.NewGuid().ToString("N")
                                         }
                             };
            return result;
        }

        public VerifyIncidentSolutionResponse1 VerifyIncidentSolution(VerifyIncidentSolutionRequest request)
        {
            try
            {
                request.Validate();
                // Status comes from the configuration loaded by the inspector; Resolution is added
                // only when the request carries non-empty text.
                var incidentSets = new Dictionary<string, object> { { "Status", SapConfiguration.VerifySolutionIncidentStatus } };
                if (!string.IsNullOrEmpty(request.GetResolution()))
                {
                    incidentSets.Add("Resolution", request.GetResolution());
                }
                UpdateIncident(request.GetIctHead().IncidentGuid, S._S("Verified Incident Solution in SAP"), S._S("Verified Incident Solution in SAP"), incidentSets);

                // Success is reported as an empty error list and empty person maps.
                var result = new VerifyIncidentSolutionResponse1 { VerifyIncidentSolutionResponse = new VerifyIncidentSolutionResponse { Errors = new IctError[] { }, PersonMaps = new IctPersonMap[] { } } };

                return result;
            }
            catch (SAPInternalException ex)
            {
                // Only SAPInternalException is converted into IctError entries; any other
                // exception type propagates out of the operation.
                var result = new VerifyIncidentSolutionResponse1 { VerifyIncidentSolutionResponse = new VerifyIncidentSolutionResponse { Errors = ex.GetIctErrors(), PersonMaps = new IctPersonMap[] { } } };
                return result;
            }
        }

        public CloseIncidentResponse1 CloseIncident(CloseIncidentRequest request)
        {
            try
            {
                request.Validate();
                // Unlike VerifyIncidentSolution, only Status is set here.
                var incidentSets = new Dictionary<string, object> { { "Status", SapConfiguration.ClosedIncidentStatus } };
                UpdateIncident(request.GetIctHead().IncidentGuid, S._S("Incident closed in SAP"), S._S("Incident closed in SAP"), incidentSets);

                var result = new CloseIncidentResponse1 { CloseIncidentResponse = new CloseIncidentResponse { Errors = new IctError[] { }, PersonMaps = new IctPersonMap[] { } } };

                return result;
            }
            catch (SAPInternalException ex)
            {
                var result = new CloseIncidentResponse1 { CloseIncidentResponse = new CloseIncidentResponse { Errors = ex.GetIctErrors(), PersonMaps = new IctPersonMap[] { } } };
                return result;
            }
        }

        public RejectIncidentSolutionResponse1 RejectIncidentSolution(RejectIncidentSolutionRequest request)
        {
            try
            {
                request.Validate();
                // Same flow as CloseIncident, but with the reject-solution status.
                var incidentSets = new Dictionary<string, object> { { "Status", SapConfiguration.RejectSolutionIncidentStatus} };
                UpdateIncident(request.GetIctHead().IncidentGuid, S._S("Rejected Incident Solution in SAP"), S._S("Rejected Incident Solution in SAP"), incidentSets);

                var result = new RejectIncidentSolutionResponse1
                {
                    RejectIncidentSolutionResponse =
                        new RejectIncidentSolutionResponse
                        { Errors = new IctError[] { }, PersonMaps = new IctPersonMap[] { } }
                };

                return result;
            }
            catch (SAPInternalException ex)
            {
                var result = new RejectIncidentSolutionResponse1 { RejectIncidentSolutionResponse = new RejectIncidentSolutionResponse { Errors = ex.GetIctErrors(), PersonMaps = new IctPersonMap[] { } } };
                return result;
            }
        }

        public ProcessIncidentResponse1 ProcessIncident(ProcessIncidentRequest request)
        {
            // The request is validated here, but unlike the status operations, this method does
            // not catch SAPInternalException.
            request.Validate();
            return _processIncidentHandler.ProcessIncident(request);
        }

        public ReplicateIncidentResponse1 ReplicateIncident(ReplicateIncidentRequest request)
        {
            request.Validate();
            return _replicateIncidentHandler.ReplicateIncident(request);
        }

        public GetPossibleValuesResponse1 GetPossibleValues(GetPossibleValuesRequest request)
        {
            // Returns empty priority, additional-info and text-type lists without reading any
            // data.
            var result = new GetPossibleValuesResponse1 { GetPossibleValuesResponse =
                new GetPossibleValuesResponse
                    {
                        Priorities = new IctPriority[] { },
                        AdditionalInfoValues = new IctAdditionalInfoValue[] { },
                        TextTypes = new IctTextType[] { } } };

            return result;
        }

        public RequestSystemGuidResponse1 RequestSystemGuid(RequestSystemGuidRequest request)
        {
            // The system guid comes from the tenant's SAPConfiguration rather than being generated
            // as in RequestGuid.
            var result = new RequestSystemGuidResponse1 
                            { RequestSystemGuidResponse = 
                                new RequestSystemGuidResponse { Errors = new IctError[] { }, SystemGuid = SapConfiguration.SystemGuid } };
            
            return result;
        }

        public ReadCompleteIncidentResponse1 ReadCompleteIncident(ReadCompleteIncidentRequest request)
        {
            // Like the two operations below, returns an empty response without reading the
            // request.
            var result = new ReadCompleteIncidentResponse1 { ReadCompleteIncidentResponse = new ReadCompleteIncidentResponse { Errors = new IctError[] { } } };

            return result;
        }

        public AcceptIncidentProcessingResponse1 AcceptIncidentProcessing(AcceptIncidentProcessingRequest request)
        {
            var result = new AcceptIncidentProcessingResponse1 { AcceptIncidentProcessingResponse = new AcceptIncidentProcessingResponse { Errors = new IctError[] { }, PersonMaps = new IctPersonMap[] { } } };

            return result;
        }

        public ListUnclosedIncidentsResponse1 ListUnclosedIncidents(ListUnclosedIncidentsRequest request)
        {
            var result = new ListUnclosedIncidentsResponse1 { ListUnclosedIncidentsResponse =
                new ListUnclosedIncidentsResponse
                    {
                        Errors = new IctError[] {},
                        Incidents = new IctIncident[] {}
                    }};
            return result;
        }
    }
}
