/*
 * Maps a SoapException to the status code of its InnerException by delegating to another mapper,
 * normally the type-keyed ExceptionToStatusCodeMapper that creates this instance.
 */
using System;
using Saas.Shared;

namespace SaaS.WebUI.Exceptions.ExceptionMappers
{
    public class SoapExceptionToStatusCodeMapper : IExceptionToStatusCodeMapper
    {
        private readonly IExceptionToStatusCodeMapper _baseMapper;

        public SoapExceptionToStatusCodeMapper(IExceptionToStatusCodeMapper baseExceptionToStatusCodeMapper)
        {
            Argument.IsNotNull("baseExceptionToStatusCodeMapper", baseExceptionToStatusCodeMapper);
            _baseMapper = baseExceptionToStatusCodeMapper;
        }

        public bool ContainMap(Exception exception)
        {
            var soapException = exception as System.Web.Services.Protocols.SoapException;
            // A mapping is reported only when the inner exception is itself mappable; with no
            // inner exception the composite receives null and answers false.
            return soapException != null && _baseMapper.ContainMap(soapException.InnerException);
        }

        public int GetWebStatusCode(Exception exception)
        {
            Argument.IsNotNull("exception", exception);
            
            var soapException = exception as System.Web.Services.Protocols.SoapException;
            if (soapException == null)
            {
                throw new ArgumentException("Expected SoapException, got '" + exception.GetType().FullName + "'", "exception");
            }

            // Unlike ContainMap, the inner exception is passed on unchecked, so the base mapper's
            // own argument checks decide what happens when it is null or unmapped.
            return _baseMapper.GetWebStatusCode(soapException.InnerException);
        }
    }
}
