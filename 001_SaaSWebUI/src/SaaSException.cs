/*
 * Exception for the web UI built from message text and marked ready for display; the flag is set
 * after the base constructor runs and, after deserialization, comes back through the base
 * serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;

namespace SaaS.WebUI
{
    [Serializable]
    public class SaaSException : ExceptionBase
    {
        public SaaSException(string message)
            : base(message)
        {
            IsUIReady = true;
        }

        public SaaSException(string message, Exception innerException)
            : base(message, innerException)
        {
            IsUIReady = true;
        }

        protected SaaSException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
