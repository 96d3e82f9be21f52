using System;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Revisions.R1
{
    /// <summary>
    /// Exception for meta data model when it fails in its validations.
    /// </summary>
    [Serializable]
    public sealed class MetadataRepositoryValidatorWarningException : ExceptionBase
    {
        /// <summary>
        /// Initializes a new instance of <see cref="MetadataRepositoryValidatorWarningException"/>.
        /// </summary>
        /// <param name="message">Message.</param>
        public MetadataRepositoryValidatorWarningException(ExceptionMessage message)
            : base(message)
        {
        }
    }
}
