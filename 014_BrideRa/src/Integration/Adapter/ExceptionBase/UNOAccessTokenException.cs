/*
 * Exception for access token failures, built from a message and, optionally, the exception that
 * caused it.
 */
using System;

namespace BrideRa.Integration.Adapter.ExceptionBase
{
    public class UNOAccessTokenException : Exception
    {
        public UNOAccessTokenException(string message) : base(message)
        {
        }

        public UNOAccessTokenException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
