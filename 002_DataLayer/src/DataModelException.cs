/*
 * Exception for data-model failures, built from an ExceptionMessage with an optional inner
 * exception and marked serializable so it can be rebuilt from SerializationInfo.
 */
using SaaS.Shared;
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;

namespace DataLayer
{
	[Serializable]
	public sealed class DataModelException : ExceptionBase
	{
        public DataModelException() { }
        public DataModelException(ExceptionMessage message) : base(message) { }
        public DataModelException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public DataModelException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
