/*
 * Maps the API's ISM_ response codes to a fixed English message and to an HTTP status code. Both
 * static tables are keyed by the same codes, whose first digit follows the HTTP status classes 2xx
 * to 5xx. GetResourceValue reads the message table and GetResponseCode reads the status table,
 * each by an exact, case-sensitive key match. An unknown, null or blank code gives null or
 * HttpStatusCode.Unused respectively. The overload that takes an ISessionContext returns the same
 * message as the two-argument one.
 */
using DataLayer;
using ServiceManager.Logging;
using ServiceManager.Localization.Infrastructure;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Globalization;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class ErrorResponseResourceHelper
    {
        /// <summary>
        /// Messages per code. A code added here also needs an entry in ErrorResponseStatusCode;
        /// otherwise GetResponseCode returns Unused for it.
        /// </summary>
        private static Dictionary<string, string> ErrorResponse = new Dictionary<string, string> {
                                                                      { "ISM_2000", "Ok" },
                                                                      { "ISM_2001", "Created" },
                                                                      { "ISM_2002", "Accepted" },
                                                                      { "ISM_2003", "No Content" },
                                                                      { "ISM_2004", "No Content" },
                                                                      { "ISM_3000", "Moved Permanently" },
                                                                      { "ISM_3001", "Not modified" },
                                                                      { "ISM_3002", "Temporary Redirect" },
                                                                      { "ISM_3003", "Permanent Redirect" },
                                                                      { "ISM_4000", "Invalid Request Payload" },
                                                                      { "ISM_4001", "Invalid Session key or Authentication token or Host" },
                                                                      { "ISM_4002", "Entity is not accessible" },
                                                                      { "ISM_4003", "Resource is Forbidden" },
                                                                      { "ISM_4004", "Requested resource does not exist" },
                                                                      { "ISM_4005", "Method not allowed" },
                                                                      { "ISM_4006", "Response format is not acceptable" },
                                                                      { "ISM_4007", "Proxy authentication is required" },
                                                                      { "ISM_4008", "Request timed out" },
                                                                      { "ISM_4009", "Content length is required" },
                                                                      { "ISM_4010", "Payload too large" },
                                                                      { "ISM_4011", "Request URI is too long" },
                                                                      { "ISM_4012", "Unsupported Media type" },
                                                                      { "ISM_4013", "Unprocessable entity" },
                                                                      { "ISM_5000", "Internal server error" },
                                                                      { "ISM_5001", "Not Implemented" },
                                                                      { "ISM_5002", "Bad Gateway" },
                                                                      { "ISM_5003", "Service unavailable" }                                                                      
                                                                  };

        /// <summary>
        /// Several codes share a status: ISM_2003 and ISM_2004 both give 204 No Content, and
        /// ISM_4001 and ISM_4002 both give 401 Unauthorized. Beyond the first digit, the code
        /// numbers do not match HTTP numbers; for example ISM_4010 gives 413. ISM_3003 and ISM_4013
        /// are written as casts to 308 and 422.
        /// </summary>
        private static Dictionary<string, HttpStatusCode> ErrorResponseStatusCode = new Dictionary<string, HttpStatusCode> {
                                                                      { "ISM_2000", HttpStatusCode.OK },
                                                                      { "ISM_2001", HttpStatusCode.Created },
                                                                      { "ISM_2002", HttpStatusCode.Accepted },
                                                                      { "ISM_2003", HttpStatusCode.NoContent },
                                                                      { "ISM_2004", HttpStatusCode.NoContent },
                                                                      { "ISM_3000", HttpStatusCode.MovedPermanently },
                                                                      { "ISM_3001", HttpStatusCode.NotModified },
                                                                      { "ISM_3002", HttpStatusCode.TemporaryRedirect },
                                                                      { "ISM_3003", (HttpStatusCode)308 },
                                                                      { "ISM_4000", HttpStatusCode.BadRequest },
                                                                      { "ISM_4001", HttpStatusCode.Unauthorized },
                                                                      { "ISM_4002", HttpStatusCode.Unauthorized },
                                                                      { "ISM_4003", HttpStatusCode.Forbidden },
                                                                      { "ISM_4004", HttpStatusCode.NotFound },
                                                                      { "ISM_4005", HttpStatusCode.MethodNotAllowed },
                                                                      { "ISM_4006", HttpStatusCode.NotAcceptable },
                                                                      { "ISM_4007", HttpStatusCode.ProxyAuthenticationRequired },
                                                                      { "ISM_4008", HttpStatusCode.RequestTimeout },
                                                                      { "ISM_4009", HttpStatusCode.LengthRequired },
                                                                      { "ISM_4010", HttpStatusCode.RequestEntityTooLarge },
                                                                      { "ISM_4011", HttpStatusCode.RequestUriTooLong },
                                                                      { "ISM_4012", HttpStatusCode.UnsupportedMediaType },
                                                                      { "ISM_4013", (HttpStatusCode)422 },
                                                                      { "ISM_5000", HttpStatusCode.InternalServerError },
                                                                      { "ISM_5001", HttpStatusCode.NotImplemented },
                                                                      { "ISM_5002", HttpStatusCode.BadGateway },
                                                                      { "ISM_5003", HttpStatusCode.ServiceUnavailable }
                                                                      
                                                                  };

        public static string GetResourceValue(string name, CultureInfo cultureInfo)
        {
            // A null or blank name returns null without searching the table.
            if (!string.IsNullOrWhiteSpace(name))
            {               
                // When nothing matches, FirstOrDefault over KeyValuePair yields the default pair
                // with a null Key, which the blank check below turns into null. For example,
                // ISM_4004 returns "Requested resource does not exist", while ism_4004 returns
                // null because Equals is case-sensitive.
                KeyValuePair<string, string> response = ErrorResponse.Where(s => s.Key.Equals(name)).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(response.Key))
                {
                    return response.Value;
                }
            }
            return null;
        }

        public static string GetResourceValue(string name, CultureInfo cultureInfo, ISessionContext context)
        {
            // A null or blank name returns null without searching the table.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Same lookup and same null-on-miss behaviour as the two-argument overload.
                KeyValuePair<string, string> response = ErrorResponse.Where(s => s.Key.Equals(name)).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(response.Key))
                {
                    return response.Value;
                }
            }
            return null;
        }

        public static HttpStatusCode GetResponseCode(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Same lookup pattern against the status table: ISM_4013 gives 422 and ISM_3001
                // gives 304 Not Modified.
                KeyValuePair<string, HttpStatusCode> response = ErrorResponseStatusCode.Where(s => s.Key.Equals(name)).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(response.Key))
                {
                    return response.Value;
                }
            }
            // HttpStatusCode.Unused, numeric value 306, is returned for an unknown or blank code
            // and signals that no mapping exists.
            return HttpStatusCode.Unused;
        }

    }
}
