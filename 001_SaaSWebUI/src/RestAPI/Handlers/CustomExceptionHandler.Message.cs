/*
 * Builds the HTTP error response of a custom exception from an internal code. The code picks the
 * status; unless that is 204, the body is JSON with the code, its en-GB resource message, the
 * input error and an empty result.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Web.Http.Results;
using SaaS.WebUI.RestAPI.Helpers;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class CustomExceptionHandler
    {
        public CustomExceptionHandler(string internalCode, string exMessage)
            : base(exMessage)
        {
            var statusCode = ErrorResponseResourceHelper.GetResponseCode(internalCode);
            var responseMessage = new HttpResponseMessage();
            // 204 No Content carries no body.
            if (statusCode != HttpStatusCode.NoContent)
            {
                responseMessage.Content = new JsonContent(new
                {
                    internalCode = internalCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(internalCode, new CultureInfo("en-GB")),
                    inputError = exMessage ?? String.Empty,
                    result = String.Empty
                });
            }

            responseMessage.StatusCode = statusCode;
            response = new ResponseMessageResult(responseMessage);
        }

        /// <summary>
        /// message and exMessage are joined with no separator, so "Bad id: " and "7" give "Bad id:
        /// 7".
        /// </summary>
        public CustomExceptionHandler(string internalCode, string message, string exMessage)
            : this(internalCode, string.Concat(message, exMessage))
        {
        }
    }
}
