/*
 * Builds ready-made HTTP error responses for the REST API and exposes each one through the
 * response field as an IHttpActionResult, which callers execute or wrap in HttpResponseException.
 * Constructors that take an internal code map it to a status code and a message through
 * ErrorResponseResourceHelper, always with the en-GB culture. The overloads with a session context
 * also pass that context to the message lookup. Constructors that take an HttpStatusCode use the
 * status name as the resource key. Every body is a JSON object with internalCode, message,
 * inputError and result fields.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using SaaS.WebUI.RestAPI.Helpers;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class CustomExceptionHandler:Exception
    {
        /// <summary>
        /// Set by every constructor; the class derives from Exception but carries its payload here
        /// rather than in Message.
        /// </summary>
        public IHttpActionResult response;


        /// <summary>
        /// Handler for Http exceptions
        /// </summary>
        /// <param name="internalCode">Internal code defined in ErrorResponseResources.resx</param>
        public CustomExceptionHandler(string internalCode)
        {
            var statusCode = ErrorResponseResourceHelper.GetResponseCode(internalCode);
            var responseMessage = new HttpResponseMessage();
            // A code that maps to 204 gets no body, since that status carries no content.
            if(statusCode != HttpStatusCode.NoContent)
            {
                responseMessage.Content = new JsonContent(new
                {
                    internalCode = internalCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(internalCode, new CultureInfo("en-GB")),
                    inputError = String.Empty,
                    result = String.Empty
                });
            }
            
            responseMessage.StatusCode = statusCode;
            response = new ResponseMessageResult(responseMessage);
        }
        /// <summary>
        /// Overloaded Handler for Http exceptions. This constructor supports the multi tenant language
        /// </summary>
        /// <param name="internalCode">Internal code defined in ErrorResponseResources.resx</param>
        /// <param name="context">session context</param>
        public CustomExceptionHandler(string internalCode, DataLayer.ISessionContext context)
        {
            var statusCode = ErrorResponseResourceHelper.GetResponseCode(internalCode);
            var responseMessage = new HttpResponseMessage();
            if (statusCode != HttpStatusCode.NoContent)
            {
                responseMessage.Content = new JsonContent(new
                {
                    internalCode = internalCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(internalCode, new CultureInfo("en-GB"), context),
                    inputError = String.Empty,
                    result = String.Empty
                });
            }

            responseMessage.StatusCode = statusCode;
            response = new ResponseMessageResult(responseMessage);
        }
        /// <summary>
        /// Overloaded Handler for Http exceptions
        /// </summary>
        /// <param name="internalCode">Internal code defined in ErrorResponseResources.resx</param>
        /// <param name="exMessage">Exception message</param>
        public CustomExceptionHandler(string internalCode, string[] exMessage)
        {
            var statusCode = ErrorResponseResourceHelper.GetResponseCode(internalCode);
            var responseMessage = new HttpResponseMessage();
            if (statusCode != HttpStatusCode.NoContent)
            {
                // inputError carries the caller's detail strings, serialized as a JSON array.
                responseMessage.Content = new JsonContent(new
                {
                    internalCode = internalCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(internalCode, new CultureInfo("en-GB")),
                    inputError = exMessage,
                    result = String.Empty
                });
            }

            responseMessage.StatusCode = statusCode;
            response = new ResponseMessageResult(responseMessage);
        }

        /// <summary>
        /// Overloaded Handler for Http exceptions. This constructor supports the multi tenant language
        /// </summary>
        /// <param name="internalCode">Internal code defined in ErrorResponseResources.resx</param>
        /// <param name="exMessage">Exception message</param>
        /// <param name="context">session context</param>
        public CustomExceptionHandler(string internalCode, string[] exMessage, DataLayer.ISessionContext context)
        {
            // Unlike the other code-based overloads, this one attaches the body even when the code
            // maps to 204.
            var responseMessage = new HttpResponseMessage
            {
                Content = new JsonContent(new
                {
                    internalCode = internalCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(internalCode, new CultureInfo("en-GB"), context),
                    inputError = exMessage,
                    result = String.Empty
                }), StatusCode = ErrorResponseResourceHelper.GetResponseCode(internalCode)
            };
            response = new ResponseMessageResult(responseMessage);
        }
        /// <summary>
        /// Overloaded Handler for Http exceptions
        /// </summary>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="responseDTO">error response object</param>
        public CustomExceptionHandler(HttpStatusCode statusCode, Object responseDTO)
        {
            // internalCode here is the HttpStatusCode value, which Newtonsoft writes as a number
            // by default, and the message key is the enum name. For example, BadRequest gives the
            // key "BadRequest" and an internalCode of 400.
            var responseMessage = new HttpResponseMessage
            {
                Content = (statusCode == HttpStatusCode.NoContent)
                ? null : new JsonContent(new
                {
                    internalCode = statusCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(statusCode.ToString(), new CultureInfo("en-GB")),
                    inputError = responseDTO,
                    result = String.Empty
                }),
                StatusCode = statusCode
            };
            response = new ResponseMessageResult(responseMessage);
        }
        /// <summary>
        /// Overloaded Handler for Http exceptions
        /// </summary>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="responseDTO">error response object</param>
        /// <param name="reasonPhrase">Error Reason Pharase</param>
        public CustomExceptionHandler(HttpStatusCode statusCode, Object responseDTO, string reasonPhrase)
        {
            // Same as the previous overload, but also sets the reason phrase of the status line.
            var responseMessage = new HttpResponseMessage
            {
                Content = (statusCode == HttpStatusCode.NoContent)
                ? null : new JsonContent(new
                {
                    internalCode = statusCode,
                    message = ErrorResponseResourceHelper.GetResourceValue(statusCode.ToString(), new CultureInfo("en-GB")),
                    inputError = responseDTO,
                    result = String.Empty
                }),
                StatusCode = statusCode,
                ReasonPhrase = reasonPhrase
            };
            response = new ResponseMessageResult(responseMessage);
        }
    }
}
