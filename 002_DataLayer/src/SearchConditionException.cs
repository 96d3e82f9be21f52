/*
 * Sealed, serializable exception derived from ExceptionBase whose public constructors each pass
 * their arguments straight to the matching base constructor.
 */
using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Runtime.Serialization;

namespace DataLayer
{
    [Serializable]
    public sealed class SearchConditionException : ExceptionBase
    {
        public SearchConditionException() { }
        public SearchConditionException(ExceptionMessage message) : base(message) { }
        public SearchConditionException(ExceptionMessage message, System.Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Private constructor that the serialization infrastructure uses to rebuild the exception.
        /// </summary>
        private SearchConditionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
