/*
 * Exception based on ExceptionBase, built from a plain string or an ExceptionMessage, the latter
 * optionally wrapping an inner exception.
 */
using System;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Exceptions
{
    public class SoapException : ExceptionBase
    {
        public SoapException(string message) : base(message)
        {
        }

        public SoapException(ExceptionMessage message) : base(message)
        {
        }

        public SoapException(ExceptionMessage message, Exception inner) : base(message, inner)
        {
        }
    }
}
