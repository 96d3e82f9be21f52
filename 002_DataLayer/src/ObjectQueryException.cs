/*
 * Sealed, serializable exception type for object query failures. Its four constructors pass
 * everything to ExceptionBase: empty, message, message plus inner exception, and deserialization
 * data.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class ObjectQueryException : ExceptionBase
    {
        public ObjectQueryException()
        {
        }

        public ObjectQueryException(ExceptionMessage message) : base(message)
        {
        }

        public ObjectQueryException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public ObjectQueryException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            
        }
    }
}
