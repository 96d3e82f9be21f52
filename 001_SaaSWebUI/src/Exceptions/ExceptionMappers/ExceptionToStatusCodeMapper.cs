/*
 * Turns an exception into an HTTP status code by handing it to a mapper registered for its exact
 * runtime type, so a derived exception type finds no entry. Callers ask ContainMap before
 * GetWebStatusCode, because GetWebStatusCode throws when no entry exists. The SOAP entry calls
 * back into this mapper for the inner exception, so wrapped errors map like unwrapped ones.
 */
using System;
using System.Collections.Generic;
using DataLayer.Security;
using Saas.Shared;

namespace SaaS.WebUI.Exceptions.ExceptionMappers
{
    public class ExceptionToStatusCodeMapper : IExceptionToStatusCodeMapper
    {
        private readonly Dictionary<Type, IExceptionToStatusCodeMapper> _mappers;

        public ExceptionToStatusCodeMapper()
        {
            _mappers = new Dictionary<Type, IExceptionToStatusCodeMapper>
            {
                {typeof (ValidateSessionException), new ValidateSessionExceptionToStatusCodeMapper()},
                {typeof (DataLayer.DataObjectFieldValidationException), new DataObjectFieldValidationExceptionToStatusCodeMapper()},
                {typeof (System.Web.Services.Protocols.SoapException), new SoapExceptionToStatusCodeMapper(this)},
            };
        }

        public bool ContainMap(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }

            var type = exception.GetType();
            if (!_mappers.ContainsKey(type))
            {
                return false;
            }
            // A matching type is not enough: the specific mapper can still decline, as the session
            // mapper does for a reason missing from its table.
            return _mappers[type].ContainMap(exception);
        }

        public int GetWebStatusCode(Exception exception)
        {
            Argument.IsNotNull("exception", exception);
            
            var type = exception.GetType();
            if (!_mappers.ContainsKey(type))
            {
                throw new ArgumentException("Http status code mapping was not found for exception type '" + type.FullName + "'", "exception");
            }
            return _mappers[type].GetWebStatusCode(exception);
        }
    }
}
