/*
 * Runs the insert and update halves of a mobile upsert. It calls the business-object create or
 * update services and maps a successful response's object onto the OData entity type the request
 * path points to. Both operations signal failure by returning null and recording the reason in the
 * errmessage field, which callers then read through GetExceptionMessage. An Error response with a
 * reason stores that reason split on '*'; any other failure stores a fixed message. The message is
 * kept per instance and is only overwritten by a later failure, so a success does not clear an
 * earlier one.
 */
using Autofac;
using DataLayer;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Services;
using ServiceManager.AppServer.Contract;
using System;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class MobileUpsertOperationHelper : IMobileUpsertOperation
    {
        #region Dependency Injection
        /// <summary>
        /// These field initializers resolve from the static container, which is set up before any
        /// instance is built.
        /// </summary>
        public IEdmObjectMapper edmObjectMapper = container.Resolve<IEdmObjectMapper>();

        public ISaveBusinessObjectInstance saveBOInstance = container.Resolve<ISaveBusinessObjectInstance>();

        public IUpdateBusinessObjectInstance updateBusinessObjectInstance = container.Resolve<IUpdateBusinessObjectInstance>();
        #endregion Dependency Injection

        /// <summary>
        /// Set by the insert and update methods only when they fail; read back through
        /// GetExceptionMessage.
        /// </summary>
        private string[] errmessage;

        #region Methods
        public static IContainer container = IoCBuilder.GetContainer();

        public IEdmEntityObject UpdateOperationForUpsert(ISessionContext sessionContext, ObjectCommandData _objComd, ODataPath path, IEdmModel model)
        {
            // The operation name is passed to the update service as the literal "Update".
            OBTATECIntegrationUpdateBOResponse updateResponse = updateBusinessObjectInstance.UpdateBusinessObject(sessionContext, sessionContext.SessionKey(), sessionContext.ApplicationID(), _objComd, "Update");
            if (updateResponse != null)
            {
                if (updateResponse.status != null && updateResponse.status == "Error" && updateResponse.exceptionReason != null)
                {
                    // Several reasons are joined with '*', so "A*B" yields the two messages "A"
                    // and "B".
                    string[] exceptionReason = updateResponse.exceptionReason.Split('*');
                    if (updateResponse.exceptionReason != null)
                    {
                        errmessage = exceptionReason;
                        return null;
                    }

                }
                else if (updateResponse.status != null && updateResponse.status == "Success")
                {
                    return GetEdmObjectFromResponse(updateResponse.obj, model, path);
                }
            }
            // Reached for a null response, a status other than "Error" or "Success", or an Error
            // with no reason.
            errmessage = new string[] { "Unable to Update object" };

            return null;
        }

        private IEdmEntityObject GetEdmObjectFromResponse(WebServiceBusinessObject _busObj, IEdmModel model, ODataPath path)
        {
            // A collection path maps to its element type, so a path of Collection(X) still maps
            // the object onto X.
            IEdmType boType = path.EdmType.TypeKind == EdmTypeKind.Collection ?
                      ((IEdmCollectionType)path.EdmType).ElementType.Definition
                    : path.EdmType;

            IEdmEntityType edmEntityType = (IEdmEntityType)model.FindType(boType.FullTypeName());
            // A Success response without an object returns null here, and errmessage keeps
            // whatever it held before.
            if (_busObj != null)
            {
                return edmObjectMapper.MapBusinessObjectToEdmEntityObject(edmEntityType, _busObj);
            }

            return null;

        }

        /// <summary>
        /// With no failure recorded, returns a one-element array holding an empty string instead of
        /// null.
        /// </summary>
        public string[] GetExceptionMessage()
        {
            if (errmessage != null)
            {
                return errmessage;
            }
            return new string[] { "" };
        }

        public IEdmEntityObject InsertOperationForUpsert(ISessionContext sessionContext, ObjectCommandData _objComd, ODataPath path, IEdmModel model)
        {
            OBTATECIntegrationCreateBOResponse res = saveBOInstance.CreateObject(sessionContext, _objComd);
            if (res != null)
            {
                if (res.status != null && res.status == "Error" && res.exceptionReason != null)
                {
                    string[] exceptionReason = res.exceptionReason.Split('*');
                    if (res.exceptionReason != null)
                    {
                        errmessage = exceptionReason;
                        return null;
                    }
                }
                else if (res.status != null && res.status == "Success")
                {
                    return GetEdmObjectFromResponse(res.obj, model, path);
                }
            }
            // Same fallback as the update path, with its own fixed message.
            errmessage = new string[] { "Unable to Insert object." };

            return null;
        }
        #endregion
    }
}
