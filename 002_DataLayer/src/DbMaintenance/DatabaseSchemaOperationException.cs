/*
 * A sealed, serializable exception that adds no state of its own: each public constructor passes
 * the message and optional inner exception straight to ExceptionBase.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.DbMaintenance
{
    /// <summary>
    /// Recored if there are any error or warning during table schema change
    /// </summary>
    [Serializable]
    public sealed class DatabaseSchemaOperationException : ExceptionBase
    {
        public DatabaseSchemaOperationException()
        { }

        public DatabaseSchemaOperationException(ExceptionMessage message) : base(message)
        { }

        public DatabaseSchemaOperationException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization constructor; private because the class is sealed.
        /// </summary>
        private DatabaseSchemaOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }
}
