/*
 * Sealed, serializable exception for denied object query access. It is built on ExceptionBase with
 * four constructors: empty, message, message with inner exception, and the serialization
 * constructor used when an instance is deserialized.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class ObjectQueryAccessDeniedException : ExceptionBase
    {
        public ObjectQueryAccessDeniedException()
        {
        }

        public ObjectQueryAccessDeniedException(ExceptionMessage message) : base(message)
        {
        }

        public ObjectQueryAccessDeniedException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public ObjectQueryAccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            
        }
    }
}
