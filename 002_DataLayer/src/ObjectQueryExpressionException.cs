/*
 * Sealed, serializable exception raised for object query expression problems. It adds nothing to
 * ExceptionBase, only forwarding its four constructors, including the one that rebuilds it from
 * serialization data.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class ObjectQueryExpressionException : ExceptionBase
    {
        public ObjectQueryExpressionException()
        {
        }

        public ObjectQueryExpressionException(ExceptionMessage message)
            : base(message)
        {
        }

        public ObjectQueryExpressionException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ObjectQueryExpressionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
