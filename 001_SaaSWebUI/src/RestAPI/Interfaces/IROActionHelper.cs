using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Controllers;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IROActionHelper
    {
        /// <summary>
        /// Get the list of draft Service Requests
        /// </summary>
        /// <param name="sessionContext">user session</param>
        /// <param name="operation">Operation</param>
        /// <returns></returns>
        List<scServiceReqRequest> GetServiceRequestDrafts(ISessionContext sessionContext, string operation);

        /// <summary>
        /// Get the service requests draft info by Id
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="requestModel"></param>
        /// <returns></returns>
        List<scServiceReqRequest> GetServiceRequestDraftInfo(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel);

        /// <summary>
        /// Method to remove draft Requests by Id
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="requestModel"></param>
        void RemoveRequestById(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel);

        /// <summary>
        /// Method to Submit Bundle Request
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="requestModel"></param>
        /// <returns></returns>
        ServiceRequestResult SubmitBundleRequest(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel);

        /// <summary>
        /// Method to submit Service Request or add to cart.
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="requestModel"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        ServiceRequestResult SubmitRequest(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel, string operation);
    }
}
