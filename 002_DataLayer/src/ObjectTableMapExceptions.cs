/*
 * Three sealed, serializable exception types for the object table map and object query related
 * fields. Each adds no members of its own and forwards the same four constructors to
 * ExceptionBase: empty, message, message with inner exception, and serialization data. Separate
 * types let a caller catch each case on its own while still handling all of them as ExceptionBase.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;
    using SaaS.Exceptions;
    using SaaS.Shared;

    /// <summary>
    /// Carries no extra state; the message passed in holds all detail about the composite contract
    /// related field.
    /// </summary>
    [Serializable]
    public sealed class ObjectTableMapCompositeContractRelatedFieldException : ExceptionBase
    {
        public ObjectTableMapCompositeContractRelatedFieldException()
        {
        }

        public ObjectTableMapCompositeContractRelatedFieldException(ExceptionMessage message) : base(message)
        {
        }

        public ObjectTableMapCompositeContractRelatedFieldException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public ObjectTableMapCompositeContractRelatedFieldException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Kept as a type distinct from the non-ambiguous one so a catch block can tell the two apart.
    /// </summary>
    [Serializable]
    public sealed class ObjectTableMapAmbiguousCompositeContractRelatedFieldException : ExceptionBase
    {
        public ObjectTableMapAmbiguousCompositeContractRelatedFieldException()
        {
        }

        public ObjectTableMapAmbiguousCompositeContractRelatedFieldException(ExceptionMessage message) : base(message)
        {
        }

        public ObjectTableMapAmbiguousCompositeContractRelatedFieldException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        public ObjectTableMapAmbiguousCompositeContractRelatedFieldException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// Same constructor set as the other two, which keeps serialization round-trips consistent
    /// across all three types.
    /// </summary>
    [Serializable]
    public sealed class ObjectQueryRelatedFieldException : ExceptionBase
    {
        public ObjectQueryRelatedFieldException()
        {
        }

        public ObjectQueryRelatedFieldException(ExceptionMessage message) : base(message)
        {
        }

        public ObjectQueryRelatedFieldException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Required for deserialization; it only passes the stored data to ExceptionBase.
        /// </summary>
        public ObjectQueryRelatedFieldException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
