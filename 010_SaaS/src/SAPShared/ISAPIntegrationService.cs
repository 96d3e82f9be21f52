/*
 * WCF service contract with twelve operations. Each operation takes its own request class and
 * returns a wrapper class, named with a trailing 1, whose single property holds the actual
 * response. Requests deriving from SAPRequestBase can be checked with Validate before they are
 * handled.
 */
using System.ServiceModel;

namespace SaaS.SAPShared
{
    /// <summary>
    /// The contract Namespace sets the XML namespace of every message, so changing it makes
    /// existing clients' messages stop matching.
    /// </summary>
    [ServiceContract(Namespace = "urn:sap-com:document:sap:soap:functions:mc-style")]
    public interface ISAPIntegrationService
    {
        [OperationContract]
        AddInfoResponse1 AddInfo(AddInfoRequest request);

        [OperationContract]
        RequestGuidResponse1 RequestGuid(RequestGuidRequest request);

        [OperationContract]
        VerifyIncidentSolutionResponse1 VerifyIncidentSolution(VerifyIncidentSolutionRequest request);

        [OperationContract]
        CloseIncidentResponse1 CloseIncident(CloseIncidentRequest request);

        [OperationContract]
        RejectIncidentSolutionResponse1 RejectIncidentSolution(RejectIncidentSolutionRequest request);

        [OperationContract]
        ProcessIncidentResponse1 ProcessIncident(ProcessIncidentRequest request);

        [OperationContract]
        ReplicateIncidentResponse1 ReplicateIncident(ReplicateIncidentRequest request);

        [OperationContract]
        GetPossibleValuesResponse1 GetPossibleValues(GetPossibleValuesRequest request);

        [OperationContract]
        RequestSystemGuidResponse1 RequestSystemGuid(RequestSystemGuidRequest request);

        [OperationContract]
        ReadCompleteIncidentResponse1 ReadCompleteIncident(ReadCompleteIncidentRequest request);

        [OperationContract]
        AcceptIncidentProcessingResponse1 AcceptIncidentProcessing(AcceptIncidentProcessingRequest request);

        [OperationContract]
        ListUnclosedIncidentsResponse1 ListUnclosedIncidents(ListUnclosedIncidentsRequest request);
    }
}
