using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;


namespace DataLayer.Exceptions
{
    /// <summary>
    /// Insufficient Privilege exception
    /// </summary>
    /// <remarks>Instead of returning 0 records, RecMan Server will throw this exception
    /// when the the current role doesn't have the authority to read the table.</remarks>
    [Serializable]
    public sealed class InsufficientRightsException : ExceptionBase
    {
        public InsufficientRightsException()
        {
            IsUIReady = true;
        }

        public InsufficientRightsException(ExceptionMessage message)
            : base(message)
        {
            IsUIReady = true;
        }

        public InsufficientRightsException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
            IsUIReady = true;
        }

        private InsufficientRightsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            IsUIReady = true;
        }
    }
}
