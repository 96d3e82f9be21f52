/*
 * Defines a sealed, serializable exception type for reporting cyclic dependencies, built from an
 * ExceptionMessage with an optional inner exception.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Transaction
{
    [Serializable]
    public sealed class CyclicDependencyException : ExceptionBase
    {
        public CyclicDependencyException()
        {
        }

        public CyclicDependencyException(ExceptionMessage message) : base(message)
        {
        }

        public CyclicDependencyException(ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor for the runtime serialization infrastructure; private
        /// because the class is sealed.
        /// </summary>
        private CyclicDependencyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
