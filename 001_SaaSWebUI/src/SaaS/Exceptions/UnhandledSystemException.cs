/*
 * Wraps an underlying exception with one message used as both internal and localized text, marked
 * localized and ready for display; deserialization restores these flags through the base
 * constructor.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;

namespace SaaS.Exceptions
{
	[Serializable]
	public class UnhandledSystemException : ExceptionBase
	{
		public UnhandledSystemException(string message, Exception innerException)
			: base(new ExceptionMessage { InternalMessage = message, LocalizedMessage = message, IsLocalized = true }, innerException)
		{
			IsUIReady = true;
		}

		protected UnhandledSystemException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
