using DataLayer;
using HEAT.Email;
using DALSATIA.Email;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.ServiceReq;
using SaaS.WebUI.Action;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Management;
using SaaS.WebUI.RestAPI.Controllers;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Operations Helper class for ROController.
    /// </summary>
    public class ROActionHelper : IROActionHelper
    {
        /// <summary>
        /// Get service request drafts. DataGet action handler for input drafts.
        /// </summary>
        /// <param name="sessionContext">Logged in user session context.</param>
        /// <param name="operation">Indicate operaton type e.g. draftitems or cartitems.</param>
        /// <returns></returns>
        public List<scServiceReqRequest> GetServiceRequestDrafts(ISessionContext sessionContext, string operation)
        {

            switch (operation)
            {
                //fetch drafts
                case "draftitems":
                    return DraftController.GetServiceRequestDrafts(sessionContext, false);
                //fetch cart items
                case "cartitems":
                    return DraftController.GetServiceRequestDrafts(sessionContext, true);
                default: return null;
            }
        }

        /// <summary>
        /// Get available service request drafts for loggedin user.
        /// </summary>
        /// <param name="sessionContext">Logged in user session context.</param>
        /// <returns></returns>
        public List<scServiceReqRequest> GetServiceRequestDraftInfo(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel)
        {
            return DraftController.GetServiceRequestDrafts(sessionContext, false).Where(p => p.strSubscriptionRecId == requestModel.subscriptionId).ToList();
        }

        /// <summary>
        /// Delete a service request
        /// </summary>
        /// <param name="sessionContext">Logged in user session context.</param>
        /// <param name="requestModel">request element from HTTP request body.</param>
        public void RemoveRequestById(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel)
        {
            IExecuteAction CreateExecuteAction() => new ExecuteAction();

            ServiceReqController.RemoveRequestById(requestModel.serviceReqDraftId, sessionContext, CreateExecuteAction);
        }

        /// <summary>
        /// The method helps to submit the bundle of service reqs at once.
        /// </summary>
        /// <param name="sessionContext">Logged in user session context.</param>
        /// <param name="requestModel">List of requests to submit.</param>
        /// <returns></returns>
        public ServiceRequestResult SubmitBundleRequest(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel)
        {
            return ServiceReqController.SubmitBundleRequest(requestModel.draftIds, sessionContext, CreateExecuteAction,
                                                () => ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID()), GetSmtpConfig, GetAttachmentContent);

            IExecuteAction CreateExecuteAction() => new ExecuteAction();

            // Get attachment in byte array to save in blob
            byte[] GetAttachmentContent(ISessionContext context, string attachmentId, string attachmentName, string contentType) =>
                new AttachmentSend(context, attachmentId, attachmentName).Read(contentType);
        }

        /// <summary>
        /// Used to create a new draft or modify a request draft.
        /// </summary>
        /// <param name="sessionContext">Loggedin user session context.</param>
        /// <param name="requestModel">request element from HTTP request body.</param>
        /// <param name="operation">Action type e.g. addtocart</param>
        /// <returns></returns>
        public ServiceRequestResult SubmitRequest(ISessionContext sessionContext, ServiceRequestController.SubmitRequestModel requestModel, string operation)
        {
            // clear the cache if the request is not new.
            var serviceReqDraftId = requestModel.serviceReqDraftId;
            if (serviceReqDraftId != null)
            {
                var serviceReqDraftIdString = serviceReqDraftId;
                // clears the cache of each tenant and user, and the edit cache of each time zone.
                foreach (var cachedKey in System.Runtime.Caching.MemoryCache.Default.Select(c => c.Key).Where(k => k.StartsWith(serviceReqDraftIdString + "_", StringComparison.Ordinal)).ToList())
                    ServiceRequestController.DeleteCache(cachedKey);
            }

            //Check validations
            var arrayValidation = new List<string> { "subscriptionId", "parameters", "attachmentsToDelete", "strUserId", "strCustomerLocation", "formName", "delayedFulfill" };

            string[] arrayErrors = new string[0];
            for (int i = 0; i < arrayValidation.Count; i++)
            {
                if (requestModel.GetType().GetRuntimeField(arrayValidation[i]).GetValue(requestModel) == null) //BUG 266726
                {
                    Array.Resize(ref arrayErrors, arrayErrors.Length + 1);
                    arrayErrors[arrayErrors.Length - 1] = arrayValidation[i] + " missing";
                }
            }


            if (arrayErrors.Length > 0)
            {
                return (ServiceRequestResult)(object)new CustomExceptionHandler("ISM_4000", arrayErrors).response;
            }

            if (string.IsNullOrEmpty(requestModel.strUserId))
            {
                throw new Exception(S._S("Invalid user for request."));
            }
            var userId = requestModel.strUserId;
            if (!Guid.TryParse(requestModel.strUserId, out _))
            {
                try
                {
                    userId = DataLayer.Security.Authorization.GetUserBusinessObjectID(requestModel.strUserId, sessionContext);
                }
                catch (Exception)
                {
                    throw new SaaSException(S._S("Invalid User ID"));
                }
            }

            // Retrieve organization unit id, if it isn't provided
            if (string.IsNullOrEmpty(requestModel.strOrgUnit))
            {
                requestModel.strOrgUnit = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, sessionContext);
            }

            var localOffsetSpan = new TimeSpan(0, 0, requestModel.localOffset * -1, 0);

            var parameters = requestModel.parameters;
            foreach (var key in requestModel.parameters.Keys.ToList())
            {
                if (requestModel.parameters[key].GetType().Name == typeof(DateTime).Name)
                {
                    try
                    {
                        var dt = ((DateTime)requestModel.parameters[key]).Add(localOffsetSpan);
                        var dtString = dt.ToString("yyyy-MM-ddTHH:mm:ss");
                        var offsetHoursString = Math.Abs(localOffsetSpan.Hours).ToString();
                        offsetHoursString = offsetHoursString.Length == 1 ? "0" + offsetHoursString : offsetHoursString;
                        var offsetMinutesString = Math.Abs(localOffsetSpan.Minutes).ToString();
                        offsetMinutesString = offsetMinutesString.Length == 1 ? "0" + offsetMinutesString : offsetMinutesString;
                        var offsetTimespanString = offsetHoursString + ":" + offsetMinutesString;
                        parameters[key] = dtString + (localOffsetSpan < TimeSpan.Zero ? "-" : "+") + offsetTimespanString;
                    }
                    catch (Exception)
                    {
                        return (ServiceRequestResult)(object)new CustomExceptionHandler("ISM_5000").response;
                    }
                }
            }

            return ServiceReqController.SaveRequest(serviceReqDraftId, requestModel.subscriptionId,
                parameters, requestModel.attachmentsToDelete,
                requestModel.attachmentsToUpload, operation == "addtocart", sessionContext,
                () => ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID()),
                CreateExecuteAction);

            IExecuteAction CreateExecuteAction() => new ExecuteAction();
        }

        internal static SmtpConfig GetSmtpConfig(string appId)
        {
            return ManagementInstance.GetSmtpConfig(appId);
        }
    }
}
