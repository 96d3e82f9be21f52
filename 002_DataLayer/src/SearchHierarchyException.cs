/*
 * Exception raised by hierarchy code, for example when a walk up a HierarchyItem parent chain
 * meets the same id twice; its constructors forward to ExceptionBase.
 */
namespace DataLayer
{
    using System;
    using System.Runtime.Serialization;

    using SaaS.Exceptions;
    using SaaS.Shared;

    [Serializable]
    public sealed class SearchHierarchyException : ExceptionBase
    {
        public SearchHierarchyException()
        {
        }

        public SearchHierarchyException(ExceptionMessage message) : base(message)
        {
        }

        public SearchHierarchyException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor for the serializable exception.
        /// </summary>
        private SearchHierarchyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
