/*
 * Sealed, serializable exception for a missing resource, with constructors that forward an
 * optional ExceptionMessage and inner exception to ExceptionBase.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Exceptions
{
    [Serializable]
    public sealed class ResourceNotFoundException : ExceptionBase
    {
        public ResourceNotFoundException()
        {
        }

        public ResourceNotFoundException(ExceptionMessage message)
            : base(message)
        {
        }

        public ResourceNotFoundException(ExceptionMessage message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor that runtime serialization of a [Serializable] type calls to
        /// rebuild the exception.
        /// </summary>
        private ResourceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
