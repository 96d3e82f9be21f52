/*
 * Defines three sealed, serializable exception types of identical shape, each deriving from
 * SaaS.Exceptions.ExceptionBase and forwarding parameterless, message, message-plus-inner and
 * serialization constructors to it. Messages are ExceptionMessage values rather than plain
 * strings. Since the bodies add nothing, only the type name tells the three apart.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;

namespace DataLayer
{
	[Serializable]
	public sealed class ObjectTransactionException : SaaS.Exceptions.ExceptionBase
	{
		public ObjectTransactionException() { }

		public ObjectTransactionException(ExceptionMessage message)
			: base(message)
		{ }

		public ObjectTransactionException(ExceptionMessage message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Private because the class is sealed; serialization locates this constructor by
		/// reflection when rebuilding the exception from SerializationInfo.
		/// </summary>
		private ObjectTransactionException(
			SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}


	[Serializable]
	public sealed class ObjectTransactionCommitException : SaaS.Exceptions.ExceptionBase
	{
		public ObjectTransactionCommitException() { }

		public ObjectTransactionCommitException(ExceptionMessage message)
			: base(message)
		{ }

		public ObjectTransactionCommitException(ExceptionMessage message,
			Exception innerException)
			: base(message, innerException)
		{
		}

		private ObjectTransactionCommitException(
			SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}

	[Serializable]
	public sealed class ObjectTransactionAfterCommitException : SaaS.Exceptions.ExceptionBase
	{
		public ObjectTransactionAfterCommitException() { }

		public ObjectTransactionAfterCommitException(ExceptionMessage message)
			: base(message)
		{ }

		public ObjectTransactionAfterCommitException(ExceptionMessage message,
			Exception innerException)
			: base(message, innerException)
		{
		}

		private ObjectTransactionAfterCommitException(
			SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}
}
