/*
 * A sealed, serializable exception whose constructors only forward an ExceptionMessage, an
 * optional inner exception, or serialization data to ExceptionBase.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;

namespace SaaS.Exceptions;

[Serializable]
public sealed class MigrationException : ExceptionBase
{
	public MigrationException()
	{
	}

	public MigrationException(ExceptionMessage message) : base(message)
	{
	}

	public MigrationException(ExceptionMessage message, Exception innerException)
		: base(message, innerException)
	{
	}

	private MigrationException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}
}
