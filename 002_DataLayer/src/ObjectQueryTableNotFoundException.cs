/*
 * Sealed, serializable exception for a table that an object query cannot find. Its four
 * constructors forward to ExceptionBase, covering empty, message, message with inner exception,
 * and deserialization.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class ObjectQueryTableNotFoundException : ExceptionBase
    {
        public ObjectQueryTableNotFoundException()
        {
        }

        public ObjectQueryTableNotFoundException(ExceptionMessage message)
            : base(message)
        {
        }

        public ObjectQueryTableNotFoundException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ObjectQueryTableNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
