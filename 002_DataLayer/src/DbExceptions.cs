/*
 * Declares seven sealed, serializable exception types on ExceptionBase, each with the same four
 * constructors. Separate types let callers catch timeouts, duplicate keys, constraint violations,
 * null values, deadlocks, truncation and general database errors by category instead of parsing
 * messages. Messages are passed as ExceptionMessage values rather than plain strings, and an inner
 * exception can carry the provider's original error. The SerializationInfo constructors let
 * instances marked Serializable be rebuilt from serialized form. Nothing in these types maps
 * provider errors, so the mapping happens wherever they are thrown.
 */
using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Data.Common;
using System.Runtime.Serialization;

namespace DataLayer
{
	/// <summary>
	/// Sealed, so catch blocks cannot meet subclasses of this type.
	/// </summary>
	[Serializable]
    public sealed class DbTimeoutException : ExceptionBase
    {
        public DbTimeoutException() : base() { }
        public DbTimeoutException(ExceptionMessage message) : base(message) { }
        public DbTimeoutException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Used only during deserialization, passing the stored state to ExceptionBase.
        /// </summary>
        public DbTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class SaaSDbException : ExceptionBase
    {
        public SaaSDbException() : base() { }
        public SaaSDbException(ExceptionMessage message) : base(message) { }
        /// <summary>
        /// The inner exception keeps the provider's original error attached for logging and
        /// diagnosis.
        /// </summary>
        public SaaSDbException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public SaaSDbException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class DuplicateKeyException : ExceptionBase
    {
        public DuplicateKeyException() : base() { }
        public DuplicateKeyException(ExceptionMessage message) : base(message) { }
        public DuplicateKeyException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public DuplicateKeyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class ConstraintViolationException : ExceptionBase
    {
        public ConstraintViolationException() : base() { }
        public ConstraintViolationException(ExceptionMessage message) : base(message) { }
        public ConstraintViolationException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public ConstraintViolationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class NullValueException : ExceptionBase
    {
        public NullValueException() : base() { }
        public NullValueException(ExceptionMessage message) : base(message) { }
        public NullValueException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public NullValueException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class DeadlockException : ExceptionBase
    {
        public DeadlockException() : base() { }
        public DeadlockException(ExceptionMessage message) : base(message) { }
        public DeadlockException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public DeadlockException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class DataTruncationException : ExceptionBase
    {
        public DataTruncationException() : base() { }
        public DataTruncationException(ExceptionMessage message) : base(message) { }
        public DataTruncationException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public DataTruncationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
