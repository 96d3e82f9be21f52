/*
 * Runs the update and insert halves of an OData upsert against the business object services and
 * maps a successful result back into an EDM entity object. Its three services are resolved per
 * instance from a static Autofac container. Each operation returns the entity or null. On failure
 * the reason is kept in an instance field that GetExceptionMessage returns, so a caller reads it
 * from the same instance after the failed call. An Error response's reason is split on '*' into
 * separate messages, and any other unsuccessful outcome gets one generic message.
 */
using System;
using DataLayer;
using Newtonsoft.Json;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Validation; 
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Services;
using ServiceManager.AppServer.Contract;
using Autofac;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class BioMetricEnableOperationHelper : IBioMetricEnableOperation
    {
        /// <summary>
        /// Messages from the most recent failed operation; null until an operation fails.
        /// </summary>
        private string[] errmessage;

        /// <summary>
        /// Instance initializers can read the static container declared below because static field
        /// initializers run before any instance is created.
        /// </summary>
        public IEdmObjectMapper edmObjectMapper = container.Resolve<IEdmObjectMapper>();

        public ISaveBusinessObjectInstance saveBOInstance = container.Resolve<ISaveBusinessObjectInstance>();

        public IUpdateBusinessObjectInstance updateBusinessObjectInstance = container.Resolve<IUpdateBusinessObjectInstance>();

        /// <summary>
        /// Built once for the type by IoCBuilder and shared by every instance.
        /// </summary>
        public static IContainer container = SaaS.WebUI.RestAPI.Container.IoCBuilder.GetContainer();

        /// <summary>
        /// To perform update operation in upsert 
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="objComd"></param>
        /// <param name="path"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public Microsoft.AspNet.OData.IEdmEntityObject UpdateOperationForUpsert(DataLayer.ISessionContext sessionContext, DataLayer.ObjectCommandData _objComd, ODataPath path, IEdmModel model)
        {
            // The session key and application ID are passed alongside the session itself, with
            // "Update" as the operation name.
            OBTATECIntegrationUpdateBOResponse response = updateBusinessObjectInstance.UpdateBusinessObject(sessionContext, sessionContext.SessionKey(), sessionContext.ApplicationID(), _objComd, "Update");
            

            if(response != null)
            {
                if (response.status != null && response.status == "Error" && response.exceptionReason != null)
                {
                    // E.g. "Name is required*Code too long" becomes two separate messages.
                    var exceptionReason = response.exceptionReason.Split('*');
                    if (response.exceptionReason != null)
                    {
                        errmessage = exceptionReason;
                        return null;
                    }
                }
                // An Error status without exceptionReason, or any status other than Error and
                // Success, falls through to the generic message below.
                if (response.status != null && response.status == "Success")
                {
                    return GetEdmObjectFromResponse(sessionContext, response.obj, model, path);
                }
            }
            // Reached for a null response or an unsuccessful result that has no usable reason.
            errmessage = new string[] { "Unable to Update object" };
            return null;
        }

        /// <summary>
        /// To perform insert operation in upsert
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="objComd"></param>
        /// <param name="path"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public Microsoft.AspNet.OData.IEdmEntityObject InsertOperationForUpsert(DataLayer.ISessionContext sessionContext, DataLayer.ObjectCommandData _objComd, ODataPath path, IEdmModel model)
        {
            // Insert goes through CreateObject with only the session and command data; the rest
            // mirrors UpdateOperationForUpsert.
            OBTATECIntegrationCreateBOResponse response = saveBOInstance.CreateObject(sessionContext, _objComd);

            if (response != null)
            {
                if (response.status != null && response.status == "Error" && response.exceptionReason != null)
                {
                    var exceptionReason = response.exceptionReason.Split('*');
                    if (response.exceptionReason != null)
                    {
                        errmessage = exceptionReason;
                        return null;
                    }
                }
                if (response.status != null && response.status == "Success")
                {
                    return GetEdmObjectFromResponse(sessionContext, response.obj, model, path);
                }
            }
            errmessage = new string[] { "Unable to Insert object." };
            return null;
        }

        /// <summary>
        /// To get interface conveted IEdmEntityObject back
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="_busObj"></param>
        /// <param name="model"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private IEdmEntityObject GetEdmObjectFromResponse(DataLayer.ISessionContext sessionContext, WebServiceBusinessObject _busObj, IEdmModel model, ODataPath path)
        {
            // For a collection path the element type's full name is used, so the lookup finds the
            // entity type rather than the collection type.
            var fullClassName = path.EdmType.TypeKind == EdmTypeKind.Collection ? (path.EdmType as IEdmCollectionType).ElementType.Definition.FullTypeName() : path.EdmType.FullTypeName();
            var edmModel = (IEdmEntityType)model.FindType(fullClassName);
            // A response without a business object yields null without setting errmessage.
            if (_busObj != null)
            {
                return edmObjectMapper.MapBusinessObjectToEdmEntityObject(edmModel, _busObj);
            }
            return null;
        }

        public string[] GetExceptionMessage()
        {
            // Never returns null: with no recorded failure, the caller gets an array holding one
            // empty string.
            return errmessage != null ? errmessage : new string[1]{""};
        }
    }
}
