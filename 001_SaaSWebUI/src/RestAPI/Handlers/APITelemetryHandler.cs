/*
 * Sends REST API usage telemetry to an ITelemetryLogger resolved from the shared Autofac
 * container. Each PushServerEvent overload builds a string property bag and a counter dictionary
 * in which every key counts as 1. It then forwards both, with the session's application ID, to
 * TrackServerCounter, while PushTrackRequest forwards request timing to TrackRequest. The first
 * overload is gated by the EnableRestAPITelemetry app setting, and the other methods by
 * IsAppInsightsLoggingEnabled, which queries the central config service on every call.
 */
using Autofac;
using DataLayer;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using ServiceManager.Telemetry.Contract;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public class APITelemetryHandler : IApiTelemetry
    {
        /// <summary>
        /// Resolved per instance from the static container. Type initialization has already built
        /// that container before this instance initializer runs, even though it is declared further
        /// down.
        /// </summary>
        public ITelemetryLogger TelemetryInstance = container.Resolve<ITelemetryLogger>();
        public APITelemetryHandler()
        {
        }
        public static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// Push the server events
        /// </summary>
        /// <param name="businessObject">The business object</param>
        /// <param name="httpMethod">Operation performed</param>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="sessionContext"></param>
        /// <param name="childObject"></param>
        public void PushServerEvent(ISessionContext sessionContext, string businessObject, string httpMethod, HttpStatusCode statusCode, string childObject = null, bool isAction = false)
        {
            // Response holds the numeric status code, so HttpStatusCode.NotFound becomes "404".
            var logProperties = new Dictionary<string, string>
            {
               { "BusinessObject" , businessObject} ,
               { "Operation", httpMethod },
               { "Response", ((int)statusCode).ToString() }
            };

            if(childObject != null)
            {
                logProperties.Add("ChildBusinessObject", childObject);
            }
            if (isAction)
            {
                logProperties.Add("Action", "1");
            }

            // A collection initializer throws ArgumentException on duplicate keys, so a
            // businessObject equal to the status code string, such as "404", makes this line
            // throw.
            var logMetrics = new Dictionary<string, double>
            {
                { businessObject, 1 },
                { ((int)statusCode).ToString(), 1 }
            };

            // A missing setting leaves telemetry off; a present value that is not a boolean string
            // makes Convert.ToBoolean throw FormatException.
            if(ConfigurationManager.AppSettings["EnableRestAPITelemetry"] != null && Convert.ToBoolean(ConfigurationManager.AppSettings["EnableRestAPITelemetry"]))
            {
                TelemetryInstance.TrackServerCounter("RestAPI", string.Empty, sessionContext.ApplicationID(), logProperties, logMetrics);
            }
        }

        public void PushServerEvent(ISessionContext sessionContext, string controllerName, string eventName, IDictionary<string, string> logProperties, HttpStatusCode statusCode)
        {
            if (IsAppInsightsLoggingEnabled())
            {
                var logMetrics = new Dictionary<string, double>
                {
                    { eventName, 1 },
                    { ((int)statusCode).ToString(), 1 }
                };

                TelemetryInstance.TrackServerCounter(controllerName, string.Empty, sessionContext.ApplicationID(), logProperties, logMetrics);
            }
        }

        public void PushServerEvent(ISessionContext sessionContext, string controllerName, string eventName, IDictionary<string, string> logProperties, string validationMessage)
        {
            if (IsAppInsightsLoggingEnabled())
            {
                // Here the validation message itself becomes a counter name; the same
                // duplicate-key rule applies if it equals eventName.
                var logMetrics = new Dictionary<string, double>
                {
                    { eventName, 1 },
                    { validationMessage, 1 }
                };

                TelemetryInstance.TrackServerCounter(controllerName, string.Empty, sessionContext.ApplicationID(), logProperties, logMetrics);
            }
        }

        public void PushTrackRequest(string serviceName, string tenantId, string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success = true)
        {
            if (IsAppInsightsLoggingEnabled())
            {
                TelemetryInstance.TrackRequest(serviceName, tenantId, name, startTime, duration, responseCode, success);
            }
        }

        /// <summary>
        /// True only when a telemetry config exists, EnableApplicationInsights is set and
        /// ApplicationInsightID is non-empty; the config is fetched again on every call.
        /// </summary>
        private bool IsAppInsightsLoggingEnabled()
        {
            var teleConfig = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetTelemetryConfig();
            if (teleConfig != null && teleConfig.EnableApplicationInsights && !string.IsNullOrEmpty(teleConfig.ApplicationInsightID))
            {
                return true;
            }
            return false;
        }
    }
}
