/*
 * Maps a ValidateSessionException to an HTTP status code chosen by its ExceptionReason, an
 * AuthenticationStatus value. The lookup table covers seven reasons; for any other reason
 * ContainMap returns false and GetWebStatusCode throws. The table is built once per instance and
 * only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DataLayer.Security;
using Saas.Shared;

namespace SaaS.WebUI.Exceptions.ExceptionMappers
{
    public class ValidateSessionExceptionToStatusCodeMapper : IExceptionToStatusCodeMapper
    {
        /// <summary>
        /// Failed or malformed authentication gives 400, expired sessions and locked or unlicensed
        /// users give 403, and an unknown error gives 503; for example a SessionExpired reason
        /// returns 403.
        /// </summary>
        private readonly Dictionary<AuthenticationStatus, int> _authenticationStatusToStatusCodeMap = new Dictionary
            <AuthenticationStatus, int>
        {
            { AuthenticationStatus.AuthenticationFailed, (int)HttpStatusCode.BadRequest },
            { AuthenticationStatus.BadRequest, (int)HttpStatusCode.BadRequest },
            { AuthenticationStatus.SessionExpired, (int)HttpStatusCode.Forbidden },
            { AuthenticationStatus.LockedOut, (int)HttpStatusCode.Forbidden },
            { AuthenticationStatus.UnknownError, (int)HttpStatusCode.ServiceUnavailable },
            { AuthenticationStatus.UnLicensedUser, (int)HttpStatusCode.Forbidden },
            { AuthenticationStatus.LockedUser, (int)HttpStatusCode.Forbidden },
        };

        public bool ContainMap(Exception exception)
        {
            // Any other exception type, and null, is reported as not handled here.
            var exceptionWithStatus = exception as ValidateSessionException;
            if (exceptionWithStatus == null)
            {
                return false;
            }

            return _authenticationStatusToStatusCodeMap.ContainsKey(exceptionWithStatus.ExceptionReason);
        }

        public int GetWebStatusCode(Exception exception)
        {
            Argument.IsNotNull("exception", exception);

            var validateSessionException = exception as ValidateSessionException;
            if (!(exception is ValidateSessionException))
            {
                throw new ArgumentException("Exception shouldd be instance of " + typeof(ValidateSessionException).Name, "exception");
            }

            var status = validateSessionException.ExceptionReason;
            // A reason missing from the table is reported as an ArgumentException instead of
            // falling back to a default code.
            if (!_authenticationStatusToStatusCodeMap.ContainsKey(status))
            {
                throw new ArgumentException("There are no map for this exception reason", "validateSessionException.ExceptionReason");
            }
            return _authenticationStatusToStatusCodeMap[status];
        }
    }
}
