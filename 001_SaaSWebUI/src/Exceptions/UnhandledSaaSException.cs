/*
 * An exception that carries a message and an inner exception. The public constructor marks it as
 * UI-ready; the serialization constructor doesn't set that flag itself.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;

namespace SaaS.WebUI.Exceptions
{
    [Serializable]
    public class UnhandledSaaSException : ExceptionBase
    {
        public UnhandledSaaSException(string message, Exception innerException)
            : base(message, innerException)
        {
            IsUIReady = true;
        }

        protected UnhandledSaaSException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
