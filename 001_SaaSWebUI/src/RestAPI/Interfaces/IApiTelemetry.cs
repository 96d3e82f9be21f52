using System;
using System.Collections.Generic;
using System.Net;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IApiTelemetry
    {
        /// <summary>
        /// Push server events to Telemetry log
        /// </summary>
        /// <param name="sessionContext">SessionContext</param>
        /// <param name="businessObject">BO for which the Event is being pushed for </param>
        /// <param name="httpMethod">GET/PUT/POST/DELETE</param>
        /// <param name="statusCode">ISM_2000 or ISM_5000</param>
        /// <param name="childObject">Set Child Obj name</param>
        /// <param name="isAction">True if request is for ACTION verb.</param>
        void PushServerEvent(ISessionContext sessionContext, string businessObject, string httpMethod,
            HttpStatusCode statusCode, string childObject = null, bool isAction = false);

        /// <summary>
        /// Push server events to Telemetry log
        /// </summary>
        /// <param name="sessionContext">Session Context</param>
        /// <param name="controllerName">Controller Name</param>
        /// <param name="eventName">Event Name> Should not have Space</param>
        /// <param name="logProperties">Contains ControllerName and EventName</param>
        /// <param name="statusCode">ISM_2000, ISM_4000, ISM_5000 etc</param>
        void PushServerEvent(ISessionContext sessionContext, string controllerName, string eventName, IDictionary<string, string> logProperties,
            HttpStatusCode statusCode);

        /// <summary>
        /// Push server events to Telemetry log
        /// </summary>
        /// <param name="sessionContext">Session Context</param>
        /// <param name="controllerName">Controller Name</param>
        /// <param name="eventName">Event Name> Should not have Space</param>
        /// <param name="logProperties">Contains ControllerName and EventName</param>
        /// <param name="validationMessage">validationMessage for end user</param>
        void PushServerEvent(ISessionContext sessionContext, string controllerName, string eventName, IDictionary<string, string> logProperties, string validationMessage);

        /// <summary>
        /// Trigger Track Request Event
        /// https://www.serenity.is/NamingConventions --> 12.9
        /// </summary>
        /// <param name="serviceName">Kind Of Action</param>
        /// <param name="tenantId">get.TelemetryMetadata().Item("TenantId")</param>
        /// <param name="name">{methodType} {controllerName} {node}</param>
        /// <param name="startTime"></param>
        /// <param name="duration">stopwatch.Elapsed</param>
        /// <param name="responseCode">http status code</param>
        /// <param name="success"></param>
        void PushTrackRequest(string serviceName, string tenantId, string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success = true);
    }
}
