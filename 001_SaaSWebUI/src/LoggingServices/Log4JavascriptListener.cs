/*
 * Receives log messages posted by the browser-side log4javascript library and writes them to the
 * server log. Log reads the form-encoded request body, and GetFormData splits it into fields.
 * GetLogData parses the data field as XML or JSON according to the layout field, and
 * CreateLogEntry turns the values into a ClientLogEntry. WriteMessageToLog then sends the entry to
 * LogAccess at the matching level. Nothing is logged unless the SaaSClientDefaultLogger app
 * setting is "true", and any exception on this path is written to Trace instead of reaching the
 * caller.
 */
using ExtJs;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel.Activation;
using System.Web;
using System.Web.Http;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using JsonReadWrite;
using SaaS.Shared.Collections.Extensions;
using SaaS.Shared.Extensions;


namespace SaaS.WebUI.LoggingServices
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Log4JavascriptListener : ILog4AllListener
    {
        public void Log(System.IO.Stream requestStream)
        {
            try
            {
                if (IsSaaSClientDefaultLoggerEnabled())
                {
                    WriteMessageToLog(GetLogMessage(HttpContext.Current.Request, requestStream));
                }
            }
            catch (Exception e)
            {
                // A blank line separates the exception text from earlier trace output.
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(e);
            }
        }

        private bool IsSaaSClientDefaultLoggerEnabled()
        {
            // The comparison is exact and case-sensitive, so "True" or a missing setting turns
            // client logging off.
            string saaSClientDefaultLoggerValue = ConfigurationManager.AppSettings["SaaSClientDefaultLogger"];
            return (saaSClientDefaultLoggerValue == "true");
        }

        private static void WriteMessageToLog(ClientLogEntry clientLogEntry)
        {
            // The logging context comes from the session context stored in HttpContext.Items.
            // Every entry shares the client-side error code, the SaaSClientServer subsystem and
            // the caller's host address.
            var loggingContext = ServiceManager.Logging.LoggingContext.FromSessionContext((ISessionContext)HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext]);
            var access = new LogAccess();

            switch (clientLogEntry.LogLevel)
            {
                case "DEBUG":
                    access.LogDebug(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
                case "INFO":
                    access.LogInfo(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
                case "WARN":
                    access.LogWarn(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
                case "ERROR":
                    access.LogError(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
                case "FATAL":
                    access.LogFatal(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
                // These levels are dropped. ALL is also what GetLogLevel returns when no level was
                // sent, so an entry without a level is never written.
                case "ALL":
                case "TRACE":
                case "NONE":
                    break;
                default:
                    // An unrecognized level is still logged, as a warning whose message names the
                    // level. For example, level "VERBOSE" gives a warning starting "LogLevel of
                    // the current message is equal to 'VERBOSE'".
                    var message = ("LogLevel of the current message is equal to '{0}' and is unknown. Initial message was: ").F(clientLogEntry.LogLevel);
                    clientLogEntry.RawClientMessage = message + " " + clientLogEntry.RawClientMessage;

                    access.LogWarn(ErrorCode.ClientSideLoggingErrorCode.ToString(), SubSystemID.SaaSClientServer, loggingContext, clientLogEntry.ToString(), HttpContext.Current.Request.UserHostAddress);
                    break;
            }
        }

        private ClientLogEntry GetLogMessage(HttpRequest request, System.IO.Stream requestStream)
        {
            string requestBody;
            // The reader uses the request's declared content encoding and does not detect encoding
            // from byte-order marks. Disposing the reader also closes requestStream.
            using (var requestBodyStreamReader = new System.IO.StreamReader(requestStream, request.ContentEncoding, false))
            {
                requestBody = requestBodyStreamReader.ReadToEnd();
            }

            var formData = GetFormData(requestBody);

            var logData = GetLogData(formData);

            return CreateLogEntry(request, logData);
        }

        private string GetLogLevel(Dictionary<string, string> logData)
        {
            string logLevel;
            if (!logData.TryGetValue("level", out logLevel)) logLevel = "ALL";
            return logLevel;
        }

        private ClientLogEntry CreateLogEntry(HttpRequest request, Dictionary<string, string> logData)
        {
            string logger;
            if (!logData.TryGetValue("logger", out logger)) logger = "[anonymous]";

            // The timestamp counts milliseconds from the Unix epoch, taken as local time, so
            // "1500" gives 1.5 seconds past that start. With no timestamp, the server's current
            // time is used.
            var unixTimeStampStartAsDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);
            string timeStampAsString;
            var sent = logData.TryGetValue("timestamp", out timeStampAsString)
                ? unixTimeStampStartAsDateTime.AddMilliseconds(long.Parse(timeStampAsString))
                : DateTime.Now;

            string message;
            logData.TryGetValue("message", out message);

            // Surrounding double quotes are trimmed from the logger, message and level. For
            // example, "\"ERROR\"" becomes ERROR, which matches the level switch.
            var clientLogEntry = new ClientLogEntry
            {
                From = logger.Trim('\"'),
                Sent = sent,
                RawClientMessage = message.Trim('\"'),
                UserAgent = request.UserAgent,
                LogLevel = GetLogLevel(logData).Trim('\"')
            };

            return clientLogEntry;
        }

        private static Dictionary<string, string> GetLogData(IDictionary<string, string> formData)
        {
            // A missing layout or data field, or an unknown layout, yields an empty dictionary.
            // That leads to logger "[anonymous]" and level ALL, so nothing is logged.
            var logData = new Dictionary<string, string>();

            string layout;
            if (!formData.TryGetValue("layout", out layout)) return logData;

            string data;
            if (!formData.TryGetValue("data", out data)) return logData;

            switch (layout)
            {
                case "XmlLayout":
                    // Binding the log4javascript prefix lets prefixed names parse as a fragment.
                    // The namespace value does not matter, because only local names are kept
                    // below.
                    var xmlNamespaceManager = new XmlNamespaceManager(new NameTable());
                    xmlNamespaceManager.AddNamespace("log4javascript", "urn:ignore");
                    var xmlParserContext = new XmlParserContext(null, xmlNamespaceManager, null, XmlSpace.None);

                    using (var xmlTextReader = new XmlTextReader(data, XmlNodeType.Element, xmlParserContext))
                    {
                        // DTD processing is prohibited and no resolver is set, so the posted XML
                        // is parsed without DTDs or external resources.
                        xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                        xmlTextReader.XmlResolver = null;

                        var xElement = XElement.Load(xmlTextReader);

                        // Child elements are copied first and attributes after, so an attribute
                        // overwrites an element with the same local name.
                        xElement.Elements().ForEach(element => logData[element.Name.LocalName] = element.Value);
                        xElement.Attributes().ForEach(attribute => logData[attribute.Name.LocalName] = attribute.Value);
                    }
                    break;
                case "JsonLayout":
                    // JSON data is expected to be an array. Only the first object's properties are
                    // used, and an array with no objects throws from First.
                    var jobject = ((Newtonsoft.Json.Linq.JArray)JArrayCustomWrapper.Parse(data))
                        .Cast<Newtonsoft.Json.Linq.JObject>()
                        .First();

                    jobject.Properties()
                        .ForEach(property => logData[property.Name] = property.Value.ToString());
                    break;
            }

            return logData;
        }

        private static Dictionary<string, string> GetFormData(string requestBody)
        {
            // The body is split on & and = before URL-decoding, so the values are expected to
            // arrive URL-encoded. A repeated key or a pair without = throws here, and Log catches
            // the exception.
            return requestBody.Split('&').Select(keyValuePair => keyValuePair.Split('='))
                               .ToDictionary(keyValuePair => HttpUtility.UrlDecode(keyValuePair[0]),
                                             keyValuePair => HttpUtility.UrlDecode(keyValuePair[1]));
        }
    }
}
