using System;
using System.Runtime.Serialization;

using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Revisions.R1
{
    /// <summary>
    /// Exception for Metadata SaaS.Repository.
    /// </summary>
    [Serializable]
    public sealed class MetadataRepositoryException : ExceptionBase
    {
        #region Constructor

        /// <summary>
        /// Creates a new instance of <see cref="MetadataRepositoryException"/>.
        /// </summary>
        public MetadataRepositoryException() :
            base()
        { }

        /// <summary>
        /// Creates a new instance of <see cref="MetadataRepositoryException"/>.
        /// </summary>
        /// <param name="message"></param>
        public MetadataRepositoryException(ExceptionMessage message) :
            base(message)
        { }

        /// <summary>
        /// Creates a new instance of <see cref="MetadataRepositoryException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public MetadataRepositoryException(ExceptionMessage message, Exception innerException) :
            base(message, innerException)
        { }

        /// <summary>
        /// Creates a new instance of <see cref="MetadataRepositoryException"/> with the specified information and context.
        /// </summary>
        /// <param name="info">Serialized object data.</param>
        /// <param name="context">Context information.</param>
        private MetadataRepositoryException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        { }

        #endregion
    }
}
