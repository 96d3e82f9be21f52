/*
 * Thrown by AccessTokenClient when an expired token has no refresh token or the refresh fails.
 */
using System;

namespace Uno.Authentication.Middleware.Exceptions
{
    public class AccessTokenRefreshException : Exception
    {
        public AccessTokenRefreshException(string message) : base(message)
        {
        }

        public AccessTokenRefreshException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
