/*
 * Maps a DataLayer.DataObjectFieldValidationException to HTTP 400 Bad Request, as one entry in the
 * type-keyed table that ExceptionToStatusCodeMapper dispatches through.
 */
using System;
using System.Net;
using Saas.Shared;

namespace SaaS.WebUI.Exceptions.ExceptionMappers
{
    public class DataObjectFieldValidationExceptionToStatusCodeMapper : IExceptionToStatusCodeMapper
    {
        public bool ContainMap(Exception exception)
        {
            return exception is DataLayer.DataObjectFieldValidationException;
        }

        public int GetWebStatusCode(Exception exception)
        {
            Argument.IsNotNull("exception", exception);

            // Callers are expected to ask ContainMap first; an exception that is not this type is
            // rejected with an ArgumentException instead of being given a code.
            if (!(exception is DataLayer.DataObjectFieldValidationException))
            {
                throw new ArgumentException("Exception should be instance of " + typeof(DataLayer.DataObjectFieldValidationException).Name, "exception");
            }
            return (int)HttpStatusCode.BadRequest;
        }
    }
}
