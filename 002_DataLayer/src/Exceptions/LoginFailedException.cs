/*
 * Exception for failed logins whose constructors pass a plain string or an ExceptionMessage,
 * optionally with an inner exception, straight to ExceptionBase.
 */
using System;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Exceptions
{
    public class LoginFailedException : ExceptionBase
    {
        public LoginFailedException(string message) : base(message)
        {
        }

        public LoginFailedException(ExceptionMessage message) : base(message)
        {
        }

        public LoginFailedException(ExceptionMessage message, Exception inner) : base(message, inner)
        {
        }
    }
}
