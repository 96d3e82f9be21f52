/*
 * Sealed, serializable exception for a field that an object query cannot find. Its four
 * constructors forward to ExceptionBase: empty, message, message with inner exception, and the
 * deserialization constructor.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class ObjectQueryFieldNotFoundException : ExceptionBase
    {
        public ObjectQueryFieldNotFoundException()
        {
        }

        public ObjectQueryFieldNotFoundException(ExceptionMessage message)
            : base(message)
        {
        }

        public ObjectQueryFieldNotFoundException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ObjectQueryFieldNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
