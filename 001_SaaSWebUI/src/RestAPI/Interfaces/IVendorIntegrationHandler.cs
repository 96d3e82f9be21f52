using DataLayer;
using SaaS.WebUI.RestAPI.Model;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IVendorIntegrationHandler
    {
        Dictionary<string, string> LogProperties { get; set; }
        ISessionContext SessionContext { get; set; }
        /// <summary>
        /// This method performs request to get the bearer token
        /// </summary>
        /// <param name="vendorTokenRequest">Token request dto</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <returns>True for success else false</returns>
        Task<VendorTokenResponseDTO> GetTokenfromCDW(VendorTokenRequestDTO vendorTokenRequest, CancellationToken cancellationToken);

        /// <summary>
        /// This method performs request to place order with vendor
        /// </summary>
        /// <param name="vendorOrderDBModel"></param>
        /// <param name="orderRequest"></param>
        /// <param name="bearerToken"></param>
        /// <param name="vendorTokenRequest"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>True for success else false</returns>
        Task<VendorOrderResponseDTO> PlaceOrderRequest(VendorOrderDBModel vendorOrderDBModel,
            VendorOrderCreationRequestDTO orderRequest, VendorTokenResponseDTO bearerToken,
            VendorTokenRequestDTO vendorTokenRequest, CancellationToken cancellationToken, string logId);

        /// <summary>
        /// This method gets the Token request parameters including config from VendorIntegrationConfig
        /// </summary>
        /// <returns></returns>
        VendorTokenRequestDTO GetVendorTokenRequestParams();

        /// <summary>
        /// Validate Order request parameters (External Id)
        /// </summary>
        /// <param name="vendorOrders"></param>
        /// <returns></returns>
        (bool, ValidationFailuresData) ValidateOrderRequestParams(List<VendorOrderDBModel> vendorOrders);

        /// <summary>
        /// Validate Vendor Config parameters
        /// </summary>
        /// <param name="vendorIntegrationConfigDto"></param>
        /// <returns></returns>
        (bool, ValidationFailuresData) ValidateVendorConfigParams(VendorIntegrationConfigDto vendorIntegrationConfigDto);

        /// <summary>
        /// This method performs create or update operation in Vendor Integration Request Business Object
        /// </summary>
        /// <param name="vendorOrderDBModel">Response Dto</param>
        /// <param name="orderResponse"></param>
        /// <returns>True for success else false</returns>
        bool UpsertVendorRequest(VendorOrderDBModel vendorOrderDBModel, VendorOrderResponseDTO orderResponse);

        /// <summary>
        /// This method updates Audit Logs BO with the payload
        /// </summary>
        /// <param name="vendorOrderDBModel">Request Dto</param>
        /// <param name="payload"></param>
        /// <param name="logId"></param>
        /// <param name="transactionName"></param>
        /// <param name="transactionType"></param>
        void AddAuditLogs(VendorOrderDBModel vendorOrderDBModel, string payload, string logId, string transactionName, string transactionType);

        /// <summary>
        /// This method performs adding notes in affected CI via Vendor Integration Request BO
        /// </summary>
        /// <param name="vendorOrderDBModel">Response Dto</param>
        /// <param name="orderResponse"></param>
        /// <returns>True for success else false</returns>
        bool AddNotesinAssetRequest(VendorOrderDBModel vendorOrderDBModel, VendorOrderResponseDTO orderResponse);

        /// <summary>
        /// This method gets the request data to be formatted as json for Order request
        /// </summary>
        /// <param name="vendorTokenRequest"></param>
        /// <returns></returns>
        VendorOrderCreationRequestDTO GetVendorRequestData(List<VendorOrderDBModel> vendorOrders, VendorTokenRequestDTO vendorTokenRequest);

        /// <summary>
        /// This method performs create vendor integration config
        /// </summary>
        /// <param name="vendorIntegrationConfigDto"></param>
        /// <returns>True for success else false</returns>
        Task<(bool, string)> InsertVendorIntegrationConfig(VendorIntegrationConfigDto vendorIntegrationConfigDto);

        /// <summary>
        /// This method performs update vendor integration config
        /// </summary>
        /// <param name="vendorIntegrationConfigDto"></param>
        /// <returns>True for success else false</returns>
        Task<(bool, string)> UpdateVendorIntegrationConfig(VendorIntegrationConfigDto vendorIntegrationConfigDto);
 
        /// <summary>
        /// This method performs request to place order with vendor
        /// </summary>
        /// <param name="requisitionNumber">Requisition number</param>
      /// <returns>True for success else false</returns>
        Task<MessageStatus> PlaceOrderwithVendor(string requisitionNumber);

        /// <summary>
        /// This method gets all Vendor Integration Details
        /// </summary>
        /// <returns></returns>
        Task<List<VendorIntegrationConfigDto>> GetAllVendorIntegrationConfig();

        /// <summary>
        /// This method gets Vendor Integration Details on recId
        /// </summary>
        /// <returns></returns>
        Task<VendorIntegrationConfigDto> GetAllVendorIntegrationConfigOnRecId(string recId);

        /// <summary>
        /// Get AM BO Details
        /// </summary>
        /// <returns></returns>
        VendorOrderDBModel GetContactDetailsFromVendorConfiguration();

        /// <summary>
        /// Get Feature flag enabled or not
        /// </summary>
        /// <returns></returns>
        bool IsFeatureFlagEnabled();
    }
}
