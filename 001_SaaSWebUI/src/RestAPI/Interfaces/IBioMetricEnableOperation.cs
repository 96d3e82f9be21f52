using System;
using DataLayer;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using ServiceManager.AppServer.Contract;
using ServiceManager.Shared.Utilities;


namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IBioMetricEnableOperation
    {

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="_objComd"></param>
        /// <param name="path"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        IEdmEntityObject UpdateOperationForUpsert(ISessionContext sessionContext, ObjectCommandData _objComd, ODataPath path, IEdmModel model);

        /// <summary>
        /// It returns the Exception Message.
        /// </summary>
        /// <returns></returns>
        string[] GetExceptionMessage();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="_objComd"></param>
        /// <param name="path"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        IEdmEntityObject InsertOperationForUpsert(ISessionContext sessionContext, ObjectCommandData _objComd, ODataPath path, IEdmModel model);


    }
}
